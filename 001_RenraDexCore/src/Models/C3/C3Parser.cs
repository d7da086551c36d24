/*
 * Reads C3 model files by checking a 16-byte "MAXFILE C3" header and then walking sections, each
 * with a 3-byte type, a 1-byte subtype and a 4-byte length. PHY sections become meshes, MOT
 * sections become a skeleton plus an animation, and other sections are skipped by their length.
 * The path-based Parse and ParseAnimation open the file and turn exceptions into LastError, while
 * Parse(BinaryReader) does the walk itself. All parsers share one BinaryReader and advance its
 * position. After each section the walker jumps to the section start plus its length, so a parser
 * that reads too much or too little does not shift the next section header.
 */
using System;
using System.IO;
using System.Text;
using System.Numerics;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3
{
    /// <summary>
    /// Parses C3 model files
    /// </summary>
    public class C3Parser
    {
        /// <summary>
        /// Set only when a method returns null, to the message of that failure; successful calls
        /// leave any earlier message in place.
        /// </summary>
        public string? LastError { get; private set; }

        // Header section subtypes
        private const int SUBTYPE_BASIC = 52;    // 0x34 - 40-byte vertices
        /// <summary>
        /// Selects the 76-byte vertex layout in ParsePhySection; ParsePhySection checks this
        /// subtype before the PHY4 flag.
        /// </summary>
        private const int SUBTYPE_EXTENDED = 32; // 0x20 - 76-byte vertices with UV, weights
        /// <summary>
        /// Shares the value 52 with SUBTYPE_BASIC, and Parse flags every PHY section with subtype
        /// 52 as PHY4, so the plain 40-byte branch is reached only for subtypes other than 32 and
        /// 52.
        /// </summary>
        private const int SUBTYPE_PHY4 = 52;     // 0x34 - PHY4 format

        // Animation key-stream types.
        private const string KEY_TYPE_ZKEY = "ZKEY";
        /// <summary>
        /// Used as the fallback key type when the key-type bytes cannot be read; any key type other
        /// than ZKEY is decoded as dense KKEY data.
        /// </summary>
        private const string KEY_TYPE_KKEY = "KKEY";

        public C3Model? Parse(string filePath)
        {
            // A null stream is reported as not found; the using declaration disposes the stream on
            // every return, including after the catch.
            using var stream = ContentFile.OpenRead(filePath);
            if (stream == null)
            {
                LastError = $"File not found: {filePath}";
                return null;
            }

            try
            {
                using var reader = new BinaryReader(stream, Encoding.ASCII);
                // The model name is the file name without directory or extension, e.g. "hero.c3"
                // gives "hero".
                return Parse(reader, Path.GetFileNameWithoutExtension(filePath));
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown by the reader, such as reading past the end of a
                // truncated section, so callers get null plus a message.
                LastError = $"Error parsing C3 file: {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Unlike the path overload this method catches nothing, so a truncated stream throws to
        /// its caller. A valid header with no usable sections still yields a model with no meshes
        /// and no skeleton.
        /// </summary>
        public C3Model? Parse(BinaryReader reader, string modelName)
        {
            var model = new C3Model { Name = modelName };

            // Read 16-byte header: "MAXFILE C3" + null padding
            var header = reader.ReadBytes(16);
            // Trailing nulls are trimmed so the padded 16 bytes compare as text; StartsWith also
            // accepts extra non-null text after the signature.
            string headerStr = Encoding.ASCII.GetString(header).TrimEnd('\0');
            if (!headerStr.StartsWith("MAXFILE C3"))
            {
                LastError = $"Invalid C3 header: {headerStr}";
                return null;
            }

            // Section headers: 3 bytes type string (PHY, MOT, ...) + 1 byte subtype + 4 bytes size
            while (reader.BaseStream.Position < reader.BaseStream.Length - 8)
            {
                // Each section header is 8 bytes, and the loop runs only while more than 8 bytes
                // remain after the current position.
                var typeBytes = reader.ReadBytes(3);
                string typeStr = Encoding.ASCII.GetString(typeBytes).TrimEnd('\0');
                byte subtype = reader.ReadByte();
                // This value is the section's data length; the walk jumps to dataStart + unknown
                // after the section is handled.
                int unknown = reader.ReadInt32();
                // Recorded before any section parser runs, so the skip below lands on the next
                // header however much the parser consumed.
                long dataStart = reader.BaseStream.Position;

                // Only PHY sections with subtype 52 use the PHY4 vertex layout.
                bool isPhy4Format = (typeStr == "PHY" && subtype == SUBTYPE_PHY4);

                if (typeStr == "PHY")
                {
                    var phySection = ParsePhySection(reader, subtype, isPhy4Format);
                    // Skip empty meshes: PHY records that decoded zero vertices are not renderable geometry.
                    if (phySection != null && phySection.Vertices.Count > 0)
                        model.Meshes.Add(phySection);
                }
                else if (typeStr == "MOT")
                {
                    var result = ParseMotSection(reader);
                    var skeleton = result.Skeleton;
                    var animation = result.Animation;
                    // Prefer the LARGEST skeleton found in the file.
                    if (skeleton != null && skeleton.Bones.Count > 0)
                    {
                        // A MOT section replaces the current skeleton only when it has strictly
                        // more bones. With 20 bones already held, another 20-bone section is
                        // ignored together with its animation, while a 24-bone section replaces
                        // it.
                        if (model.Skeleton == null || skeleton.Bones.Count > model.Skeleton.Bones.Count)
                        {
                            model.Skeleton = skeleton;
                            // When skeleton changes, drop stale animations that referenced
                            // the previous skeleton.
                            model.Animations.Clear();
                            if (animation != null && animation.Keyframes.Count > 0)
                            {
                                // At most one animation is kept per model: the one from the MOT
                                // section that supplied the current skeleton, and only if it
                                // decoded keyframes.
                                model.Animations.Add(animation);
                            }
                        }
                    }
                }

                // Skip to next section
                reader.BaseStream.Position = dataStart + unknown;
                // A length that puts the position at or past the end of the stream ends the walk.
                if (reader.BaseStream.Position >= reader.BaseStream.Length)
                    break;
            }

            return model;
        }

        /// <summary>
        /// Reads one PHY record: a length-prefixed name, the geometry counts, the vertices in one
        /// of three layouts, then the triangle index list. Parse then moves the stream to the end
        /// of the section whatever this method consumed.
        /// </summary>
        private C3Mesh? ParsePhySection(BinaryReader reader, byte subtype, bool isPhy4Format = false)
        {
            var mesh = new C3Mesh { Subtype = subtype };

            // Read mesh name length and name
            int nameLen = reader.ReadInt32();
            // Lengths outside 1 to 255 fall back to "mesh" and read no name bytes, so the counts
            // are read straight after the length field.
            if (nameLen > 0 && nameLen < 256)
            {
                try
                {
                    var nameBytes = reader.ReadBytes(nameLen);
                    mesh.Name = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0');
                }
                catch
                {
                    mesh.Name = "mesh";
                }
            }
            else
            {
                mesh.Name = "mesh";
            }

            // Read geometry counts
            int count1 = reader.ReadInt32();
            int vertCount = reader.ReadInt32();
            int faceCount = reader.ReadInt32();
            // The vertex loop reads vertCount + faceCount records as stored, e.g. counts of 100
            // and 20 give 120 vertices.
            int totalVerts = vertCount + faceCount;

            // Determine vertex format: basic/PHY4 (40 bytes) vs extended (76 bytes)
            bool isExtendedFormat = (subtype == SUBTYPE_EXTENDED);

            // Vertex data comes first, indices come after.
            string vertFormat = isPhy4Format ? "PHY4 (40-byte, UV@12)" : isExtendedFormat ? "76-byte" : "40-byte";
            LogFile.Write($"[C3-PARSE] Mesh '{mesh.Name}': subtype=0x{subtype:X2}, totalVerts={totalVerts}, using {vertFormat} format");

            // The extremes are tracked across all vertices for the log and warning below; with
            // zero vertices they keep these start values, which also sets off the warning.
            float minU = float.MaxValue, maxU = float.MinValue;
            float minV = float.MaxValue, maxV = float.MinValue;

            for (int i = 0; i < totalVerts; i++)
            {
                var v = new C3Vertex();

                // Extended layout: 12 bytes position, 36 bytes skipped, 8 bytes UV and 20 bytes
                // skinning data make 76 bytes per vertex.
                if (isExtendedFormat)
                {
                    // 76-byte vertex format (subtype=0x20):
                    // Offset 0-11: Position (3 floats)
                    v.Position = new Vector3(
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle());

                    // Offset 12-47: skipped (36 bytes)
                    reader.BaseStream.Position += 36;

                    // Offset 48-55: UV (2 floats)
                    float u = reader.ReadSingle();
                    float vCoord = reader.ReadSingle();
                    v.UV = new Vector2(u, vCoord);
                    minU = Math.Min(minU, u);
                    maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, vCoord);
                    maxV = Math.Max(maxV, vCoord);

                    // Offset 56-75: Skinning data (20 bytes)
                    v.Unknown = reader.ReadInt32();  // Vertex/material flag
                    // Bone indices and weights are stored as read, with no check against the
                    // skeleton's bone count.
                    v.BoneIndex1 = reader.ReadInt32();  // Primary bone
                    v.BoneIndex2 = reader.ReadInt32();  // Secondary bone
                    v.Weight1 = reader.ReadSingle();  // Primary weight
                    v.Weight2 = reader.ReadSingle();  // Secondary weight
                }
                else if (isPhy4Format)
                {
                    // PHY4 vertex format (40 bytes, subtype=0x34):
                    // Offset 0-11: Position (3 floats)
                    v.Position = new Vector3(
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle());

                    // Offset 12-15: U (float)
                    float u = reader.ReadSingle();
                    // Offset 16-19: V (float)
                    float vCoord = reader.ReadSingle();
                    v.UV = new Vector2(u, vCoord);
                    minU = Math.Min(minU, u);
                    maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, vCoord);
                    maxV = Math.Max(maxV, vCoord);

                    // Offset 20-31: Unknown data (12 bytes)
                    reader.BaseStream.Position += 12;

                    // Offset 32-35: Weight (float)
                    v.Weight1 = reader.ReadSingle();
                    // PHY4 is 12 + 8 + 12 + 4 + 4 = 40 bytes and carries one weight and one bone,
                    // so the second slot is zeroed.
                    v.Weight2 = 0;

                    // Offset 36-39: Bone index
                    v.BoneIndex1 = reader.ReadInt32();
                    v.BoneIndex2 = 0;
                }
                else
                {
                    // 40-byte vertex format (subtype=0x34):
                    // Offset 0-11: Position (3 floats)
                    v.Position = new Vector3(
                        reader.ReadSingle(),
                        reader.ReadSingle(),
                        reader.ReadSingle());

                    // Offset 12-23: Skip (12-byte padding/unknown)
                    reader.BaseStream.Position += 12;

                    // Offset 24-31: UV (2 floats)
                    float u = reader.ReadSingle();
                    float vCoord = reader.ReadSingle();
                    v.UV = new Vector2(u, vCoord);
                    minU = Math.Min(minU, u);
                    maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, vCoord);
                    maxV = Math.Max(maxV, vCoord);

                    // Offset 32-35: BoneIndex1 in the low byte, BoneIndex2 in the next byte
                    uint BoneIndexBlob = reader.ReadUInt32();
                    // Only the two low bytes are used, e.g. 0x00000305 gives BoneIndex1 = 5 and
                    // BoneIndex2 = 3; the upper two bytes are ignored.
                    v.BoneIndex1 = (int)(BoneIndexBlob & 0xFF);
                    v.BoneIndex2 = (int)((BoneIndexBlob >> 8) & 0xFF);
                    // Offset 36-39: Unknown
                    v.Unknown = reader.ReadInt32();
                    // This layout carries no weights, so the primary bone gets the full weight of
                    // 1.0.
                    v.Weight1 = 1.0f;
                    v.Weight2 = 0;
                }

                // Vertices are appended in file order, so face indices refer to positions in this
                // list.
                mesh.Vertices.Add(v);
            }

            // Report UV ranges
            LogFile.Write($"[C3-PARSE] Mesh '{mesh.Name}': UV range U=[{minU:F4}, {maxU:F4}], V=[{minV:F4}, {maxV:F4}]");

            // Validate UVs are in expected range
            if (Math.Abs(minU) > 10 || Math.Abs(maxU) > 10 || Math.Abs(minV) > 10 || Math.Abs(maxV) > 10)
            {
                // Only a log line; the mesh is still returned with the values as read.
                LogFile.Write("[C3-PARSE] WARNING: UV values outside normal range [-10, 10], possible format mismatch!");
            }

            // Show sample UVs for debugging
            if (mesh.Vertices.Count >= 3)
            {
                // Written only when at least three vertices exist, so the indices stay in range.
                LogFile.Write($"[C3-PARSE] First 3 UVs: ({mesh.Vertices[0].UV.X:F4},{mesh.Vertices[0].UV.Y:F4}), ({mesh.Vertices[1].UV.X:F4},{mesh.Vertices[1].UV.Y:F4}), ({mesh.Vertices[2].UV.X:F4},{mesh.Vertices[2].UV.Y:F4})");
            }

            // Parse triangle indices after vertices: two counts, then the triangles
            int repeatedCount = reader.ReadInt32();
            int actualIdxCount = reader.ReadInt32();
            // Both counts are summed and each counted entry yields one triangle of three uint16
            // indices (6 bytes), e.g. 10 + 40 gives 50 faces and 300 bytes.
            int totalIdx = repeatedCount + actualIdxCount;
            for (int i = 0; i < totalIdx; i++)
            {
                ushort v1 = reader.ReadUInt16();
                ushort v2 = reader.ReadUInt16();
                ushort v3 = reader.ReadUInt16();
                // Face indices are stored without checking them against Vertices.Count.
                mesh.Faces.Add(new C3Face(v1, v2, v3));
            }

            // Parse drops this mesh if it holds no vertices.
            return mesh;
        }

        // Returns (skeleton, animation) from a MOT section.
        // Bone records are 64 bytes each: 48 bytes 4x3 local matrix + 12 bytes position + 4 bytes parent index.
        private (C3Skeleton? Skeleton, C3Animation? Animation) ParseMotSection(BinaryReader reader)
        {
            var skeleton = new C3Skeleton();
            var animation = new C3Animation();

            // Bone counts outside 1 to 200 end the section with (null, null), which both callers
            // treat as no skeleton and no animation.
            int boneCount = reader.ReadInt32();
            if (boneCount <= 0 || boneCount > 200)
                return (null, null);

            int frameCount = reader.ReadInt32();

            string keyType;
            try
            {
                var keyTypeBytes = reader.ReadBytes(4);
                // Trailing nulls are trimmed before the exact comparison with "ZKEY".
                keyType = Encoding.ASCII.GetString(keyTypeBytes).TrimEnd('\0');
            }
            catch
            {
                keyType = KEY_TYPE_KKEY;
            }

            int extraData = reader.ReadInt32();
            // The key data or the bone records start right after the four 4-byte header fields.
            long boneStartPos = reader.BaseStream.Position;
            bool hasBoneRecords = false;
            long kkeyDataPos = boneStartPos;

            if (keyType == KEY_TYPE_ZKEY && frameCount > 0)
            {
                // The first probe looks for a key stream right after the header. The second looks
                // past boneCount 64-byte bone records, e.g. 30 bones puts it 1920 bytes further
                // on.
                if (ValidateZkeyStreamAt(reader, boneStartPos, boneCount, frameCount))
                {
                    // Key stream starts right after the header: no bone records
                    hasBoneRecords = false;
                    kkeyDataPos = boneStartPos;
                }
                else if (ValidateZkeyStreamAt(reader, boneStartPos + boneCount * 64, boneCount, frameCount))
                {
                    hasBoneRecords = true;
                    kkeyDataPos = boneStartPos + boneCount * 64;
                }
                else
                {
                    // When neither probe matches, the layout with bone records is assumed, as for
                    // KKEY.
                    hasBoneRecords = true;
                    kkeyDataPos = boneStartPos + boneCount * 64;
                }
            }
            else
            {
                // Non-ZKEY key types, and ZKEY with no frames, always assume bone records before
                // the key data.
                hasBoneRecords = true;
                kkeyDataPos = boneStartPos + boneCount * 64;
            }

            if (hasBoneRecords)
            {
                // Record layout: 12 floats (4x3 matrix) + 3 floats position + 4-byte parent index.
                // A parent index of 0x3F800000 (float 1.0) means no parent.
                reader.BaseStream.Position = boneStartPos;
                bool bone4dumped = false;
                for (int i = 0; i < boneCount; i++)
                {
                    var bone = new C3Bone();
                    bone.Name = $"bone_{i}";

                    float m0 = reader.ReadSingle();
                    float m1 = reader.ReadSingle();
                    float m2 = reader.ReadSingle();
                    float m3 = reader.ReadSingle();
                    float m4 = reader.ReadSingle();
                    float m5 = reader.ReadSingle();
                    float m6 = reader.ReadSingle();
                    float m7 = reader.ReadSingle();
                    float m8 = reader.ReadSingle();
                    float m9 = reader.ReadSingle();
                    float m10 = reader.ReadSingle();
                    float m11 = reader.ReadSingle();

                    // The 12 floats fill the upper 3x3 and the translation row of the row-major
                    // System.Numerics matrix with a (0, 0, 0, 1) fourth column, so m9 to m11
                    // become M41 to M43.
                    bone.Transform = new Matrix4x4(
                        m0, m1, m2, 0f,
                        m3, m4, m5, 0f,
                        m6, m7, m8, 0f,
                        m9, m10, m11, 1f);

                    // Read bind position vector
                    float posX = reader.ReadSingle();
                    float posY = reader.ReadSingle();
                    float posZ = reader.ReadSingle();
                    bone.Position = new Vector3(posX, posY, posZ);

                    // The same 4 bytes are viewed as an int and as a float for the log, but only
                    // the int decides the parent.
                    byte[] lastFourBytes = reader.ReadBytes(4);
                    int parentIndexInt = BitConverter.ToInt32(lastFourBytes, 0);
                    float parentIndexFloat = BitConverter.ToSingle(lastFourBytes, 0);

                    // Logs the first five bones; i < 5 already limits this, and bone4dumped
                    // becomes true at i == 4.
                    if (!bone4dumped && i < 5)
                    {
                        LogFile.Write($"[C3-PARSE] Bone {i}: Last4Bytes asInt={parentIndexInt} (0x{parentIndexInt:X8}), asFloat={parentIndexFloat:F4}");
                        LogFile.Write($"[C3-PARSE] Bone {i}: Matrix row4=({m9:F2},{m10:F2},{m11:F2}), Position=({posX:F2},{posY:F2},{posZ:F2})");
                        if (i == 4) bone4dumped = true;
                    }

                    // 0x3F800000 is the bit pattern of float 1.0 and marks a root bone.
                    if (parentIndexInt == 0x3F800000)
                    {
                        bone.ParentIndex = -1;
                    }
                    else
                    {
                        // Any other value outside 0 to boneCount - 1 also becomes -1, so
                        // ParentIndex ends up either an index into Bones or -1.
                        bone.ParentIndex = parentIndexInt >= 0 && parentIndexInt < boneCount ? parentIndexInt : -1;
                    }

                    skeleton.Bones.Add(bone);
                }
            }
            else
            {
                // Without bone records every bone is an identity root placeholder, so the bone
                // count still matches the per-bone entries of the key stream.
                for (int i = 0; i < boneCount; i++)
                {
                    var bone = new C3Bone();
                    bone.Name = $"bone_{i}";
                    bone.Transform = Matrix4x4.Identity;
                    bone.Position = Vector3.Zero;
                    bone.ParentIndex = -1;
                    skeleton.Bones.Add(bone);
                }
            }

            // With no frames the animation comes back with no keyframes and an empty name, which
            // both callers treat as no animation.
            if (frameCount > 0)
            {
                animation.Name = "animation";
                reader.BaseStream.Position = kkeyDataPos;

                if (keyType == KEY_TYPE_ZKEY)
                {
                    // ZKEY format: sparse keyframes. Each entry is a uint16 frame index followed by
                    // boneCount x (quaternion (16 bytes) + position (12 bytes)).
                    // Frame indices must increase; the walk is capped at frameCount*2 keyframes.
                    int prevFrame = -1;
                    // Each ZKEY entry is 2 + boneCount * 28 bytes, e.g. 30 bones gives 842 bytes
                    // per keyframe; the walk stops after frameCount * 2 keyframes at most.
                    while (animation.Keyframes.Count < frameCount * 2)
                    {
                        try
                        {
                            ushort frameIndex = reader.ReadUInt16();
                            if (frameIndex >= frameCount) break;             // out-of-bounds: end of stream
                            // A repeated frame index passes, since only a strictly smaller index
                            // stops the walk.
                            if (frameIndex < prevFrame) break;               // not increasing: end of stream

                            var keyframe = new C3Keyframe();
                            // At the assumed 30 frames per second, frame 45 gives a time of 1.5
                            // seconds.
                            keyframe.Time = frameIndex / 30.0f;  // Assume 30 FPS

                            bool quatsAllNormal = true;
                            for (int b = 0; b < boneCount; b++)
                            {
                                float qx = reader.ReadSingle();
                                float qy = reader.ReadSingle();
                                float qz = reader.ReadSingle();
                                float qw = reader.ReadSingle();
                                // This check is looser than the probe's 1.5 limit, and a flagged
                                // quaternion is still stored.
                                if (!float.IsFinite(qx) || !float.IsFinite(qy) || !float.IsFinite(qz) || !float.IsFinite(qw) ||
                                    Math.Abs(qx) > 2f || Math.Abs(qy) > 2f || Math.Abs(qz) > 2f || Math.Abs(qw) > 2f)
                                {
                                    quatsAllNormal = false;
                                }
                                keyframe.Rotations.Add(new Quaternion(qx, qy, qz, qw));

                                float tx = reader.ReadSingle();
                                float ty = reader.ReadSingle();
                                float tz = reader.ReadSingle();
                                keyframe.Positions.Add(new Vector3(tx, ty, tz));
                            }

                            // Out-of-range values discard the stream only in the first keyframe;
                            // later keyframes with such values are kept.
                            if (!quatsAllNormal && animation.Keyframes.Count == 0)
                            {
                                break;
                            }

                            animation.Keyframes.Add(keyframe);
                            prevFrame = frameIndex;
                            // Reaching index frameCount - 1 ends the walk even when more data
                            // follows.
                            if (frameIndex >= frameCount - 1) break;          // last keyframe reached
                        }
                        catch
                        {
                            // A read past the end stops the walk; keyframes already added stay and
                            // the partial one is dropped.
                            break;
                        }
                    }
                }
                else
                {
                    // KKEY format: full keyframe data each frame
                    for (int f = 0; f < frameCount; f++)
                    {
                        // The dense layout stores all boneCount quaternions, then all boneCount
                        // positions, for 28 * boneCount bytes per frame, e.g. 840 bytes for 30
                        // bones.
                        var keyframe = new C3Keyframe();
                        keyframe.Time = f / 30.0f;  // Assume 30 FPS

                        // Read bone quaternions (4 floats each)
                        for (int i = 0; i < boneCount; i++)
                        {
                            try
                            {
                                float qx = reader.ReadSingle();
                                float qy = reader.ReadSingle();
                                float qz = reader.ReadSingle();
                                float qw = reader.ReadSingle();
                                keyframe.Rotations.Add(new Quaternion(qx, qy, qz, qw));
                            }
                            catch
                            {
                                // On a failed read identity is used, so every keyframe still has
                                // boneCount rotations and the loop covers all frames.
                                keyframe.Rotations.Add(Quaternion.Identity);
                            }
                        }

                        // Read bone positions (3 floats each)
                        for (int i = 0; i < boneCount; i++)
                        {
                            try
                            {
                                float px = reader.ReadSingle();
                                float py = reader.ReadSingle();
                                float pz = reader.ReadSingle();
                                keyframe.Positions.Add(new Vector3(px, py, pz));
                            }
                            catch
                            {
                                // A failed read gives a zero position, keeping Positions the same
                                // length as Rotations.
                                keyframe.Positions.Add(Vector3.Zero);
                            }
                        }

                        animation.Keyframes.Add(keyframe);
                    }
                }
            }

            // The skeleton here is never null; the animation is never null but may hold no
            // keyframes.
            return (skeleton, animation);
        }

        /// <summary>
        /// Checks only the first frame index and the first bone's quaternion at the offset. It
        /// accepts when the index is below frameCount, each component is finite with magnitude at
        /// most 1.5, and the squared length lies in 0.5 to 2.0. Identity (0, 0, 0, 1) gives 1.0 and
        /// passes, while an all-zero quaternion gives 0 and fails.
        /// </summary>
        private bool ValidateZkeyStreamAt(BinaryReader reader, long offset, int boneCount, int frameCount)
        {
            if (offset < 0 || offset >= reader.BaseStream.Length)
                return false;

            long savedPos = reader.BaseStream.Position;
            try
            {
                reader.BaseStream.Position = offset;
                if (reader.BaseStream.Position + 2 > reader.BaseStream.Length)
                    return false;

                ushort firstFrame = reader.ReadUInt16();
                if (firstFrame >= frameCount)
                    return false;

                if (reader.BaseStream.Position + 16 > reader.BaseStream.Length)
                    return false;

                float qx = reader.ReadSingle();
                float qy = reader.ReadSingle();
                float qz = reader.ReadSingle();
                float qw = reader.ReadSingle();
                if (!float.IsFinite(qx) || !float.IsFinite(qy) || !float.IsFinite(qz) || !float.IsFinite(qw))
                    return false;
                if (Math.Abs(qx) > 1.5f || Math.Abs(qy) > 1.5f || Math.Abs(qz) > 1.5f || Math.Abs(qw) > 1.5f)
                    return false;

                float magSq = qx * qx + qy * qy + qz * qz + qw * qw;
                if (magSq < 0.5f || magSq > 2.0f)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every return path, including the early false returns, so the caller's
                // stream position is unchanged after a probe.
                reader.BaseStream.Position = savedPos;
            }
        }

        /// <summary>
        /// Returns the animation of the first MOT section that decodes keyframes, renamed after the
        /// file; unlike Parse, it ignores skeleton size and returns no skeleton.
        /// </summary>
        public C3Animation? ParseAnimation(string filePath, C3Skeleton? targetSkeleton = null)
        {
            using var stream = ContentFile.OpenRead(filePath);
            if (stream == null)
            {
                LastError = $"Animation file not found: {filePath}";
                return null;
            }

            try
            {
                using var reader = new BinaryReader(stream, Encoding.ASCII);
                // Read header
                var header = reader.ReadBytes(16);
                string headerStr = Encoding.ASCII.GetString(header).TrimEnd('\0');
                if (!headerStr.StartsWith("MAXFILE C3"))
                {
                    LastError = $"Invalid C3 header: {headerStr}";
                    return null;
                }

                // Search for motion section
                while (reader.BaseStream.Position < reader.BaseStream.Length - 8)
                {
                    var typeBytes = reader.ReadBytes(3);
                    string typeStr = Encoding.ASCII.GetString(typeBytes).TrimEnd('\0');
                    byte subtype = reader.ReadByte();
                    int unknown = reader.ReadInt32();
                    long dataStart = reader.BaseStream.Position;

                    if (typeStr == "MOT")
                    {
                        // The skeleton decoded here is discarded; only the animation is returned.
                        var (skeleton, animation) = ParseMotSection(reader);
                        if (animation != null && animation.Keyframes.Count > 0)
                        {
                            animation.Name = Path.GetFileNameWithoutExtension(filePath);
                            return animation;
                        }
                    }

                    // MOT sections without keyframes are skipped by their length and the search
                    // continues.
                    reader.BaseStream.Position = dataStart + unknown;
                    if (reader.BaseStream.Position >= reader.BaseStream.Length)
                        break;
                }

                // Reached when no MOT section produced keyframes, including files that have no MOT
                // section at all.
                LastError = "No animation data found in file";
                return null;
            }
            catch (Exception ex)
            {
                LastError = $"Error parsing animation file: {ex.Message}";
                return null;
            }
        }
    }
}

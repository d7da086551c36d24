/*
 * Reads binary C3 model files, which start with a 16-byte "MAXFILE C3" header followed by chunks
 * made of a four-character type, a uint32 body size and the body, and turns them into meshes,
 * skeletal animations, particle systems and shape paths held in the nested classes. LoadFromFile
 * and LoadFromBytes open a stream and pass it to LoadFromReader, which keeps one mesh and one
 * animation by picking the largest candidates among the chunks. The LoadAllParts methods instead
 * walk every chunk and build an ordered list of EffectPart entries. Every chunk walker seeks to
 * each chunk's computed offset, so the per-chunk parsers may stop anywhere inside a body. Failures
 * come back as null results or empty lists, with a reason left in LastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using RenraDex.Core.Content;

namespace RenraDex.Core.Models.C3
{
    /// <summary>
    /// Direct C3 file loader that parses Conquer C3 format to extract mesh geometry and animations.
    /// </summary>
    public class DirectC3Loader
    {
        /// <summary>
        /// Geometry built by ParsePHY: vertices, two triangle index lists, optional effect-section
        /// tracks, texture name, bounding box and initial matrix; ParseMOT later fills the three
        /// bone lists of the same instance.
        /// </summary>
        public class LoadedMesh
        {
            /// <summary>
            /// Per-frame UV offsets from the optional STEP record; they stay 0 when the record is
            /// absent, non-finite or outside ±16, and are reset to 0 when the effect section
            /// throws.
            /// </summary>
            public float UvStepU { get; set; }
            public float UvStepV { get; set; }
            /// <summary>
            /// Read from the 24 bytes right after the trailing texture name when at least that much
            /// remains in the chunk; otherwise both stay the zero vector.
            /// </summary>
            public Vector3 BBoxMin { get; set; }
            public Vector3 BBoxMax { get; set; }
            /// <summary>
            /// Raw uint32 read right after the mesh name; ParsePHY stores and logs it but does not
            /// use it to choose a vertex layout.
            /// </summary>
            public uint BlendCount { get; set; }
            /// <summary>
            /// Set from the chunk's first length-prefixed string when its length is 1 to 255 and
            /// fits; otherwise it keeps the name passed to the loader.
            /// </summary>
            public string Name { get; set; } = string.Empty;
            /// <summary>
            /// One entry per vertex; the count is the sum of the two counts in the PHY header.
            /// </summary>
            public List<MeshVertex> Vertices { get; } = new List<MeshVertex>();
            /// <summary>
            /// Flat ushort triples: the file stores triangle counts and ParsePHY reads three
            /// indices per triangle, so Count / 3 is the triangle count.
            /// </summary>
            public List<ushort> NormalIndices { get; } = new List<ushort>();
            /// <summary>
            /// Second triangle list, read right after NormalIndices in the same triple layout.
            /// </summary>
            public List<ushort> AlphaIndices { get; } = new List<ushort>();
            // Atlas cell count from the effect section (1 = full texture).
            public int TexRow { get; set; } = 1;
            // Visibility intervals from the effect section: keyframe index
            // where visibility flips.
            public List<(int frame, bool on)> DrawTrack { get; } = new List<(int, bool)>();
            // Atlas-cell intervals from the effect section.
            public List<(int frame, int cell)> CellTrack { get; } = new List<(int, int)>();
            // Diffuse image from the PHY trailing string block (bare name,
            // resource-relative).
            public string TextureName { get; set; } = string.Empty;
            /// <summary>
            /// Identity unless at least 64 bytes remain after the bounding box; then the 16 floats
            /// are stored in file order without the transposition test used for animation matrices.
            /// </summary>
            public Matrix4x4 InitialMatrix { get; set; } = Matrix4x4.Identity;
            /// <summary>
            /// Filled by ParseMOT with one base matrix, position and parent index per bone in the
            /// same order, so the three lists share indices; ParseMOT clears all three before
            /// refilling.
            /// </summary>
            public List<Matrix4x4> BoneBaseMatrices { get; } = new List<Matrix4x4>();
            public List<Vector3> BonePositions { get; } = new List<Vector3>();
            public List<int> BoneParentIndices { get; } = new List<int>();
            /// <summary>
            /// Per-frame alpha timeline from the effect section:
            /// (frame, alpha 0..1, visible).
            /// </summary>
            public List<(int frame, float alpha, bool visible)> AlphaTrack { get; } = new List<(int, float, bool)>();
        }

        /// <summary>
        /// Result of ParseMOTI: BoneCount lies in 1..200, and each keyframe's BoneMatrices list
        /// holds one matrix per bone in the file's bone order.
        /// </summary>
        public class LoadedAnimation
        {
            public string Name { get; set; } = string.Empty;
            public int BoneCount { get; set; }
            /// <summary>
            /// Taken from the header without a range check; the ZKEY, KKEY, XKEY and sequential
            /// readers bound their loops and frame numbers by it.
            /// </summary>
            public int FrameCount { get; set; }
            /// <summary>
            /// Fourth header word when a key tag is present, used as a key count by the KKEY and
            /// XKEY readers when in range; without a tag it is the first four matrix bytes read as
            /// an int and the sequential reader ignores it.
            /// </summary>
            public int KeyframeCountHint { get; set; }
            /// <summary>
            /// Empty when the header carries none of the three tags, which selects the sequential
            /// bone-major reader.
            /// </summary>
            public string KeyType { get; set; } = string.Empty; // "XKEY" or "KKEY" or "ZKEY"
            public List<AnimationKeyframe> Keyframes { get; } = new List<AnimationKeyframe>();
        }

        /// <summary>
        /// One sampled pose; keyed formats read FrameNumber from the file, while the bone-major
        /// readers set it to the keyframe's list index.
        /// </summary>
        public class AnimationKeyframe
        {
            public int FrameNumber { get; set; }
            public List<Matrix4x4> BoneMatrices { get; } = new List<Matrix4x4>();
        }

        /// <summary>
        /// Particle layer: per-frame billboards plus the PTC3 parameters and
        /// atlas progress where present.
        /// </summary>
        public class LoadedParticleSystem
        {
            /// <summary>
            /// Both parsers keep it within 1..16: the PTCL reader resets a bad value to 1 and the
            /// PTC3 reader rejects the chunk.
            /// </summary>
            public int GridN { get; set; } = 1; // atlas cells per side
            /// <summary>
            /// The PTCL reader lets a frame hold one more particle than this value before it stops;
            /// the PTC3 reader rejects any frame above it.
            /// </summary>
            public int ParticleCount { get; set; } // max N across frames
            public int FrameCount { get; set; }
            /// <summary>
            /// First and last frames with at least one particle; when no frame has any, the range
            /// spans the whole clip from 0 to FrameCount - 1.
            /// </summary>
            public int FirstLiveFrame { get; set; }
            public int LastLiveFrame { get; set; }
            /// <summary>
            /// Cache for BirthFrames, built on first read and not rebuilt afterwards.
            /// </summary>
            int[] _birthFrames;
            /// <summary>
            /// Set only by TryParsePTC3; PTCL systems leave it null, which makes GetPtc3AtlasCell
            /// return 0.
            /// </summary>
            public Ptc3Parameters Ptc3 { get; set; }
            public List<ParticleFrame> Frames { get; } = new List<ParticleFrame>();
            /// <summary>
            /// Maps a particle's atlas progress in the given frame to a cell of a GridN × GridN
            /// atlas by scaling the clamped progress by the cell count and flooring. Example with
            /// GridN 4: progress 0.5 gives (int)(0.5 × 16) = 8, and progress 1 gives 16, capped to
            /// cell 15. Returns 0 for PTCL systems, for an index outside the progress list (the
            /// uint cast also turns negatives into large values) and for non-finite progress.
            /// </summary>
            public int GetPtc3AtlasCell(ParticleFrame frame, int particle)
            {
                int grid = Math.Clamp(GridN, 1, 16);
                if (Ptc3 is null || (uint)particle >= (uint)frame.AtlasProgress.Count) return 0;
                float p = frame.AtlasProgress[particle];
                if (!float.IsFinite(p)) return 0;
                return Math.Min(grid * grid - 1, (int)(Math.Clamp(p, 0f, 1f) * grid * grid));
            }
            /// <summary>
            /// Per-particle birth frame, reconstructed from the particle count of
            /// each frame: particle i is born in the first frame holding more
            /// than i particles.
            /// </summary>
            public int[] BirthFrames
            {
                // Every particle starts at FirstLiveFrame; a walk over the frames then assigns
                // each not-yet-placed index to the first frame whose particle count exceeds it.
                // Example: per-frame counts 0, 2, 2, 5 give births 1, 1, 3, 3, 3. The array length
                // is the largest frame count and the result is cached, so read it only after
                // Frames is fully loaded.
                get
                {
                    if (_birthFrames != null) return _birthFrames;
                    int max = 0;
                    foreach (var f in Frames) if (f.Positions.Count > max) max = f.Positions.Count;
                    var bf = new int[max];
                    for (int i = 0; i < max; i++) bf[i] = FirstLiveFrame;
                    int p = 0;
                    for (int k = 0; k < Frames.Count && p < max; k++)
                    { int c = Frames[k].Positions.Count; while (p < c && p < max) bf[p++] = k; }
                    return _birthFrames = bf;
                }
            }
        }

        /// <summary>
        /// One frame of a particle system; Positions and Sizes line up by particle index, PTC3
        /// frames also fill ParticleIds and AtlasProgress in that order, and PTCL frames leave
        /// those two lists empty.
        /// </summary>
        public class ParticleFrame
        {
            public List<ushort> ParticleIds { get; } = new List<ushort>();
            public List<float> AtlasProgress { get; } = new List<float>();
            public List<Vector3> Positions { get; } = new List<Vector3>();
            public List<float> Sizes { get; } = new List<float>();
            /// <summary>Raw per-frame emitter matrix (row-major).</summary>
            public Matrix4x4 Emitter { get; set; } = Matrix4x4.Identity;
        }

        /// <summary>
        /// "SHAP": an N-point control polygon with a step count; the following
        /// "SMOT" chunk holds transform rows (stride 64, row-major).
        /// </summary>
        public class LoadedShape
        {
            /// <summary>
            /// Filled by TryParseSHAP, which only returns shapes with 1 to 64 points.
            /// </summary>
            public List<Vector3> ControlPoints { get; } = new();
            /// <summary>
            /// Stays 1 unless the SHAP body carries a trailing count, which is clamped to 1..256.
            /// </summary>
            public int StepCount { get; set; } = 1;
            /// <summary>
            /// Appended by TryParseSMOT; stays empty when the SMOT body is too short or its count
            /// fails the checks.
            /// </summary>
            public List<Matrix4x4> FrameMatrices { get; } = new();
        }

        /// <summary>
        /// One entry from LoadAllPartsFromReader; a part sets a mesh, an animation, a mesh with its
        /// animation, particles or a shape, and leaves the other members null.
        /// </summary>
        public class EffectPart
        {
            public LoadedMesh Mesh { get; set; }
            public LoadedAnimation Animation { get; set; }
            public LoadedParticleSystem Particles { get; set; }
            public LoadedShape Shape { get; set; }
        }

        /// <summary>
        /// PTC3 parameter block: two flag bytes and twelve raw parameter words.
        /// </summary>
        public sealed class Ptc3Parameters
        {
            /// <summary>
            /// Raw flag bytes copied from the PTC3 header; nothing in this class reads them.
            /// </summary>
            public byte Flag28 { get; init; }
            public byte Flag2C { get; init; }
            /// <summary>
            /// Twelve words kept as raw bits: GetOpacityByte reinterprets most of them as floats
            /// but uses indices 5 and 6 as unsigned frame numbers.
            /// </summary>
            public uint[] Fields30To5C { get; init; } = Array.Empty<uint>();

            /// <summary>
            /// Multiplies a frame-based factor by a life-based factor and scales the product to
            /// 0..255. The frame factor ramps from F(2) to F(3) until frame word 5, holds F(3)
            /// until frame word 6, then ramps toward F(4) at the clip end; the life factor does the
            /// same over progress with values F(7), F(8), F(9) and breakpoints F(10), F(11).
            /// Returns 0 for a field count other than 12, a frame outside 0..frameCount-1,
            /// non-finite progress or a non-finite result.
            /// </summary>
            public byte GetOpacityByte(int frame, int frameCount, float progress)
            {
                if (Fields30To5C.Length != 12 || frame < 0 || frame >= frameCount || !float.IsFinite(progress))
                    return 0;
                float F(int index) => BitConverter.UInt32BitsToSingle(Fields30To5C[index]);
                float Lerp(float from, float to, float amount) => (1f - amount) * from + amount * to;
                uint release = Fields30To5C[5];
                uint ease = Fields30To5C[6];
                // Example: word 5 = 10, F(2) = 0 and F(3) = 1 at frame 5 gives Lerp(0, 1, 0.5) =
                // 0.5. When word 5 is 0 the first branch never applies, so frame 0 already falls
                // into the hold or the final ramp; Math.Max keeps the last ramp's divisor at least
                // 1.
                float frameFactor = (uint)frame < release
                    ? Lerp(F(2), F(3), frame / (float)release)
                    : (uint)frame < ease
                        ? F(3)
                        : Lerp(F(3), F(4), (frame - ease) / Math.Max(1, frameCount - (float)ease));
                // Progress is clamped to 0..1 first, so the life breakpoints are compared on that
                // range only.
                float normalized = Math.Clamp(progress, 0f, 1f);
                float a = F(10), b = F(11);
                // Example: F(10) = 0.2, F(11) = 0.8, F(7) = 0 and F(8) = 1 with progress 0.1 gives
                // Lerp(0, 1, 0.5) = 0.5; combined with the frame factor 0.5 above, opacity 0.25
                // becomes (byte)63.75 = 63.
                float lifeComponent =
                    normalized < a ? Lerp(F(7), F(8), normalized / a) :
                    normalized < b ? F(8) :
                    Lerp(F(8), F(9), (normalized - b) / (1f - b));
                // Only the frame factor is clamped before the product; the life factor is bounded
                // when the product is clamped to 0..1 below.
                float opacity = lifeComponent * Math.Clamp(frameFactor, 0f, 1f);
                return float.IsFinite(opacity)
                    ? (byte)(Math.Clamp(opacity, 0f, 1f) * 255f)
                    : (byte)0;
            }
        }

        /// <summary>
        /// Common vertex form for all three PHY layouts: the 76-byte layout fills four separate
        /// positions, colour, two bone indices and two weights, while the two 40-byte layouts copy
        /// one position into all four slots and set fixed colour or weight values.
        /// </summary>
        public struct MeshVertex
        {
            public Vector3 Position0;
            public Vector3 Position1;
            public Vector3 Position2;
            public Vector3 Position3;
            public float U;
            public float V;
            public uint Color;
            public uint BoneIndex0;
            public uint BoneIndex1;
            public float BoneWeight0;
            public float BoneWeight1;
        }

        /// <summary>
        /// Set on each failure path with a readable reason; nothing clears it, so after a
        /// successful load it can still hold a message from an earlier failure, including one from
        /// a chunk that a scan skipped.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Load a C3 file and extract mesh and animation data.
        /// </summary>
        public (LoadedMesh mesh, LoadedAnimation animation) LoadFromFile(string filePath)
        {
            // A null stream from ContentFile.OpenRead is reported as a missing file before any
            // parsing.
            var stream = ContentFile.OpenRead(filePath);
            if (stream == null)
            {
                LastError = $"File not found: {filePath}";
                return (null, null);
            }

            try
            {
                // Disposes both the stream and the reader when parsing ends; any exception from
                // the parse, such as reading past the end, becomes LastError and a pair of nulls.
                // The file name without extension names the results.
                using (stream)
                using (var reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    return LoadFromReader(reader, Path.GetFileNameWithoutExtension(filePath));
                }
            }
            catch (Exception ex)
            {
                LastError = $"Error loading C3 file: {ex.Message}";
                return (null, null);
            }
        }

        /// <summary>
        /// Load a C3 file from byte array and extract mesh and animation data.
        /// </summary>
        public (LoadedMesh mesh, LoadedAnimation animation) LoadFromBytes(byte[] data, string name)
        {
            try
            {
                // Same path as LoadFromFile but over a MemoryStream on the caller's array, with
                // the caller's name used for logging and the results.
                using (var memoryStream = new MemoryStream(data))
                using (var reader = new BinaryReader(memoryStream, Encoding.ASCII))
                {
                    return LoadFromReader(reader, name);
                }
            }
            catch (Exception ex)
            {
                LastError = $"Error loading C3 file: {ex.Message}";
                return (null, null);
            }
        }

        /// <summary>
        /// Load the first chunk of a C3 file; for multi-chunk files the largest
        /// mesh and the animation with the most bones are selected.
        /// </summary>
        public (LoadedMesh mesh, LoadedAnimation animation) LoadFromReader(BinaryReader reader, string name)
        {
            // The header read starts at the current position while every later chunk offset is
            // absolute, so the stream must be at position 0 when this is called.
            long fileSize = reader.BaseStream.Length;

            // The 16 header bytes are trimmed of trailing NULs and only the "MAXFILE C3" prefix is
            // checked.
            byte[] headerData = reader.ReadBytes(16);
            string header = Encoding.ASCII.GetString(headerData).TrimEnd('\0');
            if (!header.StartsWith("MAXFILE C3"))
            {
                LastError = $"Invalid C3 header: {header}";
                return (null, null);
            }

            byte[] typeBytes = reader.ReadBytes(4);
            string chunkType = Encoding.ASCII.GetString(typeBytes).TrimEnd('\0');
            // The first chunk must be non-empty and fit in the stream; its body starts at offset
            // 24, after the 16-byte header and the 8-byte chunk header.
            uint chunkSize = reader.ReadUInt32();
            if (chunkSize == 0 || reader.BaseStream.Position + chunkSize > reader.BaseStream.Length)
            {
                LastError = $"Invalid chunk size: {chunkSize}";
                return (null, null);
            }

            const int firstChunkBody = 24;
            // Bytes left after the first chunk; only more than 8 triggers a scan of further
            // chunks. Example: a 1000-byte file whose first chunk body is 600 bytes leaves 1000 -
            // 24 - 600 = 376.
            long remainingAfterChunk = fileSize - firstChunkBody - chunkSize;
            LogFile.WriteVerbose($"[DirectC3] Loading {name}: Type={chunkType}, ChunkSize={chunkSize}, FileSize={fileSize}, RemainingAfterChunk={remainingAfterChunk}");

            // Animation-only file: every MOTI chunk is parsed and the one with the most bones
            // wins; on a tie the earlier chunk stays, and a null first result is replaced by the
            // first valid later one.
            if (chunkType == "MOTI")
            {
                var animation = ParseMOTI(reader, chunkSize, name);
                if (remainingAfterChunk > 8)
                {
                    LogFile.WriteVerbose($"[DirectC3] Multi-chunk MOTI file detected: {remainingAfterChunk} bytes after first chunk");
                    var bestAnimation = animation;
                    // Offsets are tracked in pos and the stream is re-seated for each chunk, so
                    // where ParseMOTI left the reader does not matter.
                    long pos = firstChunkBody + chunkSize;
                    int chunkIndex = 1;
                    while (pos + 8 <= fileSize)
                    {
                        reader.BaseStream.Position = pos;
                        string type = Encoding.ASCII.GetString(reader.ReadBytes(4)).TrimEnd('\0');
                        uint size = reader.ReadUInt32();
                        // A chunk header ends the walk when its type, after trimming NULs, is
                        // shorter than 3 characters or holds bytes outside printable ASCII, when
                        // its size is 0, or when its body would run past the file end; the other
                        // scans below use the same rule.
                        if (type.Length < 3 || !type.All(c => c >= 32 && c < 127) || size == 0 || pos + 8 + size > fileSize)
                        {
                            LogFile.WriteVerbose($"[DirectC3] MOTI Chunk {chunkIndex}: Invalid or end of chunks (Type='{type}', Size={size})");
                            break;
                        }
                        LogFile.WriteVerbose($"[DirectC3] MOTI Chunk {chunkIndex}: Type={type}, Size={size}, Offset={pos}");

                        if (type == "MOTI")
                        {
                            // ParseMOTI reads from just after the 8-byte chunk header and gets the
                            // body size, so its readers stop at this chunk's end.
                            var next = ParseMOTI(reader, size, name);
                            if (next != null)
                            {
                                LogFile.WriteVerbose($"[DirectC3] MOTI Chunk {chunkIndex}: {next.BoneCount} bones, {next.FrameCount} frames, {next.Keyframes.Count} keyframes");
                                if (bestAnimation == null || next.BoneCount > bestAnimation.BoneCount)
                                {
                                    LogFile.WriteVerbose($"[DirectC3] Selecting MOTI chunk {chunkIndex} as best animation ({next.BoneCount} > {bestAnimation?.BoneCount ?? 0} bones)");
                                    bestAnimation = next;
                                }
                            }
                        }

                        pos += 8 + size;
                        chunkIndex++;
                        // chunkIndex starts at 1 and the walk stops once it passes 100, so at most
                        // 100 chunks after the first are visited.
                        if (chunkIndex > 100)
                        {
                            LogFile.WriteVerbose("[DirectC3] WARNING: Exceeded 100 MOTI chunks, stopping iteration");
                            break;
                        }
                    }

                    if (bestAnimation != null && bestAnimation != animation)
                    {
                        LogFile.WriteVerbose($"[DirectC3] Using best animation with {bestAnimation.BoneCount} bones (original had {animation?.BoneCount ?? 0} bones)");
                    }
                    // A file that starts with MOTI never yields a mesh from this method.
                    return (null, bestAnimation);
                }
                return (null, animation);
            }

            if (chunkType == "PHY " || chunkType == "PHY3" || chunkType == "PHY4")
            {
                // Mesh file: the PHY with the most vertices is kept, the MOTI with the most bones
                // becomes the embedded animation, and MOT chunks are attached to the mesh kept so
                // far. ParsePHY may return null here; the first valid later PHY then takes its
                // place.
                var mesh = ParsePHY(reader, chunkSize, name, chunkType);
                LoadedAnimation embeddedAnimation = null;
                if (remainingAfterChunk > 8)
                {
                    LogFile.WriteVerbose($"[DirectC3] Multi-chunk file detected: {remainingAfterChunk} bytes after first chunk");
                    var bestMesh = mesh;
                    long pos = firstChunkBody + chunkSize;
                    int chunkIndex = 1;
                    while (pos + 8 <= fileSize)
                    {
                        reader.BaseStream.Position = pos;
                        string type = Encoding.ASCII.GetString(reader.ReadBytes(4)).TrimEnd('\0');
                        uint size = reader.ReadUInt32();
                        if (type.Length < 3 || !type.All(c => c >= 32 && c < 127) || size == 0 || pos + 8 + size > fileSize)
                        {
                            LogFile.WriteVerbose($"[DirectC3] Chunk {chunkIndex}: Invalid or end of chunks (Type='{type}', Size={size})");
                            break;
                        }
                        LogFile.WriteVerbose($"[DirectC3] Chunk {chunkIndex}: Type={type}, Size={size}, Offset={pos}");

                        if (type == "PHY " || type == "PHY3" || type == "PHY4")
                        {
                            var next = ParsePHY(reader, size, name, type);
                            if (next != null)
                            {
                                LogFile.WriteVerbose($"[DirectC3] Chunk {chunkIndex} PHY: {next.Vertices.Count} verts, {next.NormalIndices.Count / 3} tris");
                                // Strictly more vertices is needed to replace the kept mesh, so
                                // among equal sizes the earliest PHY stays.
                                if (bestMesh == null || next.Vertices.Count > bestMesh.Vertices.Count)
                                {
                                    LogFile.WriteVerbose($"[DirectC3] Selecting chunk {chunkIndex} as best mesh ({next.Vertices.Count} > {bestMesh?.Vertices.Count ?? 0} verts)");
                                    bestMesh = next;
                                }
                            }
                        }
                        else if (type == "MOTI")
                        {
                            var next = ParseMOTI(reader, size, name);
                            if (next != null)
                            {
                                LogFile.WriteVerbose($"[DirectC3] Chunk {chunkIndex} MOTI: {next.BoneCount} bones, {next.FrameCount} frames, {next.Keyframes.Count} keyframes");
                                if (embeddedAnimation == null || next.BoneCount > embeddedAnimation.BoneCount)
                                {
                                    LogFile.WriteVerbose($"[DirectC3] Selecting MOTI chunk {chunkIndex} as embedded animation ({next.BoneCount} > {embeddedAnimation?.BoneCount ?? 0} bones)");
                                    embeddedAnimation = next;
                                }
                            }
                        }
                        else if (type == "MOT " || type == "MOT")
                        {
                            LogFile.WriteVerbose($"[DirectC3] Found MOT (skeleton) chunk {chunkIndex}, size={size}");
                            // The skeleton goes to the best mesh found up to this point, not
                            // necessarily the PHY just before it; a larger PHY found later
                            // replaces the kept mesh and does not get this skeleton.
                            var targetMesh = bestMesh ?? mesh;
                            if (targetMesh != null) ParseMOT(reader, size, targetMesh);
                        }

                        pos += 8 + size;
                        chunkIndex++;
                        if (chunkIndex > 100)
                        {
                            LogFile.WriteVerbose("[DirectC3] WARNING: Exceeded 100 chunks, stopping iteration");
                            break;
                        }
                    }

                    if (bestMesh != null && bestMesh != mesh)
                    {
                        LogFile.WriteVerbose($"[DirectC3] Using best mesh with {bestMesh.Vertices.Count} verts (original had {mesh?.Vertices.Count ?? 0} verts)");
                    }
                    if (embeddedAnimation != null)
                    {
                        LogFile.WriteVerbose($"[DirectC3] PHY file has embedded MOTI animation: {embeddedAnimation.BoneCount} bones, {embeddedAnimation.FrameCount} frames");
                    }
                    return (bestMesh, embeddedAnimation);
                }
                // A single-chunk PHY file returns its mesh with no animation.
                return (mesh, null);
            }

            // Shape and particle chunks are only decoded by LoadAllPartsFromReader; a file
            // starting with them is rejected here with LastError.
            if (chunkType == "SMOT" || chunkType == "SHAP")
            {
                LastError = $"Shape files not yet supported: {chunkType}";
                return (null, null);
            }

            if (chunkType == "PTCL")
            {
                LastError = $"Particle files not yet supported: {chunkType}";
                return (null, null);
            }

            // A file starting with a camera chunk is scanned like a PHY file, but success requires
            // a mesh; a file holding only animations still reports failure and returns nulls.
            if (chunkType == "CAME")
            {
                LogFile.WriteVerbose("[DirectC3] Skipping CAME chunk, scanning for PHY/MOTI chunks...");
                LoadedMesh foundMesh = null;
                LoadedAnimation foundAnimation = null;
                if (remainingAfterChunk > 8)
                {
                    long pos = firstChunkBody + chunkSize;
                    int chunkIndex = 1;
                    while (pos + 8 <= fileSize)
                    {
                        reader.BaseStream.Position = pos;
                        string type = Encoding.ASCII.GetString(reader.ReadBytes(4)).TrimEnd('\0');
                        uint size = reader.ReadUInt32();
                        if (type.Length < 3 || !type.All(c => c >= 32 && c < 127) || size == 0 || pos + 8 + size > fileSize)
                        {
                            LogFile.WriteVerbose($"[DirectC3] CAME scan chunk {chunkIndex}: Invalid or end of chunks (Type='{type}', Size={size})");
                            break;
                        }
                        LogFile.WriteVerbose($"[DirectC3] CAME scan chunk {chunkIndex}: Type={type}, Size={size}, Offset={pos}");

                        if (type == "PHY " || type == "PHY3" || type == "PHY4")
                        {
                            var next = ParsePHY(reader, size, name, type);
                            if (next != null)
                            {
                                LogFile.WriteVerbose($"[DirectC3] CAME scan found PHY: {next.Vertices.Count} verts, {next.NormalIndices.Count / 3} tris");
                                if (foundMesh == null || next.Vertices.Count > foundMesh.Vertices.Count)
                                    foundMesh = next;
                            }
                        }
                        else if (type == "MOTI")
                        {
                            var next = ParseMOTI(reader, size, name);
                            if (next != null)
                            {
                                LogFile.WriteVerbose($"[DirectC3] CAME scan found MOTI: {next.BoneCount} bones, {next.FrameCount} frames");
                                if (foundAnimation == null || next.BoneCount > foundAnimation.BoneCount)
                                    foundAnimation = next;
                            }
                        }
                        else if (type == "MOT " || type == "MOT")
                        {
                            LogFile.WriteVerbose($"[DirectC3] CAME scan found MOT (skeleton) chunk, size={size}");
                            // Unlike the PHY path, a MOT seen before any PHY is skipped because
                            // foundMesh is still null.
                            if (foundMesh != null) ParseMOT(reader, size, foundMesh);
                        }

                        pos += 8 + size;
                        chunkIndex++;
                        if (chunkIndex > 100)
                        {
                            LogFile.WriteVerbose("[DirectC3] WARNING: Exceeded 100 chunks in CAME scan, stopping");
                            break;
                        }
                    }
                }

                if (foundMesh != null)
                {
                    LogFile.WriteVerbose($"[DirectC3] CAME file resolved to PHY mesh: {foundMesh.Vertices.Count} verts");
                    return (foundMesh, foundAnimation);
                }

                LastError = "CAME file has no PHY/MOTI chunks after camera data";
                return (null, null);
            }

            LastError = $"Unknown chunk type: {chunkType}";
            return (null, null);
        }

        /// <summary>
        /// Load all parts from a C3 file as a stack of PHY/MOTI pairs.
        /// </summary>
        public List<EffectPart> LoadAllPartsFromFile(string filePath)
        {
            // Same open-and-dispose pattern as LoadFromFile, but failures give an empty list
            // rather than nulls.
            var stream = ContentFile.OpenRead(filePath);
            if (stream == null)
            {
                LastError = $"File not found: {filePath}";
                return new List<EffectPart>();
            }

            try
            {
                using (stream)
                using (var reader = new BinaryReader(stream, Encoding.ASCII))
                {
                    return LoadAllPartsFromReader(reader, Path.GetFileNameWithoutExtension(filePath));
                }
            }
            catch (Exception ex)
            {
                LastError = $"Error loading C3 file: {ex.Message}";
                return new List<EffectPart>();
            }
        }

        /// <summary>
        /// Byte-array form of LoadAllPartsFromFile; exceptions leave LastError set and return an
        /// empty list.
        /// </summary>
        public List<EffectPart> LoadAllPartsFromBytes(byte[] data, string name)
        {
            try
            {
                using (var ms = new MemoryStream(data))
                using (var reader = new BinaryReader(ms, Encoding.ASCII))
                {
                    return LoadAllPartsFromReader(reader, name);
                }
            }
            catch (Exception ex)
            {
                LastError = $"Error loading C3 file: {ex.Message}";
                return new List<EffectPart>();
            }
        }

        /// <summary>
        /// Walks every chunk in file order and groups them into parts: a PHY waits as the pending
        /// mesh until a MOTI pairs with it, another PHY pushes it out alone, or the file ends, and
        /// MOT chunks add a skeleton to the pending mesh. PTCL and PTC3 chunks become particle
        /// parts on their own, and a SHAP waits for the next SMOT to become a shape part. Other
        /// chunk types, including CAME, are skipped.
        /// </summary>
        private List<EffectPart> LoadAllPartsFromReader(BinaryReader reader, string name)
        {
            var parts = new List<EffectPart>();
            long fileSize = reader.BaseStream.Length;

            byte[] headerData = reader.ReadBytes(16);
            string header = Encoding.ASCII.GetString(headerData).TrimEnd('\0');
            if (!header.StartsWith("MAXFILE C3")) { LastError = $"Invalid C3 header: {header}"; return parts; }

            // The first chunk header is read only to move past it; pos is then set back to 16 so
            // the loop below parses the first chunk like any other.
            Encoding.ASCII.GetString(reader.ReadBytes(4)).TrimEnd('\0');
            reader.ReadUInt32();
            long pos = 16;

            DirectC3Loader.LoadedMesh currentMesh = null;
            DirectC3Loader.LoadedShape currentShape = null;

            while (pos + 8 <= fileSize)
            {
                reader.BaseStream.Position = pos;
                byte[] typeBytes = reader.ReadBytes(4);
                string chunkType = Encoding.ASCII.GetString(typeBytes).TrimEnd('\0');
                uint chunkSize = reader.ReadUInt32();

                // Same stop rule as the scans in LoadFromReader, but with no chunk-count cap; a
                // damaged header ends the walk and keeps the parts built so far.
                if (chunkType.Length < 3 || !chunkType.All(c => c >= 32 && c < 127) || chunkSize == 0 || pos + 8 + chunkSize > fileSize) break;

                // The particle and shape parsers take absolute body bounds and seek on their own,
                // while the PHY, MOTI and MOT parsers read from the current position just after
                // the chunk header.
                long bodyStart = pos + 8, bodyEnd = bodyStart + chunkSize;

                if (chunkType == "PHY " || chunkType == "PHY3" || chunkType == "PHY4")
                {
                    if (currentMesh != null) parts.Add(new EffectPart { Mesh = currentMesh });
                    // ParsePHY may return null, in which case the next MOTI becomes an
                    // animation-only part.
                    currentMesh = ParsePHY(reader, chunkSize, name, chunkType);
                }
                else if (chunkType == "MOTI")
                {
                    var anim = ParseMOTI(reader, chunkSize, name);
                    // A MOTI that fails to parse still closes the pending mesh, giving a part
                    // whose Animation is null.
                    if (currentMesh != null) { parts.Add(new EffectPart { Mesh = currentMesh, Animation = anim }); currentMesh = null; }
                    else parts.Add(new EffectPart { Animation = anim });
                }
                else if (chunkType == "MOT " || chunkType == "MOT")
                {
                    // A MOT with no pending mesh is ignored.
                    if (currentMesh != null) ParseMOT(reader, chunkSize, currentMesh);
                }
                else if (chunkType == "PTCL")
                {
                    var ps = TryParsePTCL(reader, bodyStart, bodyEnd, name);
                    if (ps != null) parts.Add(new EffectPart { Particles = ps });
                }
                else if (chunkType == "PTC3")
                {
                    var ps = TryParsePTC3(reader, bodyStart, bodyEnd);
                    if (ps != null) parts.Add(new EffectPart { Particles = ps });
                }
                else if (chunkType == "SHAP")
                {
                    // A second SHAP before any SMOT replaces the pending shape, and a failed parse
                    // sets it to null so the following SMOT is ignored.
                    currentShape = TryParseSHAP(reader, bodyStart, bodyEnd, name);
                }
                else if (chunkType == "SMOT" && currentShape != null)
                {
                    TryParseSMOT(reader, bodyStart, bodyEnd, currentShape);
                    // TryParseSHAP only returns shapes with at least one point, so the part is
                    // added whether or not the SMOT matrices were read.
                    if (currentShape.ControlPoints.Count > 0) parts.Add(new EffectPart { Shape = currentShape });
                    currentShape = null;
                }

                // Advance by header plus body, since the parsers may have left the reader anywhere
                // inside the body.
                pos += 8 + chunkSize;
            }

            // A final PHY with no MOTI after it becomes a mesh-only part.
            if (currentMesh != null) parts.Add(new EffectPart { Mesh = currentMesh });
            LogFile.WriteVerbose($"[DirectC3] LoadAllParts '{name}': found {parts.Count} parts");
            return parts;
        }

        /// <summary>Strings in these chunks are uint32 length + bytes.
        /// Returns the bare string.</summary>
        static string ReadLenString(BinaryReader reader, long bodyEnd)
        {
            // Always consumes the 4-byte length; a negative or overrunning length returns an empty
            // string and leaves the reader right after the length, so later reads in the body
            // start there.
            int len = reader.ReadInt32();
            if (len < 0 || reader.BaseStream.Position + len > bodyEnd) return string.Empty;
            return Encoding.ASCII.GetString(reader.ReadBytes(len)).TrimEnd('\0');
        }

        /// <summary>
        /// PTCL: [len][cat] [len][mesh], then grid u32 (atlas cells per side),
        /// maxParticles u32, frameCount u32, per frame
        /// [n u32][n×12 float pos][n×4 skipped][n×float size][16 floats emitter].
        /// </summary>
        LoadedParticleSystem TryParsePTCL(BinaryReader reader, long bodyStart, long bodyEnd, string name)
        {
            // Tolerant reader: a grid outside 1..16 falls back to 1, and a truncated or oversized
            // frame ends parsing while keeping the frames already read. It returns null only when
            // no frame was read, when the header counts are out of range, or when an exception
            // occurs.
            try
            {
                reader.BaseStream.Position = bodyStart;
                ReadLenString(reader, bodyEnd); // category (bare name)
                ReadLenString(reader, bodyEnd); // mesh
                // Needs room for the grid, max-particle and frame-count words.
                if (reader.BaseStream.Position + 12 > bodyEnd) return null;

                int grid = reader.ReadInt32(); // atlas cells per side (4 = 16 particles)
                if (grid < 1 || grid > 16) grid = 1;
                int maxParticles = reader.ReadInt32(); int frames = reader.ReadInt32();
                // Frame count must be 1..4096 and max particles 0..65536, otherwise the chunk is
                // rejected.
                if (frames <= 0 || frames > 4096 || maxParticles < 0 || maxParticles > 65536) return null;

                var system = new LoadedParticleSystem { ParticleCount = maxParticles, FrameCount = frames, GridN = grid };
                for (int f = 0; f < frames; f++)
                {
                    if (reader.BaseStream.Position + 4 > bodyEnd)
                        return system.Frames.Count > 0 ? system : null;
                    int n = reader.ReadInt32();
                    var frame = new ParticleFrame();
                    // A frame whose count is 0 or negative reads nothing, stays empty and keeps an
                    // identity emitter.
                    if (n > 0)
                    {
                        // Each particle takes 20 bytes (12 position, 4 skipped, 4 size) and the
                        // emitter matrix 64 more. Example: n = 10 needs 264 bytes left in the
                        // body. A count above maxParticles + 1 is treated as the end of usable
                        // data.
                        if (n > maxParticles + 1 || reader.BaseStream.Position + n * 20L + 64 > bodyEnd)
                            return system.Frames.Count > 0 ? system : null;
                        for (int i = 0; i < n; i++)
                        {
                            float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle();
                            frame.Positions.Add(new Vector3(x, y, z));
                        }
                        reader.BaseStream.Position += n * 4L; // uv2
                        for (int i = 0; i < n; i++) frame.Sizes.Add(reader.ReadSingle());
                        // The emitter matrix is present only for frames with particles.
                        frame.Emitter = ReadRowMajorMatrix(reader); // emitter matrix
                    }
                    system.Frames.Add(frame);
                }
                // The live range spans the first and last frames holding particles; with none, it
                // covers the whole clip.
                int first = -1, last = -1;
                for (int i = 0; i < system.Frames.Count; i++)
                    if (system.Frames[i].Positions.Count > 0) { if (first < 0) first = i; last = i; }
                system.FirstLiveFrame = first < 0 ? 0 : first;
                system.LastLiveFrame = last < 0 ? Math.Max(0, system.FrameCount - 1) : last;
                return system.Frames.Count > 0 ? system : null;
            }
            catch { return null; }
        }

        // D3DXMATRIX is row-major on wire; Vector3.Transform does v·M with the
        // translation in row 3 — exactly D3DXVec3TransformCoord.
        static Matrix4x4 ReadRowMajorMatrix(BinaryReader reader) => new(
            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

        /// <summary>
        /// Reads a name string, one ignored word, 1 to 64 control points of three floats each, a
        /// second string and an optional step count. A point count out of range or too large for
        /// the body rejects the chunk; the step count keeps its default of 1 when fewer than 4
        /// bytes remain.
        /// </summary>
        LoadedShape TryParseSHAP(BinaryReader reader, long bodyStart, long bodyEnd, string name)
        {
            try
            {
                reader.BaseStream.Position = bodyStart;
                ReadLenString(reader, bodyEnd);
                if (reader.BaseStream.Position + 8 > bodyEnd) return null;
                reader.ReadInt32(); // +0x0C mystery
                int points = reader.ReadInt32(); // +0x10 control-point count
                if (points <= 0 || points > 64 || reader.BaseStream.Position + points * 12L > bodyEnd) return null;
                var shape = new LoadedShape();
                for (int i = 0; i < points; i++)
                    shape.ControlPoints.Add(new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
                ReadLenString(reader, bodyEnd);
                if (reader.BaseStream.Position + 4 <= bodyEnd) shape.StepCount = Math.Clamp(reader.ReadInt32(), 1, 256);
                return shape;
            }
            catch { return null; }
        }

        /// <summary>
        /// Appends SMOT matrices to the shape; the count must be 1..4096 and all 64-byte matrices
        /// must fit after the count word, else nothing is added. Example: count 30 needs 4 + 1920
        /// bytes of body.
        /// </summary>
        void TryParseSMOT(BinaryReader reader, long bodyStart, long bodyEnd, LoadedShape shape)
        {
            try
            {
                reader.BaseStream.Position = bodyStart;
                if (bodyStart + 4 > bodyEnd) return;
                int count = reader.ReadInt32();
                if (count <= 0 || count > 4096 || bodyStart + 4 + count * 64L > bodyEnd) return;
                for (int i = 0; i < count; i++) shape.FrameMatrices.Add(ReadRowMajorMatrix(reader));
            }
            catch { /* keep control polygon only */ }
        }
        
        /// <summary>
        /// Reads bone count, frame count and a 4-byte tag, then hands the body to the ZKEY, KKEY or
        /// XKEY reader, or to the sequential reader when the tag matches none of them; each reader
        /// stops at chunkEnd. A bone count outside 1..200 rejects the chunk with null and
        /// LastError, while other oddities just yield fewer keyframes.
        /// </summary>
        private LoadedAnimation ParseMOTI(BinaryReader reader, uint chunkSize, string name)
        {
            var animation = new LoadedAnimation { Name = name };
            long chunkStart = reader.BaseStream.Position;
            long chunkEnd = chunkStart + chunkSize;
            
            // Read MOTI header (12 bytes: bone_count, frame_count, key_type)
            animation.BoneCount = reader.ReadInt32();
            
            if (animation.BoneCount <= 0 || animation.BoneCount > 200)
            {
                LastError = $"Invalid bone count: {animation.BoneCount}";
                return null;
            }
            
            animation.FrameCount = reader.ReadInt32();
            
            // Read only 4 bytes for keyType first
            // Reading 8 bytes corrupts data for 8-byte headers
            byte[] keyBytes = reader.ReadBytes(4);
            string keyType4 = Encoding.ASCII.GetString(keyBytes);
            
            // Check if this is a known keyType (ZKEY, KKEY, XKEY) or missing/invalid
            if (keyType4 == "ZKEY" || keyType4 == "KKEY" || keyType4 == "XKEY")
            {
                // Valid keyType - use 16-byte header (4 bytes keyType + 4 bytes hint)
                animation.KeyType = keyType4;
                // The hint after a tag is used as a key count by the KKEY and XKEY readers and
                // ignored by ZKEY.
                int unknown = reader.ReadInt32();
                animation.KeyframeCountHint = unknown;
                LogFile.WriteVerbose($"[DirectC3] MOTI: Bones={animation.BoneCount}, Frames={animation.FrameCount}, KeyType={animation.KeyType}, Unknown={unknown} (16-byte header)");
            }
            else
            {
                // No valid keyType - keep 8-byte header (the 4 keyType bytes are the start of the first matrix)
                animation.KeyType = "";
                // With no tag these bytes are matrix data, not a count; the sequential reader does
                // not use the hint.
                animation.KeyframeCountHint = BitConverter.ToInt32(keyBytes, 0);
                LogFile.WriteVerbose($"[DirectC3] MOTI: Bones={animation.BoneCount}, Frames={animation.FrameCount}, KeyType=(none), 8-byte header (sequential frames)");
            }
            
            // Calculate data sizes for diagnostics
            long headerSize = reader.BaseStream.Position - chunkStart;
            // Diagnostics only: the expected size assumes one 64-byte matrix per bone per frame.
            // Example: 20 bones × 30 frames × 64 = 38400 bytes, logged beside the real payload.
            long payloadSize = chunkSize - headerSize;
            long expectedMatrices = (long)animation.BoneCount * animation.FrameCount * 64;
            LogFile.WriteVerbose($"[DirectC3] MOTI header={headerSize}bytes, payload={payloadSize}bytes, expectedMatrices={expectedMatrices}bytes");
            
            // Read keyframes based on key type
            if (animation.KeyType == "ZKEY")
            {
                ParseZKEY(reader, animation, chunkEnd);
            }
            else if (animation.KeyType == "KKEY")
            {
                ParseKKEY(reader, animation, chunkEnd);
            }
            else if (animation.KeyType == "XKEY")
            {
                ParseXKEY(reader, animation, chunkEnd);
            }
            else
            {
                // No valid key type - read frames sequentially (no keyframe markers)
                ParseSequentialFrames(reader, animation, chunkEnd);
            }
            
            LogFile.WriteVerbose($"[DirectC3] Loaded {animation.Keyframes.Count} keyframes");
            return animation;
        }
        
        /// <summary>
        /// Each key is a ushort frame number followed by one 28-byte quaternion-plus-translation
        /// record per bone. Frame numbers must stay below FrameCount and never decrease; a bad
        /// number, a short body, the last frame or 2 × FrameCount keys ends the read. Example: 10
        /// bones need 280 bytes after each frame number.
        /// </summary>
        private void ParseZKEY(BinaryReader reader, LoadedAnimation animation, long endPos)
        {
            int lastKeyFrame = -1;
            int maxKeyframes = animation.FrameCount * 2;
            
            // More than 2 bytes must remain for the frame number to be read.
            while (animation.Keyframes.Count < maxKeyframes && reader.BaseStream.Position + 2 < endPos)
            {
                ushort keyFrame = reader.ReadUInt16();
                
                if (keyFrame >= animation.FrameCount || keyFrame < lastKeyFrame)
                    break;
                
                if (reader.BaseStream.Position + (long)animation.BoneCount * 28 > endPos)
                    break;
                
                var keyframe = new AnimationKeyframe { FrameNumber = keyFrame };
                
                for (int bone = 0; bone < animation.BoneCount; bone++)
                {
                    // quaternion(4f) + transform(3f) = 28 bytes per matrix
                    float quatX = reader.ReadSingle();
                    float quatY = reader.ReadSingle();
                    float quatZ = reader.ReadSingle();
                    float quatW = reader.ReadSingle();
                    var quaternion = new Quaternion(quatX, quatY, quatZ, quatW);
                    
                    float transX = reader.ReadSingle();
                    float transY = reader.ReadSingle();
                    float transZ = reader.ReadSingle();
                    var transform = new Vector3(transX, transY, transZ);
                    
                    // Create rotation matrix from quaternion, then multiply by translation
                    Matrix4x4 rotation = Matrix4x4.CreateFromQuaternion(quaternion);
                    Matrix4x4 translation = Matrix4x4.CreateTranslation(transform);
                    // System.Numerics uses row vectors, so rotation * translation rotates a point
                    // first and then moves it, leaving the translation in row 4.
                    Matrix4x4 matrix = rotation * translation;
                    keyframe.BoneMatrices.Add(matrix);
                }
                
                animation.Keyframes.Add(keyframe);
                lastKeyFrame = keyFrame;
                
                // The key for the last frame ends the track even when bytes remain.
                if (keyFrame >= animation.FrameCount - 1)
                    break;
            }
        }
        
        /// <summary>
        /// Picks one of two 64-byte-matrix layouts by size: when the remaining bytes equal bones ×
        /// frames × 64 exactly, data is bone-major without frame markers; otherwise it is read
        /// frame-major, with an int frame number before each block of bone matrices. Every matrix
        /// goes through ReadMatrix4x4WithLayoutCheck.
        /// </summary>
        private void ParseKKEY(BinaryReader reader, LoadedAnimation animation, long endPos)
        {
            long remainingBytes = endPos - reader.BaseStream.Position;
            int matrixSize = 64; // 16 floats * 4 bytes = 64 bytes
            
            // Total matrix data: boneCount * frameCount * 64 bytes
            int totalMatrixBytes = animation.BoneCount * animation.FrameCount * matrixSize;
            LogFile.WriteVerbose($"[DirectC3] KKEY: remainingBytes={remainingBytes}, boneCount={animation.BoneCount}, frameCount={animation.FrameCount}, totalMatrixBytes={totalMatrixBytes}");
            
            // If remaining bytes exactly match totalMatrixBytes, data is in bone-major order:
            // all frames of one bone stored consecutively, without frame markers
            if (remainingBytes == totalMatrixBytes)
            {
                LogFile.WriteVerbose($"[DirectC3] KKEY: Using bone-major order (all frames for each bone)");
                
                // Create all keyframes with pre-allocated mats
                for (int frame = 0; frame < animation.FrameCount; frame++)
                {
                    animation.Keyframes.Add(new AnimationKeyframe { FrameNumber = frame });
                    // Pre-allocate matrix entries for all bones
                    for (int bone = 0; bone < animation.BoneCount; bone++)
                    {
                        animation.Keyframes[frame].BoneMatrices.Add(Matrix4x4.Identity);
                    }
                }
                
                // Read data bone-MAJOR: for each bone, read all frames consecutively
                bool loggedMatrix = false;
                for (int bone = 0; bone < animation.BoneCount; bone++)
                {
                    for (int frame = 0; frame < animation.FrameCount; frame++)
                    {
                        if (reader.BaseStream.Position + 64 > endPos)
                        {
                            LogFile.WriteVerbose($"[DirectC3] KKEY: Ran out of data at bone {bone}, frame {frame}");
                            return;
                        }
                        
                        var matrix = ReadMatrix4x4WithLayoutCheck(reader, animation.Name, bone, frame, ref loggedMatrix);
                        animation.Keyframes[frame].BoneMatrices[bone] = matrix;
                    }
                }
                
                LogFile.WriteVerbose($"[DirectC3] KKEY: Successfully loaded {animation.Keyframes.Count} keyframes");
                return;
            }
            
            // Fallback: Try frame-major order with markers (for files that have 4-byte frame markers)
            int numEntries = animation.KeyframeCountHint > 0 ? animation.KeyframeCountHint : animation.FrameCount;
            int entrySize = 4 + animation.BoneCount * 64;
            int inferredEntries = (int)(remainingBytes / entrySize);
            
            LogFile.WriteVerbose($"[DirectC3] KKEY: Trying frame-major order, hint={animation.KeyframeCountHint}, inferred={inferredEntries}");
            
            if (inferredEntries > 0)
            {
                if (numEntries <= 0 || numEntries > inferredEntries * 2)
                {
                    numEntries = inferredEntries;
                }
            }
            
            for (int i = 0; i < numEntries && reader.BaseStream.Position + 4 < endPos; i++)
            {
                int frameNumber = reader.ReadInt32();
                
                // Frame numbers may go up to twice FrameCount and need not be ordered; only
                // negative or larger values stop the read.
                if (frameNumber < 0 || frameNumber > animation.FrameCount * 2)
                {
                    LogFile.WriteVerbose($"[DirectC3] KKEY: Invalid frame number {frameNumber} at keyframe {i}, stopping");
                    break;
                }
                
                if (reader.BaseStream.Position + animation.BoneCount * 64 > endPos)
                {
                    LogFile.WriteVerbose($"[DirectC3] KKEY: Not enough data for keyframe {i}");
                    break;
                }
                
                var keyframe = new AnimationKeyframe { FrameNumber = frameNumber };
                // The flag is reset per key, but the layout log only fires for bone 0 at frame
                // number 0.
                bool loggedMatrix = false;
                
                for (int bone = 0; bone < animation.BoneCount; bone++)
                {
                    var matrix = ReadMatrix4x4WithLayoutCheck(reader, animation.Name, bone, frameNumber, ref loggedMatrix);
                    keyframe.BoneMatrices.Add(matrix);
                }
                
                animation.Keyframes.Add(keyframe);
            }
            
            LogFile.WriteVerbose($"[DirectC3] KKEY: Loaded {animation.Keyframes.Count} keyframes (frame-major)");
        }
        
        /// <summary>
        /// Reads keys made of a ushort frame number and one 48-byte 3x4 matrix per bone. The key
        /// count is the header hint, or FrameCount when the hint is outside 1..2 × FrameCount.
        /// Frame numbers are stored as read, with no order or range check.
        /// </summary>
        private void ParseXKEY(BinaryReader reader, LoadedAnimation animation, long endPos)
        {
            // XKEY: Keyframed format where each keyframe has:
            // - ushort frameNumber (2 bytes)
            // - boneCount matrices (48 bytes each: 12 floats, 3x3 rotation rows then translation)
            
            int numKeyframes = animation.KeyframeCountHint;
            
            if (numKeyframes <= 0 || numKeyframes > animation.FrameCount * 2)
            {
                LogFile.WriteVerbose($"[DirectC3] XKEY: Invalid keyframe count hint {numKeyframes}, falling back to FrameCount");
                numKeyframes = animation.FrameCount;
            }
            
            // Calculate bytes per keyframe: 2 (frame number) + boneCount * 48 (matrices)
            int bytesPerKeyframe = 2 + animation.BoneCount * 48;
            int expectedPayload = numKeyframes * bytesPerKeyframe;
            long remainingBytes = endPos - reader.BaseStream.Position;
            
            LogFile.WriteVerbose($"[DirectC3] XKEY: keyframeCount={numKeyframes}, bytesPerKeyframe={bytesPerKeyframe}, expectedPayload={expectedPayload}, remainingBytes={remainingBytes}");
            
            // Peek at first bytes to see layout
            long peekStart = reader.BaseStream.Position;
            ushort peek0 = reader.ReadUInt16();
            reader.BaseStream.Position = peekStart + 4;
            ushort peek0at4 = reader.ReadUInt16();
            reader.BaseStream.Position = peekStart;
            LogFile.WriteVerbose($"[DirectC3] XKEY: Peek - frameAtPos0={peek0}, frameAtPos4={peek0at4}");
            
            // Heuristic: if pos 0 is invalid (garbage high value) and pos 4 looks like a frame number,
            // this suggests we're at a 4-byte padding that should be skipped
            if (peek0 > animation.FrameCount && peek0at4 <= animation.FrameCount && remainingBytes >= expectedPayload + 4)
            {
                reader.ReadInt32(); // skip 4 bytes
                LogFile.WriteVerbose($"[DirectC3] XKEY: Skipping 4-byte header (frameAtPos4={peek0at4} looks better)");
            }
            else
            {
                LogFile.WriteVerbose($"[DirectC3] XKEY: NOT skipping header (frameAtPos0={peek0} looks valid)");
            }
            
            // Read keyframes
            for (int i = 0; i < numKeyframes && reader.BaseStream.Position < endPos; i++)
            {
                // Read frame number (2 bytes)
                if (reader.BaseStream.Position + 2 > endPos)
                {
                    LogFile.WriteVerbose($"[DirectC3] XKEY: Not enough data for frame number at keyframe {i}");
                    break;
                }
                
                ushort frameNumber = reader.ReadUInt16();
                
                // Log first 3 and last keyframe for diagnostics
                if (i < 3 || i == numKeyframes - 1)
                {
                    LogFile.WriteVerbose($"[DirectC3] XKEY: Keyframe {i} frameNumber={frameNumber}");
                }
                
                if (reader.BaseStream.Position + animation.BoneCount * 48 > endPos)
                {
                    LogFile.WriteVerbose($"[DirectC3] XKEY: Not enough data for bone matrices at keyframe {i} (frame {frameNumber})");
                    break;
                }
                
                var keyframe = new AnimationKeyframe { FrameNumber = frameNumber };
                
                // Read bone matrices (48 bytes each = 12 floats)
                // Layout: m11 m12 m13 | m21 m22 m23 | m31 m32 m33 | tx ty tz
                // The translation becomes row 4 of the matrix
                for (int bone = 0; bone < animation.BoneCount; bone++)
                {
                    float m11 = reader.ReadSingle();
                    float m12 = reader.ReadSingle();
                    float m13 = reader.ReadSingle();
                    float m21 = reader.ReadSingle();
                    float m22 = reader.ReadSingle();
                    float m23 = reader.ReadSingle();
                    float m31 = reader.ReadSingle();
                    float m32 = reader.ReadSingle();
                    float m33 = reader.ReadSingle();
                    float tx = reader.ReadSingle();
                    float ty = reader.ReadSingle();
                    float tz = reader.ReadSingle();
                    
                    // Diagnostics only: for the first key, a few fixed bone indices log their raw
                    // values and rotation magnitude.
                    if (i == 0)
                    {
                        bool isDebugBone = (bone == 0 || bone == 1 || bone == 5 || bone == 10 || bone == 20);
                        if (isDebugBone)
                        {
                            LogFile.WriteVerbose($"[DirectC3] XKEY: Bone{bone} raw: rot=({m11:F4},{m22:F4},{m33:F4}), trans=({tx:F4},{ty:F4},{tz:F4})");
                            
                            float rotMagnitude = Math.Abs(m11) + Math.Abs(m12) + Math.Abs(m13) +
                                               Math.Abs(m21) + Math.Abs(m22) + Math.Abs(m23) +
                                               Math.Abs(m31) + Math.Abs(m32) + Math.Abs(m33);
                            bool isRotDegenerate = rotMagnitude < 0.1f;
                            
                            LogFile.WriteVerbose($"[DirectC3] XKEY: Bone{bone} rotMagnitude={rotMagnitude:F4}, isDegenerate={isRotDegenerate}");
                        }
                    }
                    
                    // An all-zero rotation means "no rotation" = identity
                    Matrix4x4 matrix;
                    // Sum of the absolute values of the nine rotation terms; below 0.1 the
                    // rotation part is replaced by identity while the translation is kept.
                    // Example: nine zero terms with translation (1, 2, 3) give a pure translation
                    // matrix.
                    float rotMag = Math.Abs(m11) + Math.Abs(m12) + Math.Abs(m13) +
                                   Math.Abs(m21) + Math.Abs(m22) + Math.Abs(m23) +
                                   Math.Abs(m31) + Math.Abs(m32) + Math.Abs(m33);
                    if (rotMag < 0.1f)
                    {
                        // Treat as identity matrix with translation from file
                        matrix = new Matrix4x4(
                            1, 0, 0, 0,
                            0, 1, 0, 0,
                            0, 0, 1, 0,
                            tx, ty, tz, 1
                        );
                    }
                    else
                    {
                        // Build matrix with the translation in row 4
                        matrix = new Matrix4x4(
                            m11, m12, m13, 0,
                            m21, m22, m23, 0,
                            m31, m32, m33, 0,
                            tx, ty, tz, 1
                        );
                    }
                    
                    keyframe.BoneMatrices.Add(matrix);
                }
                
                animation.Keyframes.Add(keyframe);
            }
            
            LogFile.WriteVerbose($"[DirectC3] XKEY: Loaded {animation.Keyframes.Count} keyframes");
        }
        
        /// <summary>
        /// Used when MOTI has no key tag: steps back over the 4 bytes taken as a tag, then reads
        /// FrameCount × BoneCount 64-byte matrices in bone-major order. It stops quietly when fewer
        /// than 64 bytes remain, so the remaining bones and frames keep identity matrices.
        /// </summary>
        private void ParseSequentialFrames(BinaryReader reader, LoadedAnimation animation, long endPos)
        {
            // The 4 key-type bytes already read are the start of the first matrix.
            reader.BaseStream.Position -= 4;
            bool loggedMatrix = false;
            
            // Sequential frames: bone-major order: outer loop = bones, inner loop = frames
            
            // Create all keyframes with pre-allocated mats
            for (int frame = 0; frame < animation.FrameCount; frame++)
            {
                animation.Keyframes.Add(new AnimationKeyframe { FrameNumber = frame });
                for (int bone = 0; bone < animation.BoneCount; bone++)
                {
                    animation.Keyframes[frame].BoneMatrices.Add(Matrix4x4.Identity);
                }
            }
            
            // Read bone-major: for each bone, read all frames consecutively
            for (int bone = 0; bone < animation.BoneCount; bone++)
            {
                for (int frame = 0; frame < animation.FrameCount; frame++)
                {
                    if (reader.BaseStream.Position + 64 > endPos)
                        return;
                    
                    var matrix = ReadMatrix4x4WithLayoutCheck(reader, animation.Name, bone, frame, ref loggedMatrix);
                    animation.Keyframes[frame].BoneMatrices[bone] = matrix;
                }
            }
        }
        
        // Reads 16 floats; a matrix whose translation sits in the last column
        // (and not in the last row) is transposed to row-major.
        private Matrix4x4 ReadMatrix4x4WithLayoutCheck(BinaryReader reader, string animName, int boneIdx, int frameIdx, ref bool logged)
        {
            // The test needs the 16th value near 1 and a translation component above 1 in
            // magnitude, so a matrix whose translation lies within ±1 is taken as stored, row by
            // row. Example: f[3] = 5, f[7] = 0, f[11] = 2 with f[12..14] all 0 is transposed so
            // (5, 0, 2) lands in row 4. When both the last row and last column qualify, the matrix
            // is kept as stored.
            float[] f = new float[16];
            for (int i = 0; i < 16; i++)
                f[i] = reader.ReadSingle();

            bool lastColIsTranslation = Math.Abs(f[15] - 1.0f) < 0.01f && (Math.Abs(f[3]) > 1.0f || Math.Abs(f[7]) > 1.0f || Math.Abs(f[11]) > 1.0f);
            bool lastRowIsTranslation = Math.Abs(f[15] - 1.0f) < 0.01f && (Math.Abs(f[12]) > 1.0f || Math.Abs(f[13]) > 1.0f || Math.Abs(f[14]) > 1.0f);
            // Logs the raw layout once, for bone 0 at frame 0, when the caller's flag is still
            // false.
            if (!logged && boneIdx == 0 && frameIdx == 0)
            {
                logged = true;
                LogFile.WriteVerbose($"[DirectC3] Matrix layout check for '{animName}' bone0 frame0:");
                LogFile.WriteVerbose($"[DirectC3]   Raw: [{f[0]:F2},{f[1]:F2},{f[2]:F2},{f[3]:F2}] [{f[4]:F2},{f[5]:F2},{f[6]:F2},{f[7]:F2}] [{f[8]:F2},{f[9]:F2},{f[10]:F2},{f[11]:F2}] [{f[12]:F2},{f[13]:F2},{f[14]:F2},{f[15]:F2}]");
                LogFile.WriteVerbose($"[DirectC3]   LastCol(m3,m7,m11,m15)=({f[3]:F2},{f[7]:F2},{f[11]:F2},{f[15]:F2}) LastRow(m12,m13,m14,m15)=({f[12]:F2},{f[13]:F2},{f[14]:F2},{f[15]:F2})");
                LogFile.WriteVerbose($"[DirectC3]   lastColIsTranslation={lastColIsTranslation}, lastRowIsTranslation={lastRowIsTranslation}");
            }

            // Transposing moves the last column into row 4, where System.Numerics keeps
            // translation for row-vector transforms.
            if (lastColIsTranslation && !lastRowIsTranslation)
            {
                Matrix4x4 m = new Matrix4x4();
                m.M11 = f[0]; m.M12 = f[4]; m.M13 = f[8];  m.M14 = f[12];
                m.M21 = f[1]; m.M22 = f[5]; m.M23 = f[9];  m.M24 = f[13];
                m.M31 = f[2]; m.M32 = f[6]; m.M33 = f[10]; m.M34 = f[14];
                m.M41 = f[3]; m.M42 = f[7]; m.M43 = f[11]; m.M44 = f[15];
                return m;
            }

            Matrix4x4 mRow = new Matrix4x4();
            mRow.M11 = f[0];  mRow.M12 = f[1];  mRow.M13 = f[2];  mRow.M14 = f[3];
            mRow.M21 = f[4];  mRow.M22 = f[5];  mRow.M23 = f[6];  mRow.M24 = f[7];
            mRow.M31 = f[8];  mRow.M32 = f[9];  mRow.M33 = f[10]; mRow.M34 = f[11];
            mRow.M41 = f[12]; mRow.M42 = f[13]; mRow.M43 = f[14]; mRow.M44 = f[15];
            return mRow;
        }
        
        /// <summary>
        /// Reads in order: a name string, a blend word, two counts summed into the vertex count,
        /// vertices in one of three layouts, two triangle lists, then an optional effect section
        /// followed by the trailing texture name, box and matrix. A body too short for the name
        /// length returns null, and one too short for the blend word or counts returns a mesh
        /// without vertices. A vertex count outside 1..100000 or too few bytes for the vertices
        /// rejects the chunk with LastError; later short reads return the mesh built so far.
        /// </summary>
        private LoadedMesh ParsePHY(BinaryReader reader, uint chunkSize, string name, string chunkType = "PHY")
        {
            var mesh = new LoadedMesh { Name = name };
            long chunkEnd = reader.BaseStream.Position + chunkSize;

            // Read string length
            if (reader.BaseStream.Position + 4 > chunkEnd)
                return null;
            int textureNameLength = reader.ReadInt32();

            // Read texture name
            if (textureNameLength > 0 && textureNameLength < 256 && reader.BaseStream.Position + textureNameLength <= chunkEnd)
            {
                byte[] textureNameBytes = reader.ReadBytes(textureNameLength);
                mesh.Name = Encoding.ASCII.GetString(textureNameBytes).TrimEnd('\0');
            }
            
            // Blend count: exactly 4 bytes
            if (reader.BaseStream.Position + 4 > chunkEnd)
                return mesh;
            
            mesh.BlendCount = reader.ReadUInt32();
            
            if (reader.BaseStream.Position + 8 > chunkEnd)
                return mesh;
            
            int triangleCount = reader.ReadInt32(); // For both formats, first count is triangles
            int verticesCount = reader.ReadInt32(); // Second count is center vertices 
            // Example: counts 120 and 30 give 150 vertices, which must lie in 1..100000.
            int vertexCount = triangleCount + verticesCount; // Total vertices for DrawIndexedPrimitive
            
            if (vertexCount <= 0 || vertexCount > 100000)
            {
                LastError = $"Invalid vertex count: {vertexCount}";
                return null;
            }
            
            // Detect format based on chunk type - PHY4 extends vertices with UV coordinates at +12 bytes
            bool isPHY4 = chunkType == "PHY4";
            // The format string only feeds the log line.
            string format = isPHY4 ? "PHY4 (UV@12)" : "standard";

            LogFile.WriteVerbose($"[DirectC3] PHY: Name={mesh.Name}, Verts={vertexCount}, Blend={mesh.BlendCount}, ChunkType={chunkType}, Format={format}");
            
            // Check data availability and choose vertex format
            long remainingBytes = chunkEnd - reader.BaseStream.Position;
            const int vertexSizeWithUV = 76;      // 48 bytes positions + 8 bytes UV + 4 bytes color + 16 bytes bone data
            const int vertexSizeCompact = 40;     // Observed in some Conquer files (no bone weights)
            
            // UV bounds are tracked only for the log line after the vertex loop.
            float minU = float.MaxValue, maxU = float.MinValue;
            float minV = float.MaxValue, maxV = float.MinValue;
            
            // Standard format: four positions, UV, packed color, two bone indices
            // and two blend weights.
            if (remainingBytes >= vertexCount * vertexSizeWithUV && !isPHY4)
            {
                for (int i = 0; i < vertexCount; i++)
                {
                    var vertex = new MeshVertex();
                    vertex.Position0 = ReadVector3(reader);
                    vertex.Position1 = ReadVector3(reader);
                    vertex.Position2 = ReadVector3(reader);
                    vertex.Position3 = ReadVector3(reader);
                    // UV coordinates
                    vertex.U = reader.ReadSingle();
                    vertex.V = reader.ReadSingle();
                    minU = Math.Min(minU, vertex.U);
                    maxU = Math.Max(maxU, vertex.U);
                    minV = Math.Min(minV, vertex.V);
                    maxV = Math.Max(maxV, vertex.V);
                    // Color (packed 32-bit)
                    vertex.Color = reader.ReadUInt32();
                    // Bone indices + blend weight after color.
                    vertex.BoneIndex0 = reader.ReadUInt32();
                    vertex.BoneIndex1 = reader.ReadUInt32();
                    vertex.BoneWeight0 = reader.ReadSingle();
                    vertex.BoneWeight1 = reader.ReadSingle();
                    mesh.Vertices.Add(vertex);
                }
            }
            else if (remainingBytes >= vertexCount * vertexSizeCompact && isPHY4)
            {
                // PHY4 format: position, UV, 4-byte pad, two uint32 bone indices
                // (low byte used), two blend-weight floats.
                LogFile.WriteVerbose($"[DirectC3] Using PHY4 vertex format: pos(12) + uv(8) + pad(4) + bones(8) + weights(8)");
                for (int i = 0; i < vertexCount; i++)
                {
                    var pos = ReadVector3(reader);
                    float u = reader.ReadSingle();
                    float v = reader.ReadSingle();
                    minU = Math.Min(minU, u); maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v); maxV = Math.Max(maxV, v);
                    // Skips the 4-byte pad; this layout stores no colour, so Color is set with all
                    // bits on.
                    reader.BaseStream.Position += 4;
                    uint b0 = reader.ReadUInt32(); // bone index (byte0)
                    uint b1 = reader.ReadUInt32(); // bone index (byte0)
                    float w0 = reader.ReadSingle();
                    float w1 = reader.ReadSingle();
                    var vertex = new MeshVertex {
                        Position0 = pos, Position1 = pos, Position2 = pos, Position3 = pos,
                        U = u, V = v, Color = 0xFFFFFFFF,
                        BoneIndex0 = b0 & 0xFF, BoneIndex1 = b1 & 0xFF,
                        BoneWeight0 = w0 > 0 ? w0 : 1.0f, BoneWeight1 = w1 };
                    mesh.Vertices.Add(vertex);
                }
            }
            else if (remainingBytes >= vertexCount * vertexSizeCompact)
            {
                // Compact vertex format: position, normal, UV, bone indices and color (40 bytes)
                for (int i = 0; i < vertexCount; i++)
                {
                    var position = ReadVector3(reader);
                    var normal = ReadVector3(reader); // ignored by rendering path
                    float u = reader.ReadSingle();
                    float v = reader.ReadSingle();
                    uint boneIndexByte = reader.ReadUInt32(); // Low byte: primary bone index
                    uint color = reader.ReadUInt32();

                    minU = Math.Min(minU, u);
                    maxU = Math.Max(maxU, u);
                    minV = Math.Min(minV, v);
                    maxV = Math.Max(maxV, v);

                    var vertex = new MeshVertex {
                        Position0 = position,
                        Position1 = position,
                        Position2 = position,
                        Position3 = position,
                        U = u,
                        V = v,
                        Color = color,
                        BoneIndex0 = boneIndexByte & 0xFF,
                        BoneIndex1 = (boneIndexByte >> 8) & 0xFF,
                        BoneWeight0 = 1.0f,
                        BoneWeight1 = 0.0f
                    };
                    mesh.Vertices.Add(vertex);
                }
            }
            else
            {
                LastError = $"Not enough data for vertices (need {vertexCount * vertexSizeCompact} or {vertexCount * vertexSizeWithUV}, have {remainingBytes})";
                return null;
            }
            
            if (mesh.Vertices.Count > 0)
            {
                LogFile.WriteVerbose($"[DirectC3] PHY '{mesh.Name}' UV range: U=[{minU:F3}, {maxU:F3}], V=[{minV:F3}, {maxV:F3}]");
            }
            
            // Read triangle indices
            if (reader.BaseStream.Position + 8 > chunkEnd)
                return mesh;
            
            // Both counts are read before either list, so the second list's data starts right
            // after the first list.
            int normalIndexCount = reader.ReadInt32();
            int alphaIndexCount = reader.ReadInt32();
            
            // Read normal indices
            if (normalIndexCount > 0)
            {
                // Counts are triangles of three ushort indices. Example: 50 triangles need 300
                // bytes; when they don't fit, the mesh returns with that list empty and no later
                // sections read.
                int totalIndices = normalIndexCount * 3;
                
                if (reader.BaseStream.Position + totalIndices * 2 > chunkEnd)
                {
                    return mesh;
                }
                
                for (int i = 0; i < totalIndices; i++)
                {
                    mesh.NormalIndices.Add(reader.ReadUInt16());
                }
            }
            
            // Read alpha indices
            if (alphaIndexCount > 0)
            {
                int totalIndices = alphaIndexCount * 3;
                
                if (reader.BaseStream.Position + totalIndices * 2 > chunkEnd)
                {
                    return mesh;
                }
                
                for (int i = 0; i < totalIndices; i++)
                {
                    mesh.AlphaIndices.Add(reader.ReadUInt16());
                }
            }
            
            // Optional effect section: name block and fixed header, atlas cell
            // count, then alpha, draw and cell tracks (16-byte records) and an
            // optional "STEP" record with the UV step.
            long effectSectionStart = reader.BaseStream.Position;
            // The section is parsed tentatively and the reader is rewound afterwards, so the
            // trailing name, box and matrix reads start at the same offset whatever happens here.
            try
            {
                int nameBlockLength = reader.ReadInt32();
                // Needs room for the name, the 88 skipped bytes and two count words (88 + 4 + 4 =
                // 96).
                if (nameBlockLength >= 0 && nameBlockLength < 256 && reader.BaseStream.Position + nameBlockLength + 96 <= chunkEnd)
                {
                    // The 88 bytes skipped after the name match the 24-byte box plus the 64-byte
                    // matrix that the trailing reader takes after the same name, so both views
                    // cover the same bytes.
                    reader.BaseStream.Position += nameBlockLength + 88; // name block + fixed header
                    int ncells = reader.ReadInt32();
                    // A cell count outside 1..16 leaves TexRow at 1.
                    if (ncells >= 1 && ncells <= 16) mesh.TexRow = ncells;
                    int alphaRecordCount = reader.ReadInt32();
                    if (alphaRecordCount >= 0 && alphaRecordCount < 4096 && reader.BaseStream.Position + alphaRecordCount * 16L <= chunkEnd)
                    {
                        int atLastFrame = -1;
                        bool validTrack = true;
                        int frame;
                        float rawAlpha;
                        for (int k = 0; k < alphaRecordCount; k++)
                        {
                            frame = reader.ReadInt32(); rawAlpha = reader.ReadSingle(); reader.ReadUInt32(); reader.ReadUInt32();
                            // Alpha records need non-decreasing frames and finite alpha within
                            // -0.01..2; one bad record empties the whole track. Alpha is clamped
                            // to 0..1 (1.5 becomes 1) and the visible flag is left false.
                            if (frame < atLastFrame || !float.IsFinite(rawAlpha) || rawAlpha < -0.01f || rawAlpha > 2f)
                            {
                                validTrack = false;
                                break;
                            }

                            atLastFrame = frame;
                            mesh.AlphaTrack.Add((frame, System.Math.Clamp(rawAlpha, 0f, 1f), false));
                        }
                        if (!validTrack) mesh.AlphaTrack.Clear();
                        // The draw and cell tracks are read only after a valid alpha track.
                        if (validTrack && reader.BaseStream.Position + 4 <= chunkEnd)
                        {
                            int drawRecordCount = reader.ReadInt32();
                            // Requires room for all draw records plus the cell count word that
                            // follows them.
                            if (drawRecordCount >= 0 && drawRecordCount < 4096 && reader.BaseStream.Position + drawRecordCount * 16L + 4 <= chunkEnd)
                            {
                                int lastFrame = -1;
                                bool validShow = true;
                                int showsAt;
                                uint showBits;
                                for (int k = 0; k < drawRecordCount; k++)
                                {
                                    showsAt = reader.ReadInt32(); reader.ReadSingle(); showBits = reader.ReadUInt32(); reader.ReadInt32();
                                    // Draw records need non-decreasing frames within 0..100000; a
                                    // nonzero low byte of the third word means visible, and a bad
                                    // record empties the track.
                                    if (showsAt < lastFrame || showsAt < 0 || showsAt > 100000)
                                    {
                                        validShow = false;
                                        break;
                                    }

                                    lastFrame = showsAt;
                                    mesh.DrawTrack.Add((showsAt, (showBits & 0xFF) != 0));
                                }
                                if (!validShow) mesh.DrawTrack.Clear();
                                // Cell-advance track [frame, cell].
                                int cellRecordCount = reader.ReadInt32();
                                if (cellRecordCount >= 0 && cellRecordCount < 4096 && reader.BaseStream.Position + cellRecordCount * 16L <= chunkEnd)
                                {
                                    int lastCellFrame = -1;
                                    bool validCell = true;
                                    int cellAt, cell;
                                    for (int k = 0; k < cellRecordCount; k++)
                                    {
                                        cellAt = reader.ReadInt32(); reader.ReadUInt32(); reader.ReadUInt32(); cell = reader.ReadInt32();
                                        // Cell records use the first and fourth words; frames must
                                        // not decrease and stay within 0..100000 and cells within
                                        // 0..4096, or the track is emptied.
                                        if (cellAt < lastCellFrame || cellAt < 0 || cellAt > 100000 || cell < 0 || cell > 4096)
                                        {
                                            validCell = false;
                                            break;
                                        }

                                        lastCellFrame = cellAt;
                                        mesh.CellTrack.Add((cellAt, cell));
                                    }
                                    if (!validCell) mesh.CellTrack.Clear();
                                    // Read only after a valid cell track and only when 12 bytes
                                    // remain: the tag word plus two floats.
                                    if (validCell && reader.BaseStream.Position + 12 <= chunkEnd &&
                                        reader.ReadUInt32() == 0x50455453) // "STEP"
                                    {
                                        float du = reader.ReadSingle(), dv = reader.ReadSingle();
                                        if (float.IsFinite(du) && float.IsFinite(dv) &&
                                            MathF.Abs(du) <= 16f && MathF.Abs(dv) <= 16f)
                                        {
                                            mesh.UvStepU = du;
                                            mesh.UvStepV = dv;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { mesh.AlphaTrack.Clear(); mesh.DrawTrack.Clear(); mesh.CellTrack.Clear(); mesh.UvStepU = mesh.UvStepV = 0; }
            // Rewinding makes the texture name below read the same length-prefixed string that
            // opened the effect section.
            reader.BaseStream.Position = effectSectionStart;
            // Trailing texture-name block ("<name>.TGA"): resource-relative
            // (store the bare name).
            if (reader.BaseStream.Position + 4 <= chunkEnd)
            {
                // A length outside 1..255 or past the chunk end leaves TextureName empty and skips
                // no bytes, so the box is then read right after the length.
                int trailingNameLength = reader.ReadInt32();
                if (trailingNameLength > 0 && trailingNameLength < 256 && reader.BaseStream.Position + trailingNameLength <= chunkEnd)
                {
                    mesh.TextureName = Encoding.ASCII.GetString(reader.ReadBytes(trailingNameLength)).TrimEnd('\0');
                }
            }

            // Optional fields: 24-byte bbox (two Vector3), then 64-byte init matrix.
            // The init matrix is optional — most PHY files end after bbox
            long remainingAfterBbox = chunkEnd - reader.BaseStream.Position;
            // Box and matrix are each read only when enough bytes remain; the matrix is stored
            // exactly as read, without the transposition test.
            bool hasBBox = remainingAfterBbox >= 24;
            if (hasBBox)
            {
                mesh.BBoxMin = ReadVector3(reader);
                mesh.BBoxMax = ReadVector3(reader);
            }
            
            long remainingAfterInitMatrix = chunkEnd - reader.BaseStream.Position;
            bool hasInitMatrix = remainingAfterInitMatrix >= 64;
            if (hasInitMatrix)
            {
                mesh.InitialMatrix = ReadMatrix4x4(reader);
            }
            
            long trailingBytes = chunkEnd - reader.BaseStream.Position;
            
            // Decompose feeds only the log lines below; its success flag is not checked.
            System.Numerics.Matrix4x4.Decompose(mesh.InitialMatrix, out Vector3 scale, out Quaternion rotation, out Vector3 translation);
            bool isIdentityScale = MathF.Abs(scale.X - 1.0f) < 0.001f && MathF.Abs(scale.Y - 1.0f) < 0.001f && MathF.Abs(scale.Z - 1.0f) < 0.001f;
            bool isIdentityTranslation = MathF.Abs(translation.X) < 0.001f && MathF.Abs(translation.Y) < 0.001f && MathF.Abs(translation.Z) < 0.001f;

            LogFile.WriteVerbose($"[DirectC3] PHY loaded: {mesh.Vertices.Count} verts, {mesh.NormalIndices.Count / 3} normal tris, {mesh.AlphaIndices.Count / 3} alpha tris");
            LogFile.WriteVerbose($"[DirectC3] PHY '{mesh.Name}' optional fields: HasBBox={hasBBox} (bytes={remainingAfterBbox}), HasInitMatrix={hasInitMatrix} (bytes={remainingAfterInitMatrix}), TrailingBytes={trailingBytes}");
            LogFile.WriteVerbose($"[DirectC3] PHY '{mesh.Name}' InitMatrix: Scale=({scale.X:F4},{scale.Y:F4},{scale.Z:F4}), Trans=({translation.X:F2},{translation.Y:F2},{translation.Z:F2}), IsIdentityScale={isIdentityScale}, IsIdentityTrans={isIdentityTranslation}");
            // Up to 64 leftover bytes are logged as hex, floats and ints; nothing from them is
            // stored in the mesh.
            if (trailingBytes > 0 && trailingBytes <= 64)
            {
                byte[] trailingData = reader.ReadBytes((int)trailingBytes);
                string hex = BitConverter.ToString(trailingData).Replace("-", " ");
                LogFile.WriteVerbose($"[DirectC3] PHY '{mesh.Name}' TrailingBytes HEX: {hex}");
                
                if (trailingBytes >= 4)
                {
                    long floatCount = trailingBytes / 4;
                    var floatValues = new System.Text.StringBuilder();
                    for (int i = 0; i < floatCount; i++)
                    {
                        float f = BitConverter.ToSingle(trailingData, i * 4);
                        floatValues.Append($"{f:F4}");
                        if (i < floatCount - 1) floatValues.Append(", ");
                    }
                    LogFile.WriteVerbose($"[DirectC3] PHY '{mesh.Name}' TrailingBytes as {floatCount} floats: [{floatValues}]");
                }
                
                if (trailingBytes >= 4)
                {
                    long intCount = trailingBytes / 4;
                    var intValues = new System.Text.StringBuilder();
                    for (int i = 0; i < intCount; i++)
                    {
                        int val = BitConverter.ToInt32(trailingData, i * 4);
                        intValues.Append($"{val} (0x{val:X8})");
                        if (i < intCount - 1) intValues.Append(", ");
                    }
                    LogFile.WriteVerbose($"[DirectC3] PHY '{mesh.Name}' TrailingBytes as {intCount} ints: [{intValues}]");
                }
            }

            return mesh;
        }
        /// <summary>
        /// Extended MOT section parser - reads bone base matrices and parent indices.
        /// Called when "MOT" chunk is found after a PHY chunk.
        /// </summary>
        private void ParseMOT(BinaryReader reader, uint chunkSize, LoadedMesh targetMesh)
        {
            // Reads a 16-byte header (bone count, a word, a 4-byte tag, another word), clears the
            // mesh's bone lists, then reads 64-byte bone records until the count or the chunk runs
            // out. A body too short for the header returns before clearing, leaving earlier bone
            // data in place; a non-positive count leaves the lists empty.
            long chunkEnd = reader.BaseStream.Position + chunkSize;
            
            if (reader.BaseStream.Position + 4 > chunkEnd)
            {
                return;
            }
            
            int boneCount = reader.ReadInt32();
            
            if (reader.BaseStream.Position + 4 > chunkEnd)
            {
                return;
            }
            
            int unknownInt1 = reader.ReadInt32();
            
            // Read keyType as 4 bytes
            string keyType4 = "";
            if (reader.BaseStream.Position + 4 <= chunkEnd)
            {
                byte[] keyTypeBytes = reader.ReadBytes(4);
                keyType4 = Encoding.ASCII.GetString(keyTypeBytes).TrimEnd('\0');
            }
            
            if (reader.BaseStream.Position + 4 > chunkEnd)
            {
                return;
            }
            
            int unknownInt2 = reader.ReadInt32();
            
            LogFile.WriteVerbose($"[DirectC3] MOT section: {boneCount} bones, keyType={keyType4}, unknown1={unknownInt1}, unknown2={unknownInt2}");
            
            // Clear any existing bone data
            targetMesh.BoneBaseMatrices.Clear();
            targetMesh.BonePositions.Clear();
            targetMesh.BoneParentIndices.Clear();
            
            for (int i = 0; i < boneCount; i++)
            {
                // 12 floats base matrix + 3 floats position + parent index = 64 bytes
                if (reader.BaseStream.Position + 64 > chunkEnd)
                {
                    LogFile.WriteVerbose($"[DirectC3] MOT: Ran out of data at bone {i}/{boneCount}");
                    break;
                }

                float m11 = reader.ReadSingle(), m12 = reader.ReadSingle(), m13 = reader.ReadSingle(), m14 = reader.ReadSingle();
                float m21 = reader.ReadSingle(), m22 = reader.ReadSingle(), m23 = reader.ReadSingle(), m24 = reader.ReadSingle();
                float m31 = reader.ReadSingle(), m32 = reader.ReadSingle(), m33 = reader.ReadSingle(), m34 = reader.ReadSingle();

                // The 12 stored floats fill rows 1 to 3 and row 4 is fixed to (0, 0, 0, 1), so
                // these base matrices carry no row-4 translation; the bone's position is stored
                // separately below.
                Matrix4x4 baseMatrix = new Matrix4x4(
                    m11, m12, m13, m14,
                    m21, m22, m23, m24,
                    m31, m32, m33, m34,
                    0f,   0f,   0f,   1.0f
                );
                targetMesh.BoneBaseMatrices.Add(baseMatrix);
                
                // Read 3 floats for absolute position
                float posX = reader.ReadSingle();
                float posY = reader.ReadSingle();
                float posZ = reader.ReadSingle();
                Vector3 absPosition = new Vector3(posX, posY, posZ);
                targetMesh.BonePositions.Add(absPosition);
                
                // Read 1 int for parent index
                int parentIndex = reader.ReadInt32();
                targetMesh.BoneParentIndices.Add(parentIndex);
                
                if (i < 3)
                {
                    LogFile.WriteVerbose($"[DirectC3] MOT bone[{i}]: pos=({posX:F2},{posY:F2},{posZ:F2}), parent={parentIndex}");
                }
            }
            
            LogFile.WriteVerbose($"[DirectC3] MOT: Loaded {targetMesh.BoneBaseMatrices.Count} bone base matrices, {targetMesh.BoneParentIndices.Count} parent indices");
        }
        
        /// <summary>
        /// Three floats in x, y, z order.
        /// </summary>
        private Vector3 ReadVector3(BinaryReader reader)
        {
            float x = reader.ReadSingle();
            float y = reader.ReadSingle();
            float z = reader.ReadSingle();
            return new Vector3(x, y, z);
        }
        
        /// <summary>
        /// Sixteen floats fill M11 through M44 in stored order, with no layout test.
        /// </summary>
        private Matrix4x4 ReadMatrix4x4(BinaryReader reader)
        {
            float m11 = reader.ReadSingle(), m12 = reader.ReadSingle(), m13 = reader.ReadSingle(), m14 = reader.ReadSingle();
            float m21 = reader.ReadSingle(), m22 = reader.ReadSingle(), m23 = reader.ReadSingle(), m24 = reader.ReadSingle();
            float m31 = reader.ReadSingle(), m32 = reader.ReadSingle(), m33 = reader.ReadSingle(), m34 = reader.ReadSingle();
            float m41 = reader.ReadSingle(), m42 = reader.ReadSingle(), m43 = reader.ReadSingle(), m44 = reader.ReadSingle();

            return new Matrix4x4(
                m11, m12, m13, m14,
                m21, m22, m23, m24,
                m31, m32, m33, m34,
                m41, m42, m43, m44
            );
        }

        // PTC3: category string, mesh string, grid u32 (cells/side), two flag
        // bytes, 12 parameter words, maxP u32, frameCount u32, then per frame
        // [n u32][n×ushort id][n×pos][n×atlas progress][n×size][16-float emitter].
        private static LoadedParticleSystem TryParsePTC3(BinaryReader reader, long start, long end)
        {
            // Skips a length-prefixed string; fails when fewer than 4 bytes remain or the length
            // is negative or runs past the end.
            bool SkipString()
            {
                if (end - reader.BaseStream.Position < 4) return false;
                int len = reader.ReadInt32();
                if (len < 0 || len > end - reader.BaseStream.Position) return false;
                reader.BaseStream.Position += len;
                return true;
            }

            // Strict reader: any out-of-range count, duplicate particle id, non-finite value,
            // negative size, or a body that does not end exactly at end rejects the whole chunk
            // with null. Only end-of-stream and IO exceptions are caught here; others reach the
            // caller.
            try
            {
                reader.BaseStream.Position = start;
                // After both strings, 62 bytes must remain: grid word, two flag bytes, twelve
                // parameter words and the two counts.
                if (!SkipString() || !SkipString() || end - reader.BaseStream.Position < 4 + 2 + 12 * 4 + 8)
                    return null;

                int grid = reader.ReadInt32();
                byte flag28 = reader.ReadByte();
                byte flag2C = reader.ReadByte();
                uint[] fields = new uint[12];
                for (int i = 0; i < fields.Length; i++)
                    fields[i] = reader.ReadUInt32();
                int maxP = reader.ReadInt32(), frames = reader.ReadInt32();
                // Unlike the PTCL reader, a grid outside 1..16 rejects the chunk; the frames × 4
                // check ensures the body can hold at least one count word per frame.
                if (grid < 1 || grid > 16 || maxP < 0 || maxP > 65536 || frames <= 0 || frames > 4096 ||
                    frames * 4L > end - reader.BaseStream.Position)
                    return null;

                var system = new LoadedParticleSystem
                {
                    GridN = grid,
                    ParticleCount = maxP,
                    FrameCount = frames,
                    Ptc3 = new Ptc3Parameters { Flag28 = flag28, Flag2C = flag2C, Fields30To5C = fields }
                };
                int first = -1, last = -1;
                for (int f = 0; f < frames; f++)
                {
                    if (end - reader.BaseStream.Position < 4) return null;
                    int n = reader.ReadInt32();
                    // Each particle takes 22 bytes (2 id, 12 position, 4 progress, 4 size), plus
                    // 64 for the emitter. Example: n = 8 needs 240 bytes left. Here n may not
                    // exceed maxP, unlike the PTCL reader.
                    if (n < 0 || n > maxP ||
                        (n > 0 && n * 22L + 64L > end - reader.BaseStream.Position))
                        return null;

                    var frame = new ParticleFrame();
                    if (n > 0)
                    {
                        if (first < 0) first = f;
                        last = f;
                        // Ids must be unique within a frame; a repeated id rejects the chunk.
                        var ids = new HashSet<ushort>();
                        for (int i = 0; i < n; i++)
                        {
                            ushort id = reader.ReadUInt16();
                            if (!ids.Add(id)) return null;
                            frame.ParticleIds.Add(id);
                        }
                        for (int i = 0; i < n; i++)
                        {
                            var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                            if (!float.IsFinite(position.X) || !float.IsFinite(position.Y) || !float.IsFinite(position.Z))
                                return null;
                            frame.Positions.Add(position);
                        }
                        for (int i = 0; i < n; i++)
                        {
                            float progress = reader.ReadSingle();
                            if (!float.IsFinite(progress)) return null;
                            frame.AtlasProgress.Add(progress);
                        }
                        for (int i = 0; i < n; i++)
                        {
                            float size = reader.ReadSingle();
                            if (!float.IsFinite(size) || size < 0f) return null;
                            frame.Sizes.Add(size);
                        }
                        float[] matrixValues = new float[16];
                        for (int i = 0; i < matrixValues.Length; i++)
                        {
                            matrixValues[i] = reader.ReadSingle();
                            if (!float.IsFinite(matrixValues[i])) return null;
                        }
                        frame.Emitter = new Matrix4x4(
                            matrixValues[0], matrixValues[1], matrixValues[2], matrixValues[3],
                            matrixValues[4], matrixValues[5], matrixValues[6], matrixValues[7],
                            matrixValues[8], matrixValues[9], matrixValues[10], matrixValues[11],
                            matrixValues[12], matrixValues[13], matrixValues[14], matrixValues[15]);
                    }
                    system.Frames.Add(frame);
                }
                // The last frame must end exactly at the chunk end, so leftover bytes reject the
                // chunk as well.
                if (reader.BaseStream.Position != end) return null;
                system.FirstLiveFrame = first < 0 ? 0 : first;
                // With no live frame the range covers all frames.
                system.LastLiveFrame = last < 0 ? frames - 1 : last;
                return system;
            }
            catch (EndOfStreamException) { return null; }
            catch (IOException) { return null; }
        }
    }
}

/*
 * Turns parsed C3 mesh and animation data from DirectC3Loader into renderable models. A model
 * holds skinned vertices, one 16-bit index buffer, 30 fps keyframe animations and a flat skeleton
 * whose bind pose is the first keyframe. Files are looked up first through GameContentManager
 * under several Models/ path spellings, then read directly through ContentFile. Load,
 * LoadAllEffectParts and LoadCombined create GPU buffers at once on the shared GraphicsDevice. The
 * Prepare methods do only CPU work, so FinalizePreparedModel or UploadPreparedEffectMesh must
 * create the buffers later. LastError and a read-failure counter are the state these methods share
 * with callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RenraDex.Core;
using RenraDex.Core.Content;
using RenraDex.Core.Models.C3;
using RenraDex.Game.Content;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace RenraDex.Game.Rendering
{
    /// <summary>
    /// Loads C3 models and converts them to MonoGame 3D format with animations.
    /// </summary>
    public class C3ModelLoader
    {
        /// <summary>
        /// Device for every VertexBuffer and IndexBuffer this class creates. Only CreateMesh,
        /// FinalizePreparedModel and UploadPreparedEffectMesh use it; the Prepare methods never
        /// touch it.
        /// </summary>
        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// Shared parser for Load, LoadAllEffectParts and LoadCombined; LoadCore reads its
        /// LastError when nothing usable was parsed. The Prepare methods construct their own
        /// DirectC3Loader instead of using this one.
        /// </summary>
        private readonly DirectC3Loader _loader;
        /// <summary>
        /// Count of IOException failures caught by Load. It is only changed through Interlocked, so
        /// it can be read from another thread via ReadFailureVersion.
        /// </summary>
        private long _readFailureVersion;

        /// <summary>
        /// Parses bytes that were already read, using a fresh DirectC3Loader, and converts them
        /// without touching the GPU; the result is meant for FinalizePreparedModel. Returns null
        /// only when the parser produced neither a mesh nor an animation. A mesh with no vertices
        /// or indices is simply left out of Meshes.
        /// </summary>
        internal PreparedModelData PrepareCharacterBytes(byte[] bytes, string path)
        {
            var loader = new DirectC3Loader();
            var (mesh, anim) = loader.LoadFromBytes(bytes, Path.GetFileNameWithoutExtension(path));
            if (mesh == null && anim == null) return null;
            var prepared = new PreparedModelData
            {
                Name = Path.GetFileNameWithoutExtension(path),
                SourcePath = path,
            };
            if (mesh != null)
            {
                var mdata = PrepareMeshCpuOnly(mesh);
                if (mdata != null)
                    prepared.Meshes.Add(mdata);
            }
            if (anim != null)
            {
                var a = CreateAnimation(anim);
                if (a != null)
                {
                    prepared.Animations.Add(a);
                    // The skeleton is built only when CreateAnimation succeeded, meaning the
                    // animation had at least one keyframe.
                    prepared.Skeleton = CreateSkeletonFromAnimation(anim);
                }
            }
            return prepared;
        }

        /// <summary>
        /// A caller can keep an earlier value and compare: a larger number means Load hit at least
        /// one more read error since then.
        /// </summary>
        internal long ReadFailureVersion => Interlocked.Read(ref _readFailureVersion);

        /// <summary>
        /// Message for the most recent failure. Load clears it first, but the other methods only
        /// set it on failure, so after them it may still hold an older message.
        /// </summary>
        public string LastError { get; private set; }

        public C3ModelLoader(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
            _loader = new DirectC3Loader();
        }

        /// <summary>
        /// Load a C3 model file and convert to LoadedModel.
        /// </summary>
        public LoadedModel Load(string filePath)
        {
            // Cleared up front so that afterwards LastError describes only this call.
            LastError = null;
            // Only IOException is caught; parse or GPU exceptions from LoadCore reach the caller.
            try
            {
                return LoadCore(filePath);
            }
            catch (IOException ex)
            {
                // Incremented only for read errors. A file that is simply not found makes LoadCore
                // return null without changing the counter.
                Interlocked.Increment(ref _readFailureVersion);
                LastError = $"Unable to read '{filePath}': {ex.Message}";
                // HResult is printed as eight hex digits next to the message.
                LogFile.Write($"[C3ModelLoader] {LastError} (IO 0x{ex.HResult:X8})");
                return null;
            }
        }

        /// <summary>
        /// Resolves filePath through the content pipeline, then the file system, and converts
        /// whatever mesh and animation were parsed. A source counts as usable if it has a mesh with
        /// vertices or an animation with keyframes. Otherwise null is returned with the parser's
        /// error or a not-found message in LastError.
        /// </summary>
        private LoadedModel LoadCore(string filePath)
        {
            DirectC3Loader.LoadedMesh c3Mesh = null;
            DirectC3Loader.LoadedAnimation c3Anim = null;

            // First try the chunked content pipeline.
            if (GameContentManager.IsInitialized)
            {
                var pathsToTry = new List<string>();
                // Backslashes become slashes so the searches below and the content-manager keys
                // use one separator.
                var normalizedPath = filePath.Replace('\\', '/');
                if (Path.IsPathRooted(normalizedPath))
                {
                    // A rooted path is cut to the part after 'Content/' (8 characters), e.g.
                    // 'C:/Game/Content/Models/a.c3' becomes 'Models/a.c3'. Without that folder,
                    // the part after a 'models/' folder (7 characters) is kept and prefixed, e.g.
                    // '/data/models/x.c3' becomes 'Models/x.c3'.
                    var contentIdx = normalizedPath.IndexOf("Content/", StringComparison.OrdinalIgnoreCase);
                    if (contentIdx >= 0)
                        normalizedPath = normalizedPath.Substring(contentIdx + 8);
                    else
                    {
                        var modelsIdx = normalizedPath.IndexOf("models/", StringComparison.OrdinalIgnoreCase);
                        if (modelsIdx >= 0)
                            normalizedPath = "Models/" + normalizedPath.Substring(modelsIdx + 7);
                    }
                }
                // Both prefix checks ignore case, so they always agree. A path already starting
                // with Models/ in any casing is tried once as it is. Any other path p is tried as
                // 'Models/p', 'p', then 'models/p', e.g. 'foo/a.c3' gives three candidates.
                if (!normalizedPath.StartsWith("Models/", StringComparison.OrdinalIgnoreCase))
                    pathsToTry.Add("Models/" + normalizedPath);
                pathsToTry.Add(normalizedPath);
                if (!normalizedPath.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
                    pathsToTry.Add("models/" + normalizedPath);

                // The first candidate that returns bytes ends the search, even if parsing those
                // bytes yields nothing; later candidates are not tried.
                foreach (var pathToTry in pathsToTry)
                {
                    var bytes = GameContentManager.ReadFile(pathToTry);
                    if (bytes != null)
                    {
                        LogFile.WriteVerbose($"[C3ModelLoader] Loading from chunks: {pathToTry}");
                        (c3Mesh, c3Anim) = _loader.LoadFromBytes(bytes, Path.GetFileNameWithoutExtension(filePath));
                        break;
                    }
                }
            }

            // Fallback to direct file
            if ((c3Mesh == null || c3Mesh.Vertices.Count == 0) && (c3Anim == null || c3Anim.Keyframes.Count == 0))
            {
                // Reached when the content pipeline is off, had none of the candidates, or parsed
                // to empty data. ContentFile is then given the original, un-normalized path.
                if (ContentFile.Exists(filePath))
                {
                    LogFile.WriteVerbose($"[C3ModelLoader] Loading from file: {filePath}");
                    (c3Mesh, c3Anim) = _loader.LoadFromFile(filePath);
                }
            }

            // Same emptiness test as above, now deciding failure. The parser's own message is
            // preferred; the not-found text is used only when the parser reported none.
            if ((c3Mesh == null || c3Mesh.Vertices.Count == 0) && (c3Anim == null || c3Anim.Keyframes.Count == 0))
            {
                LastError = _loader.LastError ?? $"File not found: {filePath}";
                return null;
            }

            var model = new LoadedModel
            {
                Name = Path.GetFileNameWithoutExtension(filePath),
                SourcePath = filePath
            };

            // Convert mesh
            if (c3Mesh != null)
            {
                // CreateMesh returns null for meshes without vertices or indices; the model then
                // carries only animation data.
                var mesh = CreateMesh(c3Mesh);
                if (mesh != null)
                    model.Meshes.Add(mesh);
            }

            // Convert animation
            if (c3Anim != null)
            {
                var anim = CreateAnimation(c3Anim);
                if (anim != null)
                {
                    model.Animations.Add(anim);
                    // The skeleton comes from the animation's first keyframe, so a mesh-only model
                    // has no skeleton.
                    model.Skeleton = CreateSkeletonFromAnimation(c3Anim);
                }
            }

            return model;
        }

        /// <summary>
        /// Load all mesh/animation effect parts from a combined effect file.
        /// Some cast effects are stored as multiple C3-like fragments; each mesh with
        /// an associated animation forms a separate renderable effect part.
        /// </summary>
        public List<LoadedModel> LoadAllEffectParts(string filePath)
        {
            var results = new List<LoadedModel>();

            List<DirectC3Loader.EffectPart> parts;
            // Unlike LoadCore, only the 'Content/' prefix is stripped, and at most two candidates
            // are tried ('Models/p' and 'p'). If no candidate has bytes, the parts list stays
            // empty.
            if (GameContentManager.IsInitialized)
            {
                var normalizedPath = filePath.Replace('\\', '/');
                if (Path.IsPathRooted(normalizedPath))
                {
                    var contentIdx = normalizedPath.IndexOf("Content/", StringComparison.OrdinalIgnoreCase);
                    if (contentIdx >= 0)
                        normalizedPath = normalizedPath.Substring(contentIdx + 8);
                }
                var pathsToTry = new List<string>();
                if (!normalizedPath.StartsWith("Models/", StringComparison.OrdinalIgnoreCase))
                    pathsToTry.Add("Models/" + normalizedPath);
                pathsToTry.Add(normalizedPath);

                parts = new List<DirectC3Loader.EffectPart>();
                foreach (var pathToTry in pathsToTry)
                {
                    var bytes = GameContentManager.ReadFile(pathToTry);
                    if (bytes != null)
                    {
                        // The first bytes found end the search even if they parse to zero parts;
                        // the file check below then still gets its turn.
                        parts = _loader.LoadAllPartsFromBytes(bytes, Path.GetFileNameWithoutExtension(filePath));
                        break;
                    }
                }
            }
            else
            {
                // Without the content pipeline the list starts empty, so the file read below runs.
                parts = new List<DirectC3Loader.EffectPart>();
            }

            // Reading the file directly also happens when the pipeline's bytes parsed to zero
            // parts.
            if (parts.Count == 0 && ContentFile.Exists(filePath))
            {
                parts = _loader.LoadAllPartsFromFile(filePath);
            }

            // Each part becomes its own LoadedModel with the same name and path. A mesh takes
            // priority over particles, which take priority over a shape; a part with none of the
            // three is dropped.
            foreach (var part in parts)
            {
                var model = new LoadedModel
                {
                    Name = Path.GetFileNameWithoutExtension(filePath),
                    SourcePath = filePath
                };

                if (part.Mesh != null)
                {
                    var mesh = CreateMesh(part.Mesh);
                    if (mesh != null)
                    {
                        // Sheet is null unless TexRow is at least 2. That result gates CellTrack
                        // below, since cell indices need a grid to refer to.
                        mesh.Sheet = DetectSheet(part.Mesh);
                        if (part.Mesh.AlphaTrack.Count > 0)
                            mesh.AlphaTrack = new List<(int,float,bool)>(part.Mesh.AlphaTrack);
                        if (mesh.Sheet != null && part.Mesh.CellTrack.Count > 0)
                            mesh.CellTrack = new List<(int,int)>(part.Mesh.CellTrack);
                        if (part.Mesh.DrawTrack.Count > 0)
                            mesh.DrawTrack = new List<(int,bool)>(part.Mesh.DrawTrack);
                        // The UV step is copied whatever its value, including zero.
                        mesh.UvStep = new Vector2(part.Mesh.UvStepU, part.Mesh.UvStepV);
                        model.Meshes.Add(mesh);
                    }

                    if (part.Animation != null)
                    {
                        var anim = CreateAnimation(part.Animation);
                        if (anim != null)
                        {
                            model.Animations.Add(anim);
                            model.Skeleton = CreateSkeletonFromAnimation(part.Animation);
                        }
                    }

                    // A mesh part whose mesh conversion failed is dropped even if its animation
                    // converted.
                    if (model.Meshes.Count > 0)
                        results.Add(model);
                }
                else if (part.Particles != null)
                {
                    // Particle and shape parts carry no geometry here; they are passed through
                    // unchanged in LegacyParticles and LegacyShape.
                    model.LegacyParticles = part.Particles;
                    results.Add(model);
                }
                else if (part.Shape != null)
                {
                    model.LegacyShape = part.Shape;
                    results.Add(model);
                }
            }

            LogFile.WriteVerbose($"[C3ModelLoader] LoadAllEffectParts '{filePath}': {results.Count} models");
            return results;
        }

        /// <summary>
        /// Load a model by combining mesh from one file and animation from another.
        /// Some C3 packs have mesh-only .msh files and animation-only .ban files.
        /// </summary>
        public LoadedModel LoadCombined(string meshPath, string animationPath)
        {
            // Name and SourcePath come from the mesh path even when only the animation loads.
            var combinedModel = new LoadedModel
            {
                Name = Path.GetFileNameWithoutExtension(meshPath),
                SourcePath = meshPath
            };

            // Load mesh from mesh file
            if (!string.IsNullOrEmpty(meshPath))
            {
                DirectC3Loader.LoadedMesh c3Mesh = null;
                if (GameContentManager.IsInitialized)
                {
                    // Only one content key is tried, the GetRelativeModelPath form. The file
                    // system is used next when that yields no mesh.
                    var bytes = GameContentManager.ReadFile(GetRelativeModelPath(meshPath));
                    if (bytes != null)
                        (c3Mesh, _) = _loader.LoadFromBytes(bytes, Path.GetFileNameWithoutExtension(meshPath));
                }
                // From each file only the half matching its role is kept: the mesh here, the
                // animation below; the other half of the tuple is discarded.
                if (c3Mesh == null && ContentFile.Exists(meshPath))
                    (c3Mesh, _) = _loader.LoadFromFile(meshPath);

                if (c3Mesh != null)
                {
                    var mesh = CreateMesh(c3Mesh);
                    if (mesh != null)
                        combinedModel.Meshes.Add(mesh);
                }
            }

            // Load animation from animation file
            if (!string.IsNullOrEmpty(animationPath))
            {
                DirectC3Loader.LoadedAnimation c3Anim = null;
                if (GameContentManager.IsInitialized)
                {
                    var bytes = GameContentManager.ReadFile(GetRelativeModelPath(animationPath));
                    if (bytes != null)
                        (_, c3Anim) = _loader.LoadFromBytes(bytes, Path.GetFileNameWithoutExtension(animationPath));
                }
                if (c3Anim == null && ContentFile.Exists(animationPath))
                    (_, c3Anim) = _loader.LoadFromFile(animationPath);

                if (c3Anim != null)
                {
                    var anim = CreateAnimation(c3Anim);
                    if (anim != null)
                        combinedModel.Animations.Add(anim);
                    // Unlike the other load paths, the skeleton is built whenever animation data
                    // was read, even if CreateAnimation returned null for lack of keyframes; its
                    // bones then keep identity poses.
                    combinedModel.Skeleton = CreateSkeletonFromAnimation(c3Anim);
                }
            }

            // Null only when both halves failed. Otherwise a missing or failed half just leaves
            // its list empty.
            if (combinedModel.Meshes.Count == 0 && combinedModel.Animations.Count == 0)
            {
                LastError = $"No mesh or animation data loaded";
                return null;
            }

            return combinedModel;
        }

        /// <summary>
        /// Same normalization as LoadCore, but it yields a single key that always starts with
        /// Models/ or models/, e.g. 'npc/b.ban' becomes 'Models/npc/b.ban'.
        /// </summary>
        private string GetRelativeModelPath(string path)
        {
            var normalized = path.Replace('\\', '/');
            if (Path.IsPathRooted(normalized))
            {
                var contentIdx = normalized.IndexOf("Content/", StringComparison.OrdinalIgnoreCase);
                if (contentIdx >= 0)
                    normalized = normalized.Substring(contentIdx + 8);
                else
                {
                    var modelsIdx = normalized.IndexOf("models/", StringComparison.OrdinalIgnoreCase);
                    if (modelsIdx >= 0)
                        normalized = "Models/" + normalized.Substring(modelsIdx + 7);
                }
            }
            if (!normalized.StartsWith("Models/", StringComparison.OrdinalIgnoreCase) &&
                !normalized.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
                normalized = "Models/" + normalized;
            return normalized;
        }

        /// <summary>
        /// Converts a parsed mesh into skinned vertices, one combined index buffer and converted
        /// matrices, and uploads both buffers to the GPU immediately. Returns null and sets
        /// LastError when there are no vertices or, after combining, no indices. PrepareMeshCpuOnly
        /// repeats the same conversion without the upload.
        /// </summary>
        private LoadedMesh CreateMesh(DirectC3Loader.LoadedMesh c3Mesh)
        {
            if (c3Mesh.Vertices.Count == 0)
            {
                LastError = "Mesh has no vertices";
                return null;
            }

            // Convert vertices
            var vertices = new VertexPositionNormalTextureSkinned[c3Mesh.Vertices.Count];
            // Bounds start inverted so the first vertex sets both. Because at least one vertex
            // exists here, they always end as real values.
            var boundsMin = new Vector3(float.MaxValue);
            var boundsMax = new Vector3(float.MinValue);

            for (int i = 0; i < c3Mesh.Vertices.Count; i++)
            {
                var v = c3Mesh.Vertices[i];

                var position = new Vector3(v.Position0.X, v.Position0.Y, v.Position0.Z);
                // Every vertex gets the same up-facing normal; no normals are read or computed.
                var normal = Vector3.Up; // Default normal

                // Only the low 8 bits of each bone index are kept, giving 0 to 255.
                var idx0 = (int)(v.BoneIndex0 & 0xFF);
                var idx1 = (int)(v.BoneIndex1 & 0xFF);
                var w0 = v.BoneWeight0;
                var w1 = v.BoneWeight1;
                // Weights are rescaled to sum to 1, e.g. 3 and 1 become 0.75 and 0.25. A sum of
                // zero or less binds the vertex fully to its first bone.
                var sum = w0 + w1;
                if (sum > 0)
                {
                    w0 /= sum;
                    w1 /= sum;
                }
                else
                {
                    w0 = 1.0f;
                    w1 = 0.0f;
                }

                vertices[i] = new VertexPositionNormalTextureSkinned(
                    position, normal, new Vector2(v.U, v.V), idx0, idx1, w0, w1);

                // Calculate bounds
                boundsMin = Vector3.Min(boundsMin, position);
                boundsMax = Vector3.Max(boundsMax, position);
            }

            // Combine normal and alpha indices for the mesh
            // The VB contains: normal mesh + alpha mesh
            // We combine both index arrays properly
            var indices = new List<ushort>();
            // Triangles from NormalIndices come before those from AlphaIndices in the buffer. No
            // offset is added, so alpha indices must already address the one shared vertex array.
            indices.AddRange(c3Mesh.NormalIndices);
            indices.AddRange(c3Mesh.AlphaIndices);

            // A mesh with vertices but no indices is rejected here, after its vertices were
            // already converted.
            if (indices.Count == 0)
            {
                LastError = "Mesh has no indices";
                return null;
            }

            // Create GPU resources
            var vb = new VertexBuffer(_graphicsDevice, VertexPositionNormalTextureSkinned.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
            vb.SetData(vertices);

            // Sixteen-bit indices match the ushort source, so a mesh can address at most 65536
            // vertices.
            var ib = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, indices.Count, BufferUsage.WriteOnly);
            ib.SetData(indices.ToArray());

            var initialMatrix = ConvertMatrix(c3Mesh.InitialMatrix);

            // Convert bone base matrices from MOT section
            var boneBaseMatrices = new List<Microsoft.Xna.Framework.Matrix>();
            foreach (var m in c3Mesh.BoneBaseMatrices)
            {
                boneBaseMatrices.Add(ConvertMatrix(m));
            }

            LogFile.WriteVerbose($"[C3ModelLoader] Created mesh: {vertices.Length} verts, {indices.Count / 3} tris, bounds=({boundsMin.X:F1},{boundsMin.Y:F1},{boundsMin.Z:F1}) to ({boundsMax.X:F1},{boundsMax.Y:F1},{boundsMax.Z:F1})");
            LogFile.WriteVerbose($"[C3ModelLoader] InitialMatrix: [{initialMatrix.M11:F3},{initialMatrix.M12:F3},{initialMatrix.M13:F3}] [{initialMatrix.M21:F3},{initialMatrix.M22:F3},{initialMatrix.M23:F3}] [{initialMatrix.M31:F3},{initialMatrix.M32:F3},{initialMatrix.M33:F3}] T=({initialMatrix.M41:F1},{initialMatrix.M42:F1},{initialMatrix.M43:F1})");
            if (boneBaseMatrices.Count > 0)
                LogFile.WriteVerbose($"[C3ModelLoader] Loaded {boneBaseMatrices.Count} bone base matrices from MOT section");

            // PrimitiveCount is the index count divided by 3 with integer division, e.g. 10
            // indices give 3 triangles and the last index goes unused. BoneParentIndices is copied
            // into a new list.
            return new LoadedMesh
            {
                Name = c3Mesh.Name,
                VertexBuffer = vb,
                IndexBuffer = ib,
                PrimitiveCount = indices.Count / 3,
                BoundsMin = boundsMin,
                BoundsMax = boundsMax,
                SourceVertices = vertices,
                SourceIndices = Array.ConvertAll(indices.ToArray(), i => (int)i),
                InitialMatrix = initialMatrix,
                BoneBaseMatrices = boneBaseMatrices,
                BoneParentIndices = new List<int>(c3Mesh.BoneParentIndices)
            };
        }

        /// <summary>
        /// Describes a texture-atlas animation for meshes whose TexRow is 2 or more, treating the
        /// texture as a TexRow-by-TexRow grid. The cell size is the mesh's UV extent, and the base
        /// cell is the grid cell holding the smallest U and V. Example: TexRow 4 gives a tile of
        /// 0.25; U spanning 0.5 to 0.75 gives CellW 0.25 and BaseCol floor(2.0 + 0.001) = 2.
        /// </summary>
        private static LoadedMesh.SheetAnim DetectSheet(DirectC3Loader.LoadedMesh mesh)
        {
            if (mesh.TexRow < 2 || mesh.Vertices.Count == 0) return null;
            float minU = float.MaxValue, maxU = float.MinValue, minV = float.MaxValue, maxV = float.MinValue;
            foreach (var v in mesh.Vertices)
            {
                if (v.U < minU) minU = v.U; if (v.U > maxU) maxU = v.U;
                if (v.V < minV) minV = v.V; if (v.V > maxV) maxV = v.V;
            }
            int n = mesh.TexRow;
            // The 0.001 bias keeps a coordinate such as 0.4999999 from flooring into the previous
            // cell, and the clamp keeps the cell inside 0 to TexRow − 1.
            float tile = 1f / n;
            return new LoadedMesh.SheetAnim
            {
                Cols = n, Rows = n,
                CellW = MathF.Max(0f, maxU - minU),
                CellH = MathF.Max(0f, maxV - minV),
                BaseCol = Math.Clamp((int)MathF.Floor(minU / tile + 0.001f), 0, n - 1),
                BaseRow = Math.Clamp((int)MathF.Floor(minV / tile + 0.001f), 0, n - 1),
            };
        }

        private static bool IsGeometricallyStatic(DirectC3Loader.LoadedAnimation anim)
        {
            if (anim == null || anim.FrameCount < 2) return false;
            if (anim.Keyframes.Count < 2) return true;
            var first = anim.Keyframes[0].BoneMatrices;
            var last = anim.Keyframes[anim.Keyframes.Count - 1].BoneMatrices;
            if (first.Count == 0 || last.Count == 0) return true;
            var a = first[0];
            var b = last[0];
            float dt = MathF.Abs(a.M41 - b.M41) + MathF.Abs(a.M42 - b.M42) + MathF.Abs(a.M43 - b.M43);
            float dr = MathF.Abs(a.M11 - b.M11) + MathF.Abs(a.M12 - b.M12) + MathF.Abs(a.M13 - b.M13)
                + MathF.Abs(a.M21 - b.M21) + MathF.Abs(a.M22 - b.M22) + MathF.Abs(a.M23 - b.M23)
                + MathF.Abs(a.M31 - b.M31) + MathF.Abs(a.M32 - b.M32) + MathF.Abs(a.M33 - b.M33);
            return dt < 1f && dr < 0.05f;
        }

        /// <summary>
        /// Builds one track per bone from the parsed keyframes at a fixed 30 frames per second,
        /// marked as looping. Duration is (FrameCount − 1) / 30 with at least one frame, e.g. 31
        /// frames give 1.0 s, while 0 or 1 frames give 1/30 s. A bone missing from a keyframe just
        /// lacks that key. A bone with no keys at all gets no track, so BoneAnimations may be
        /// shorter than BoneCount.
        /// </summary>
        internal LoadedAnimation CreateAnimation(DirectC3Loader.LoadedAnimation c3Anim)
        {
            if (c3Anim.Keyframes.Count == 0)
            {
                LastError = "Animation has no keyframes";
                return null;
            }

            var anim = new LoadedAnimation
            {
                Name = c3Anim.Name,
                Duration = Math.Max(1, c3Anim.FrameCount - 1) / 30f,
                FrameRate = 30f,
                IsLooping = true,
                FrameCount = c3Anim.FrameCount
            };

            // Create bone animations
            for (int boneIdx = 0; boneIdx < c3Anim.BoneCount; boneIdx++)
            {
                var boneAnim = new LoadedBoneAnimation { BoneIndex = boneIdx };

                foreach (var keyframe in c3Anim.Keyframes)
                {
                    if (boneIdx < keyframe.BoneMatrices.Count)
                    {
                        var mat = keyframe.BoneMatrices[boneIdx];
                        // For key type ZKEY the scale is dropped (reported as one) and no raw
                        // matrix is stored. Every other key type keeps the measured scale and the
                        // full matrix in RawMatrix.
                        bool preserveScale = c3Anim.KeyType != "ZKEY";
                        DecomposeMatrix(mat, out var pos, out var rot, out var scale, preserveScale);

                        // Time uses each keyframe's own frame number, so gaps between stored
                        // keyframes are kept.
                        var lk = new LoadedKeyframe
                        {
                            Time = keyframe.FrameNumber / 30f,
                            Position = pos,
                            Rotation = rot,
                            Scale = scale
                        };
                        if (preserveScale)
                            lk.RawMatrix = ConvertMatrix(mat);

                        boneAnim.Keyframes.Add(lk);
                    }
                }

                if (boneAnim.Keyframes.Count > 0)
                    anim.BoneAnimations.Add(boneAnim);
            }

            LogFile.WriteVerbose($"[C3ModelLoader] Created animation '{c3Anim.Name}': {c3Anim.BoneCount} bones, {c3Anim.Keyframes.Count} keyframes, {anim.Duration:F2}s duration, KeyType={c3Anim.KeyType}");

            return anim;
        }

        /// <summary>
        /// Makes BoneCount bones named Bone_0, Bone_1 and so on, all roots with ParentIndex −1.
        /// Each bone's bind pose and local transform come from the first keyframe. Bones beyond
        /// that keyframe's matrices, or all bones when there are no keyframes, keep identity poses.
        /// </summary>
        internal LoadedSkeleton CreateSkeletonFromAnimation(DirectC3Loader.LoadedAnimation c3Anim)
        {
            var skeleton = new LoadedSkeleton();

            // Extract bone data from first keyframe
            var firstKeyframe = c3Anim.Keyframes.Count > 0 ? c3Anim.Keyframes[0] : null;

            for (int i = 0; i < c3Anim.BoneCount; i++)
            {
                var bone = new LoadedBone
                {
                    Index = i,
                    Name = $"Bone_{i}",
                    ParentIndex = -1,
                    BindPose = Microsoft.Xna.Framework.Matrix.Identity,
                    InverseBindPose = Microsoft.Xna.Framework.Matrix.Identity,
                    LocalPosition = Vector3.Zero,
                    LocalRotation = Quaternion.Identity,
                    LocalScale = Vector3.One
                };

                // Get bind pose from first keyframe
                if (firstKeyframe != null && i < firstKeyframe.BoneMatrices.Count)
                {
                    var mat = firstKeyframe.BoneMatrices[i];
                    bone.BindPose = ConvertMatrix(mat);
                    // If inversion produced any NaN or infinite entry, identity is used instead,
                    // so InverseBindPose is always finite.
                    bone.InverseBindPose = Matrix.Invert(bone.BindPose);
                    if (!IsFiniteMatrix(bone.InverseBindPose))
                    {
                        LogFile.WriteVerbose($"[C3ModelLoader] Bone {i} has singular bind pose, using Identity inverse");
                        bone.InverseBindPose = Matrix.Identity;
                    }
                    // Called without preserveScale, so LocalScale is always one, while the
                    // rotation still comes from the normalized axes.
                    DecomposeMatrix(mat, out var pos, out var rot, out var scale);
                    bone.LocalPosition = pos;
                    bone.LocalRotation = rot;
                    bone.LocalScale = scale;
                }

                skeleton.Bones.Add(bone);
            }

            LogFile.WriteVerbose($"[C3ModelLoader] Created skeleton with {skeleton.Bones.Count} bones from animation");
            return skeleton;
        }

        /// <summary>
        /// Splits a matrix laid out with translation in the fourth row. Scale is the length of each
        /// of the first three rows, and rotation comes from those rows after normalizing. Rows
        /// shorter than 0.0001 are left undivided to avoid dividing by near-zero, so they enter the
        /// rotation unnormalized. With preserveScale false the measured scale is discarded and one
        /// is reported.
        /// </summary>
        private void DecomposeMatrix(Matrix4x4 matrix, out Vector3 position, out Quaternion rotation, out Vector3 scale, bool preserveScale = false)
        {
            position = new Vector3(matrix.M41, matrix.M42, matrix.M43);

            var col0 = new Vector3(matrix.M11, matrix.M12, matrix.M13);
            var col1 = new Vector3(matrix.M21, matrix.M22, matrix.M23);
            var col2 = new Vector3(matrix.M31, matrix.M32, matrix.M33);

            float sx = col0.Length();
            float sy = col1.Length();
            float sz = col2.Length();
            if (preserveScale)
            {
                scale = new Vector3(sx, sy, sz);
            }
            else
            {
                scale = Vector3.One;
            }

            if (sx > 0.0001f) col0 /= sx;
            if (sy > 0.0001f) col1 /= sy;
            if (sz > 0.0001f) col2 /= sz;

            // Convert back to MonoGame Matrix (row-major)
            var rotationMatrix = new Microsoft.Xna.Framework.Matrix(
                col0.X, col0.Y, col0.Z, 0,
                col1.X, col1.Y, col1.Z, 0,
                col2.X, col2.Y, col2.Z, 0,
                0, 0, 0, 1);

            // Normalized again because skewed or undivided degenerate rows make the matrix not
            // purely rotational, which can give a non-unit quaternion.
            rotation = Quaternion.CreateFromRotationMatrix(rotationMatrix);
            rotation.Normalize();
        }

        /// <summary>
        /// Copies element for element. Both matrix types use the same row-column naming and layout,
        /// so no transpose is needed.
        /// </summary>
        internal Microsoft.Xna.Framework.Matrix ConvertMatrix(Matrix4x4 m)
        {
            return new Microsoft.Xna.Framework.Matrix(
                m.M11, m.M12, m.M13, m.M14,
                m.M21, m.M22, m.M23, m.M24,
                m.M31, m.M32, m.M33, m.M34,
                m.M41, m.M42, m.M43, m.M44);
        }

        /// <summary>
        /// True only if all 16 entries are neither NaN nor infinite.
        /// </summary>
        private bool IsFiniteMatrix(Microsoft.Xna.Framework.Matrix m)
        {
            return float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
                   float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
                   float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
                   float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
        }

        /// <summary>
        /// CPU-only twin of CreateMesh, with the same vertex, weight, index and matrix conversion,
        /// but it creates no buffers and sets no LastError. Returns null for no vertices or no
        /// indices. Indices stay ushort, to be widened or uploaded later.
        /// </summary>
        public PreparedMeshData PrepareMeshCpuOnly(DirectC3Loader.LoadedMesh c3Mesh)
        {
            if (c3Mesh.Vertices.Count == 0) return null;
            var vertices = new VertexPositionNormalTextureSkinned[c3Mesh.Vertices.Count];
            var boundsMin = new Vector3(float.MaxValue);
            var boundsMax = new Vector3(float.MinValue);
            for (int i = 0; i < c3Mesh.Vertices.Count; i++)
            {
                var v = c3Mesh.Vertices[i];
                var position = new Vector3(v.Position0.X, v.Position0.Y, v.Position0.Z);
                var normal = Vector3.Up;
                // Bone indices are masked to 0 to 255 and weights normalized exactly as in
                // CreateMesh, so both routes give identical vertex data.
                var idx0 = (int)(v.BoneIndex0 & 0xFF);
                var idx1 = (int)(v.BoneIndex1 & 0xFF);
                var w0 = v.BoneWeight0;
                var w1 = v.BoneWeight1;
                var sum = w0 + w1;
                if (sum > 0)
                {
                    w0 /= sum;
                    w1 /= sum;
                }
                else
                {
                    w0 = 1.0f;
                    w1 = 0.0f;
                }
                vertices[i] = new VertexPositionNormalTextureSkinned(
                    position, normal, new Vector2(v.U, v.V), idx0, idx1, w0, w1);
                boundsMin = Vector3.Min(boundsMin, position);
                boundsMax = Vector3.Max(boundsMax, position);
            }
            var indices = new List<ushort>();
            indices.AddRange(c3Mesh.NormalIndices);
            indices.AddRange(c3Mesh.AlphaIndices);
            if (indices.Count == 0) return null;
            var initialMatrix = ConvertMatrix(c3Mesh.InitialMatrix);
            var boneBaseMatrices = new List<Microsoft.Xna.Framework.Matrix>();
            foreach (var m in c3Mesh.BoneBaseMatrices)
                boneBaseMatrices.Add(ConvertMatrix(m));
            return new PreparedMeshData
            {
                Name = c3Mesh.Name,
                Vertices = vertices,
                Indices = indices.ToArray(),
                BoundsMin = boundsMin,
                BoundsMax = boundsMax,
                InitialMatrix = initialMatrix,
                BoneBaseMatrices = boneBaseMatrices,
                BoneParentIndices = new List<int>(c3Mesh.BoneParentIndices)
            };
        }

        /// <summary>
        /// Same path lookup as LoadCore, with its own DirectC3Loader but no GPU work, so the result
        /// must go through FinalizePreparedModel. Unlike LoadCore, the file is read only when both
        /// parsed parts are null, not when they are merely empty. Null is returned without setting
        /// LastError.
        /// </summary>
        public PreparedModelData PrepareCpuOnly(string filePath)
        {
            var loader = new DirectC3Loader();
            DirectC3Loader.LoadedMesh c3Mesh = null;
            DirectC3Loader.LoadedAnimation c3Anim = null;

            if (GameContentManager.IsInitialized)
            {
                var pathsToTry = new List<string>();
                var normalizedPath = filePath.Replace('\\', '/');
                if (Path.IsPathRooted(normalizedPath))
                {
                    var contentIdx = normalizedPath.IndexOf("Content/", StringComparison.OrdinalIgnoreCase);
                    if (contentIdx >= 0)
                        normalizedPath = normalizedPath.Substring(contentIdx + 8);
                    else
                    {
                        var modelsIdx = normalizedPath.IndexOf("models/", StringComparison.OrdinalIgnoreCase);
                        if (modelsIdx >= 0)
                            normalizedPath = "Models/" + normalizedPath.Substring(modelsIdx + 7);
                    }
                }
                if (!normalizedPath.StartsWith("Models/", StringComparison.OrdinalIgnoreCase))
                    pathsToTry.Add("Models/" + normalizedPath);
                pathsToTry.Add(normalizedPath);
                if (!normalizedPath.StartsWith("models/", StringComparison.OrdinalIgnoreCase))
                    pathsToTry.Add("models/" + normalizedPath);

                foreach (var pathToTry in pathsToTry)
                {
                    var bytes = GameContentManager.ReadFile(pathToTry);
                    if (bytes != null)
                    {
                        (c3Mesh, c3Anim) = loader.LoadFromBytes(bytes, Path.GetFileNameWithoutExtension(filePath));
                        break;
                    }
                }
            }

            if (c3Mesh == null && c3Anim == null)
            {
                if (ContentFile.Exists(filePath))
                    (c3Mesh, c3Anim) = loader.LoadFromFile(filePath);
            }

            // A mesh with no vertices still counts as found here. PrepareMeshCpuOnly then drops
            // it, so the result can have an empty Meshes list.
            if (c3Mesh == null && c3Anim == null)
                return null;

            var prepared = new PreparedModelData
            {
                Name = Path.GetFileNameWithoutExtension(filePath),
                SourcePath = filePath
            };

            if (c3Mesh != null)
            {
                var meshData = PrepareMeshCpuOnly(c3Mesh);
                if (meshData != null)
                    prepared.Meshes.Add(meshData);
            }

            if (c3Anim != null)
            {
                var a = CreateAnimation(c3Anim);
                if (a != null)
                {
                    prepared.Animations.Add(a);
                    prepared.Skeleton = CreateSkeletonFromAnimation(c3Anim);
                }
            }

            return prepared;
        }

        /// <summary>
        /// GPU step after PrepareCpuOnly or PrepareCharacterBytes: each prepared mesh gets a new
        /// vertex buffer and a 16-bit index buffer. The vertex array and the matrix and parent
        /// lists are handed over by reference, not copied. Skeleton and animations are taken as
        /// prepared.
        /// </summary>
        public LoadedModel FinalizePreparedModel(PreparedModelData prepared)
        {
            var model = new LoadedModel
            {
                Name = prepared.Name,
                SourcePath = prepared.SourcePath
            };

            foreach (var meshData in prepared.Meshes)
            {
                var vb = new VertexBuffer(_graphicsDevice, VertexPositionNormalTextureSkinned.VertexDeclaration, meshData.Vertices.Length, BufferUsage.WriteOnly);
                vb.SetData(meshData.Vertices);

                var ib = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, meshData.Indices.Length, BufferUsage.WriteOnly);
                ib.SetData(meshData.Indices);

                var mesh = new LoadedMesh
                {
                    Name = meshData.Name,
                    VertexBuffer = vb,
                    IndexBuffer = ib,
                    PrimitiveCount = meshData.Indices.Length / 3,
                    BoundsMin = meshData.BoundsMin,
                    BoundsMax = meshData.BoundsMax,
                    SourceVertices = meshData.Vertices,
                    SourceIndices = Array.ConvertAll(meshData.Indices, i => (int)i),
                    InitialMatrix = meshData.InitialMatrix,
                    BoneBaseMatrices = meshData.BoneBaseMatrices,
                    BoneParentIndices = meshData.BoneParentIndices
                };
                model.Meshes.Add(mesh);
            }

            model.Skeleton = prepared.Skeleton;
            model.Animations.AddRange(prepared.Animations);
            return model;
        }

        /// <summary>
        /// Parses effect bytes with its own DirectC3Loader and returns a LoadedModel whose meshes
        /// have CPU data but no VertexBuffer or IndexBuffer. UploadPreparedEffectMesh must run on
        /// each mesh to give it GPU buffers. Unlike PrepareEffectParts it sets no sprite sheet,
        /// tracks or UV step. It can return a model with empty lists when the mesh lacks vertices
        /// or indices and the animation lacks keyframes.
        /// </summary>
        internal LoadedModel PrepareSingleEffectModel(byte[] data, string path)
        {
            var loader = new DirectC3Loader();
            var (mesh, anim) = loader.LoadFromBytes(data, Path.GetFileNameWithoutExtension(path));
            if (mesh == null && anim == null) return null;
            var model = new LoadedModel
            {
                Name = Path.GetFileNameWithoutExtension(path),
                SourcePath = path
            };
            if (mesh != null)
            {
                var prepared = PrepareMeshCpuOnly(mesh);
                if (prepared != null)
                {
                    model.Meshes.Add(new LoadedMesh
                    {
                        Name = prepared.Name,
                        PrimitiveCount = prepared.Indices.Length / 3,
                        BoundsMin = prepared.BoundsMin,
                        BoundsMax = prepared.BoundsMax,
                        SourceVertices = prepared.Vertices,
                        SourceIndices = Array.ConvertAll(prepared.Indices, i => (int)i),
                        InitialMatrix = prepared.InitialMatrix,
                        BoneBaseMatrices = prepared.BoneBaseMatrices,
                        BoneParentIndices = prepared.BoneParentIndices,
                    });
                }
            }
            if (anim != null)
            {
                var a = CreateAnimation(anim);
                if (a != null)
                {
                    model.Animations.Add(a);
                    model.Skeleton = CreateSkeletonFromAnimation(anim);
                }
            }
            return model;
        }

        /// <summary>
        /// CPU-only counterpart of LoadAllEffectParts for bytes already read. It applies the same
        /// part priority, sheet detection and track copies, but leaves meshes without GPU buffers
        /// for UploadPreparedEffectMesh.
        /// </summary>
        internal List<LoadedModel> PrepareEffectParts(byte[] data, string path)
        {
            var loader = new DirectC3Loader();
            var parts = loader.LoadAllPartsFromBytes(data, Path.GetFileNameWithoutExtension(path));
            var results = new List<LoadedModel>();
            foreach (var part in parts)
            {
                var model = new LoadedModel
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    SourcePath = path
                };
                if (part.Mesh != null)
                {
                    var prepared = PrepareMeshCpuOnly(part.Mesh);
                    // A mesh part whose mesh fails to prepare is skipped entirely, its animation
                    // included.
                    if (prepared == null) continue;
                    var loaded = new LoadedMesh
                    {
                        Name = prepared.Name,
                        PrimitiveCount = prepared.Indices.Length / 3,
                        BoundsMin = prepared.BoundsMin,
                        BoundsMax = prepared.BoundsMax,
                        SourceVertices = prepared.Vertices,
                        SourceIndices = Array.ConvertAll(prepared.Indices, i => (int)i),
                        InitialMatrix = prepared.InitialMatrix,
                        BoneBaseMatrices = prepared.BoneBaseMatrices,
                        BoneParentIndices = prepared.BoneParentIndices,
                        Sheet = DetectSheet(part.Mesh),
                        UvStep = new Vector2(part.Mesh.UvStepU, part.Mesh.UvStepV),
                    };
                    if (part.Mesh.AlphaTrack.Count > 0)
                        loaded.AlphaTrack = new List<(int,float,bool)>(part.Mesh.AlphaTrack);
                    if (loaded.Sheet != null && part.Mesh.CellTrack.Count > 0)
                        loaded.CellTrack = new List<(int,int)>(part.Mesh.CellTrack);
                    if (part.Mesh.DrawTrack.Count > 0)
                        loaded.DrawTrack = new List<(int,bool)>(part.Mesh.DrawTrack);
                    model.Meshes.Add(loaded);
                    if (part.Animation != null)
                    {
                        var anim = CreateAnimation(part.Animation);
                        if (anim != null)
                        {
                            model.Animations.Add(anim);
                            model.Skeleton = CreateSkeletonFromAnimation(part.Animation);
                        }
                    }
                }
                else if (part.Particles != null) model.LegacyParticles = part.Particles;
                else if (part.Shape != null) model.LegacyShape = part.Shape;
                else continue;
                // Reached only for a prepared mesh part, a particle part or a shape part.
                results.Add(model);
            }
            return results;
        }

        /// <summary>
        /// Creates GPU buffers for a mesh from PrepareEffectParts or PrepareSingleEffectModel,
        /// using its SourceVertices and SourceIndices. Each index is narrowed with a checked cast,
        /// so a value outside 0 to 65535 throws OverflowException before any buffer exists. If
        /// creating or filling a buffer fails, the new buffers are disposed and the exception is
        /// rethrown. The mesh's buffer properties are set only after both uploads succeed.
        /// </summary>
        internal void UploadPreparedEffectMesh(LoadedMesh mesh)
        {
            var vertices = mesh.SourceVertices;
            var indices = Array.ConvertAll(mesh.SourceIndices, i => checked((ushort)i));
            var vb = new VertexBuffer(_graphicsDevice, VertexPositionNormalTextureSkinned.VertexDeclaration, vertices.Length, BufferUsage.WriteOnly);
            IndexBuffer ib = null;
            try
            {
                vb.SetData(vertices);
                ib = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
                ib.SetData(indices);
                mesh.VertexBuffer = vb;
                mesh.IndexBuffer = ib;
            }
            catch { vb.Dispose(); ib?.Dispose(); throw; }
        }
    }
}

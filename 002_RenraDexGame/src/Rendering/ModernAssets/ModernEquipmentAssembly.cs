/*
 * Checks a body and a set of equipment packages against each other, then builds per-request
 * equipment selections at a chosen level of detail. Bind checks the rig, body profile, regions,
 * meshes and sockets of every package, stores per-LOD body mesh tables and socket transforms, and
 * the constructor adds per-LOD body vertex counts and a coverage resolver.
 * SelectPlacementsBudgeted picks the finest usable LOD at or above the request where every
 * selected package is authored and no single model exceeds 40000 vertices, then hands off to
 * SelectPlacements. SelectPlacements builds the plan, the visible body regions, trimmed mesh
 * views, rigid socket groups and motion bindings. If any step fails, it disposes the views it
 * created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using RenraDex.Core.Modern;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>Attaches independently verified equipment packages to exactly one verified body.</summary>
public sealed class ModernEquipmentAssembly
{
    /// <summary>Validated static body.</summary>
    public ModernWardrobeAssembly Body { get; }

    /// <summary>
    /// Holds a read-only array built from the package dictionary's keys, so callers cannot cast it
    /// back and change it.
    /// </summary>
    public IReadOnlyList<string> AvailablePackageIds { get; }

    private readonly Dictionary<string, ModernEquipmentPackage> _packages;
    /// <summary>
    /// Keyed by package and component id. Holds the body joint index and the fit-times-socket
    /// matrix computed in Bind for each socketed component's authored socket. Left-hand placements
    /// recompute their own matrix instead.
    /// </summary>
    private readonly Dictionary<(string PackageId, string ComponentId), (int Joint, Matrix Transform)> _sockets;
    /// <summary>
    /// For each body LOD level, the unfiltered body meshes keyed by source node name and primitive
    /// index. Level 0 is always present.
    /// </summary>
    private readonly Dictionary<int, Dictionary<ModernPrimitiveSelector, LoadedMesh>> _bodyLods;
    /// <summary>
    /// Total body vertex count per LOD. It is the lower bound of MaximumModelVertexCount and is
    /// passed to the planner.
    /// </summary>
    private readonly Dictionary<int, int> _bodyVertices;
    private readonly ModernEquipmentCoverage _coverage;

    private ModernEquipmentAssembly(ModernWardrobeAssembly body, Dictionary<string, ModernEquipmentPackage> packages, Dictionary<(string, string), (int, Matrix)> sockets, Dictionary<int, Dictionary<ModernPrimitiveSelector, LoadedMesh>> bodyLods, ModernBodyCoverage coverage)
    {
        // The coverage resolver is built from all packages and every body LOD, so SelectPlacements
        // can ask it for any subset of packages at any LOD.
        _coverage = new(body, packages.Values, bodyLods, coverage);
        Body = body;
        _packages = packages;
        _sockets = sockets;
        _bodyLods = bodyLods;
        AvailablePackageIds = Array.AsReadOnly([.. packages.Keys]);
        // Each entry sums the vertices of that level's body meshes via
        // ModernWardrobeAssembly.Vertices.
        _bodyVertices = bodyLods.Keys.ToDictionary(level => level, level => ModernWardrobeAssembly.Vertices(bodyLods[level].Values));
    }

    /// <summary>Validates every identity, exact rig, compatible fit, and motion partition before acceptance.</summary>
    public static ModernEquipmentAssembly Bind(ModernWardrobeAssembly body, IEnumerable<ModernEquipmentPackage> packages, ModernBodyCoverage coverage = null)
    {
        ArgumentNullException.ThrowIfNull(body);
        ArgumentNullException.ThrowIfNull(packages);
        // The manifest is required because socketed components resolve their sockets from it
        // below.
        ModernAssetManifest manifest = body.Model.ModernManifest ?? throw Bad("Body must be authenticated.");
        LoadedSkeleton bodySkeleton = body.Model.Skeleton ?? throw Bad("Body has no skeleton.");
        // The body skeleton is validated once, before each package's skeleton is compared against
        // it.
        ModernEquipmentRigBinding.ValidateSkeleton(bodySkeleton);
        // Ordinal comparison treats ids that differ only in letter case as distinct packages.
        Dictionary<string, ModernEquipmentPackage> ids = new(StringComparer.Ordinal);
        Dictionary<(string, string), (int, Matrix)> sockets = [];
        Dictionary<int, Dictionary<ModernPrimitiveSelector, LoadedMesh>> bodyLods = [];
        // Level 0 is prepended, and Distinct removes it again if the body also lists level 0.
        // ToDictionary throws if two meshes share a node name and primitive index.
        foreach (int level in new[] { 0 }.Concat(body.Model.LodMeshes.Keys).Distinct())
            bodyLods.Add(level, body.GetUnfilteredBodyMeshes(level).ToDictionary(mesh => new ModernPrimitiveSelector(mesh.SourceNodeName, mesh.PrimitiveIndex)));
        HashSet<ModernBodyRegion> regions = body.Definition.BodyRegions.Select(region => region.Region).ToHashSet();
        foreach (ModernEquipmentPackage package in packages)
        {
            // The limit is checked before adding, so at most 128 packages are accepted.
            if (package == null || ids.Count >= 128) throw Bad("Invalid or excessive package collection.");
            package.ThrowIfDisposed();
            if (!ids.TryAdd(package.Id, package)) throw Bad("Duplicate equipment package identity.");
            ModernEquipmentVariant variant = package.Variant;
            if (variant.BodyProfile != body.Definition.BodyProfile) throw Bad("Equipment body profile mismatch.");
            // The rig signature only matters when some component is skinned. Rigid-only packages
            // may carry any signature.
            bool skinned = variant.Components.Any(component => component.Mode == ModernEquipmentMode.Skinned);
            if (skinned && variant.RigSignature != body.Definition.RigSignature) throw Bad("Declared equipment rig mismatch.");
            foreach (LoadedModel model in package.ModelsByLod.Values)
            {
                // Every LOD model of a skinned package must carry a skeleton that matches the
                // body. A package with no skinned component must carry none.
                if (skinned) ModernEquipmentRigBinding.Validate(bodySkeleton, model.Skeleton ?? throw Bad("Missing equipment skeleton."));
                else if (model.Skeleton != null) throw Bad("Rigid-only equipment cannot declare a skeleton.");
            }
            package.Motion?.ValidateBody(body);
            if (package.Effects != null) ModernEquipmentEffectsInstance.ValidateBody(package.Effects, body.Model);
            foreach (ModernEquipmentComponent component in variant.Components)
            {
                // A component may only hide regions that this body defines, so masking can never
                // refer to a missing region.
                if (component.HiddenBodyRegions.Any(region => !regions.Contains(region))) throw Bad("Equipment masks a body region absent from this body.");
                foreach (KeyValuePair<int, IReadOnlyDictionary<ModernPrimitiveSelector, LoadedMesh>> lod in package.MeshesByLod)
                foreach (ModernPrimitiveSelector selector in component.Meshes) ModernEquipmentRigBinding.ValidateMesh(lod.Value[selector], bodySkeleton.Bones.Count, component.Mode == ModernEquipmentMode.Skinned);
                if (component.Mode == ModernEquipmentMode.Socketed)
                {
                    if (!manifest.Sockets.TryGetValue(component.Socket, out ModernSocket socket)) throw Bad("Missing exact body socket.");
                    int joint = bodySkeleton.Bones.FindIndex(bone => bone.Name == socket.Joint);
                    if (joint < 0) throw Bad("Missing exact socket joint.");
                    // In XNA's row-vector convention the left matrix applies first, so the
                    // component fit is applied before the socket's offset from its joint.
                    Matrix transform = Transform(component.Fit.Translation, component.Fit.Rotation, component.Fit.Scale) * Transform(socket.Translation, socket.Rotation, socket.Scale);
                    ModernEquipmentRigBinding.RequireAffine(transform);
                    // Add throws if a package repeats a component id, so each socket key is
                    // unique.
                    sockets.Add((package.Id, component.Id), (joint, transform));
                }
            }
        }
        return new(body, ids, sockets, bodyLods, coverage);
    }

    /// <summary>Selects an existing authored assembly; every authored package shares one common LOD through resource pressure.</summary>
    public ModernEquipmentSelection SelectBudgeted(IReadOnlyList<string> ids, int lod = 0) =>
        SelectPlacementsBudgeted(ids?.Select(id => new ModernEquipmentPlacement(id)).ToArray(), lod);

    /// <summary>Selects placements while coarsening every authored package together until every model fits the vertex budget.</summary>
    public ModernEquipmentSelection SelectPlacementsBudgeted(IReadOnlyList<ModernEquipmentPlacement> placements, int lod = 0)
    {
        // Placement equality decides duplicates. The same package may still appear in two
        // placements whose slots differ.
        if (lod is < 0 or > 3 || placements == null || placements.Count > 128 || placements.Any(p => p.PackageId == null || !_packages.ContainsKey(p.PackageId)) || placements.Distinct().Count() != placements.Count) throw Bad("Invalid equipment selection or LOD.");
        // A package placed twice is counted once for the budget.
        ModernEquipmentPackage[] packages = placements.Select(p => _packages[p.PackageId]).Distinct().ToArray();
        foreach (ModernEquipmentPackage package in packages) package.ThrowIfDisposed();
        // Example: request 1 with body levels {0,1,2}. Level 1 is tried first, then 2. A level is
        // chosen only if every package has it and the largest single model is at most 40000
        // vertices. The returned selection may therefore be coarser than requested.
        foreach (int level in _bodyLods.Keys.Where(level => level >= lod).Order())
            if (!packages.Any(package => !package.MeshesByLod.ContainsKey(level)) && MaximumModelVertexCount(packages, level) <= 40000)
                return SelectPlacements(placements, level);
        throw Bad("No common authored LOD fits the per-model vertex budget.");
    }

    /// <summary>
    /// Returns the largest single model, not a sum. Example: body 30000, packages 12000 and 9000
    /// gives 30000. Each package counts all its component meshes at that level.
    /// </summary>
    private int MaximumModelVertexCount(IEnumerable<ModernEquipmentPackage> packages, int lod)
    {
        int vertices = _bodyVertices[lod];
        foreach (ModernEquipmentPackage package in packages)
            vertices = Math.Max(vertices, ModernWardrobeAssembly.Vertices(package.Variant.Components.SelectMany(component => component.Meshes.Select(selector => package.MeshesByLod[lod][selector]))));
        return vertices;
    }

    /// <summary>Derives body masking and package compatibility transactionally. No partial selection is returned.</summary>
    public ModernEquipmentSelection Select(IReadOnlyList<string> ids, int lod = 0) =>
        SelectPlacements(ids?.Select(id => new ModernEquipmentPlacement(id)).ToArray(), lod);

    /// <summary>Derives masking, geometry, motion, and two-hand/weapon-only hand placement transactionally.</summary>
    public ModernEquipmentSelection SelectPlacements(IReadOnlyList<ModernEquipmentPlacement> placements, int lod = 0)
    {
        // The only LOD check here is that the body has the level; there is no 0–3 range check as
        // in the budgeted path.
        if (placements == null || placements.Count > 128 || !_bodyLods.TryGetValue(lod, out Dictionary<ModernPrimitiveSelector, LoadedMesh> bodyMeshes)) throw Bad("Invalid selection or unavailable body LOD.");
        ModernEquipmentPlacement[] placed = [.. placements];
        HashSet<ModernEquipmentPlacement> uniquePlacements = [];
        // ids keeps every placement in order, including a package placed in two slots.
        string[] ids = [.. placed.Select(p => p.PackageId)]; List<ModernEquipmentPackage> selected = [];
        List<ModernEquipmentPiece> pieces = [];
        foreach (ModernEquipmentPlacement placement in placed)
        {
            if (placement.PackageId == null || !uniquePlacements.Add(placement) || !_packages.TryGetValue(placement.PackageId, out ModernEquipmentPackage package))
                throw Bad("Unknown or duplicate equipment placement.");
            // && binds tighter than ||. Slot 0 is the authored placement. Slot 5 is allowed only
            // if every component of the package is socketed on "weapon-right".
            if (placement.AttachmentSlot != 0 && placement.AttachmentSlot != 5 || placement.AttachmentSlot == 5 && package.Variant.Components.Any(c => c.Mode != ModernEquipmentMode.Socketed || c.Socket != "weapon-right")) throw Bad("Only an authored rigid right-hand weapon may be placed in the left hand.");
            package.ThrowIfDisposed();
            if (!package.MeshesByLod.ContainsKey(lod)) throw Bad("Selected equipment lacks requested authored LOD.");
            // List.Contains keeps a package placed in two slots from being counted twice in the
            // budget, motion and coverage inputs.
            if (!selected.Contains(package)) selected.Add(package);
            foreach (ModernEquipmentComponent component in package.Variant.Components)
                pieces.Add(new ModernEquipmentPiece(package.Definition.AssetId, placement.AttachmentSlot == 5 ? "offhand" : component.Slot, component.Mode, package.Variant.BodyProfile, package.Variant.RigSignature, placement.AttachmentSlot == 5 ? "weapon-left" : component.Socket, ModernWardrobeAssembly.Vertices(component.Meshes.Select(selector => package.MeshesByLod[lod][selector])), component.HiddenBodyRegions));
        }
        int modelBudget = MaximumModelVertexCount(selected, lod);
        if (modelBudget > 40000) throw Bad("Selected body or equipment model exceeds the per-model vertex budget.");
        // Body masks are compatibility data; they do not reduce the already measured resident body mesh size.
        ModernEquipmentPlan plan = ModernEquipmentPlanner.PlanAtLod(Body.Model.ModernManifest, _bodyVertices[lod], pieces, lod) with { MaximumModelVertices = modelBudget };
        HashSet<ModernBodyRegion> hidden = plan.HiddenBodyRegions.ToHashSet();
        ModernWardrobeBodyRegion[] visible = Body.Definition.BodyRegions.Where(region => !hidden.Contains(region.Region)).ToArray();
        // Each package's motion is resolved against the whole selection at this LOD, not just the
        // package itself.
        Dictionary<ModernEquipmentPackage, ModernEquipmentMotionAsset.Lod> motions = selected.Where(p => p.Motion != null).ToDictionary(p => p, p => p.Motion.Resolve(selected, lod));
        Dictionary<LoadedMesh, HashSet<int>> coverage = _coverage.Resolve(selected, lod);
        Dictionary<LoadedMesh, LoadedMesh> renderMeshes = [];
        List<ModernCoverageMeshView> views = [];
        // Results are cached per source mesh, so a mesh shared by several regions gets one view.
        // Every view created is tracked in views for disposal.
        LoadedMesh resolve(LoadedMesh mesh)
        {
            if (renderMeshes.TryGetValue(mesh, out LoadedMesh resolved)) return resolved;
            // No coverage entry, or an empty set, leaves the mesh unchanged.
            if (!coverage.TryGetValue(mesh, out HashSet<int> retained) || retained.Count == 0) { renderMeshes.Add(mesh, mesh); return mesh; }
            // A set with one entry per triangle (index count divided by three) drops the mesh
            // entirely. The null is filtered out by OfType below.
            if (retained.Count == mesh.SourceIndices.Length / 3) return null;
            ModernCoverageMeshView view = new(mesh, retained.Order().ToArray());
            views.Add(view);
            renderMeshes.Add(mesh, view.Mesh);
            return view.Mesh;
        }
        try
        {
            // Visible body region meshes go first; skinned equipment meshes are appended to the
            // same list later.
            List<LoadedMesh> bodies = visible.SelectMany(region => region.Meshes).Select(selector => resolve(bodyMeshes[selector])).OfType<LoadedMesh>().ToList();
            List<ModernEquipmentRigidGroup> rigid = [];
            foreach (ModernEquipmentPlacement placement in placed)
            {
                ModernEquipmentPackage package = _packages[placement.PackageId];
                foreach (ModernEquipmentComponent component in package.Variant.Components)
                {
                    LoadedMesh[] meshes = [.. component.Meshes.Select(selector => resolve(package.MeshesByLod[lod][selector])).OfType<LoadedMesh>()];
                    // A component whose meshes were all dropped by coverage produces no group.
                    if (meshes.Length == 0) continue;
                    if (component.Mode == ModernEquipmentMode.Socketed)
                    {
                        (int joint, Matrix transform) = _sockets[(package.Id, component.Id)];
                        string socket = component.Socket;
                        // Bind only computed the right-hand socket, so the left-hand joint and
                        // matrix are rebuilt here with the same fit.
                        if (placement.AttachmentSlot == 5)
                        {
                            socket = "weapon-left"; ModernSocket left = Body.Model.ModernManifest.Sockets["weapon-left"];
                            int mirroredJoint = Body.Model.Skeleton.Bones.FindIndex(bone => bone.Name == left.Joint);
                            if (mirroredJoint < 0) throw Bad("Missing exact left-hand socket joint.");
                            Matrix mirrored = Transform(component.Fit.Translation, component.Fit.Rotation, component.Fit.Scale) * Transform(left.Translation, left.Rotation, left.Scale);
                            ModernEquipmentRigBinding.RequireAffine(mirrored);
                            (joint, transform) = (mirroredJoint, mirrored);
                        }
                        rigid.Add(new ModernEquipmentRigidGroup(
                            package, package.Id + "/" + component.Id + (placement.AttachmentSlot == 5 ? "/hand-5" : ""), component.Id,
                            socket, joint, transform, Body.Model.Skeleton, meshes, placement.AttachmentSlot,
                            Transform(component.Fit.Translation, component.Fit.Rotation, component.Fit.Scale)));
                    }
                    else bodies.AddRange(meshes);
                }
            }
            // renderMeshes is passed to each motion binding so it can map source meshes to their
            // trimmed views.
            return new(ids, bodies, rigid, visible.Select(region => region.Region).ToArray(), plan, lod, views.AsReadOnly(), Body.Model, motions.Select(p => new ModernEquipmentMotionBinding(p.Key, p.Value, renderMeshes)).ToArray(), selected.AsReadOnly());
        }
        catch { foreach (ModernCoverageMeshView view in views) view.Dispose(); throw; }
    }

    private static Matrix Transform(IReadOnlyList<float> translation, IReadOnlyList<float> rotation, IReadOnlyList<float> scale) =>
        Matrix.CreateScale(scale[0], scale[1], scale[2]) * Matrix.CreateFromQuaternion(new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3])) * Matrix.CreateTranslation(translation[0], translation[1], translation[2]);
    /// <summary>
    /// Every validation failure in this class surfaces as InvalidDataException through this helper.
    /// </summary>
    private static InvalidDataException Bad(string message) => new(message);
}

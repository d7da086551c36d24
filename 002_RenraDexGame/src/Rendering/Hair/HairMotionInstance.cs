/*
 * Drives secondary motion for one skinned hair mesh. Each frame, TryAdvance builds bone matrices
 * and skins every vertex to a target. It then fills a 4×8 grid of guide offsets, either from the
 * realtime guide solver with wind or from cached motion. Each free vertex interpolates its offset
 * from that grid, scales it by its freedom weight and is pushed out of head, shoulder and torso
 * capsules. Binding assets are built once per model or mesh and kept in weak tables. The two
 * GPU-frame evaluators reuse the bones, guide offsets and capsules left by the last TryAdvance and
 * accept only this instance's frame.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using RenraDex.Game.Rendering.Cloth;
using RenraDex.Game.Rendering.SecondaryMotion;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Hair;

public sealed partial class HairMotionInstance {
    /// <summary>
    /// Keyed weakly by model, so an entry lives only as long as its model; GetBindingAsset locks
    /// this table so BuildAsset runs at most once per model while a result is cached.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedModel, Asset> Assets = new();
    /// <summary>
    /// Filled only by RegisterExplicitAsset and keyed by mesh; ConditionalWeakTable.Add throws if
    /// the same mesh is registered twice.
    /// </summary>
    private static readonly ConditionalWeakTable<LoadedMesh, Asset> ExplicitAssets = new();
    /// <summary>
    /// Created in the constructor around this instance, the asset mesh and the very _bones array,
    /// so it sees bone updates without copying; the evaluators reject any other frame.
    /// </summary>
    private readonly HairGpuFrame _gpuFrame;
    private readonly Asset _asset;
    private readonly HairGuideSolver _solver = new();
    /// <summary>
    /// These stay empty until EnsureCpuScratch runs, and a zero-length _positions is the marker
    /// that they have not been allocated yet.
    /// </summary>
    private Vector3[] _targets = [], _positions = [], _normals = [], _targetNormals = [], _targetSurfaceNormals = [];
    /// <summary>
    /// 32 entries form 4 rings of 8 columns, indexed ring*8+column, matching the layout built in
    /// BuildExplicitAsset.
    /// </summary>
    private readonly Vector3[] _guideTargets = new Vector3[32];
    /// <summary>
    /// Offsets in model space, one per guide; every binding reads four of them.
    /// </summary>
    private readonly Vector3[] _guideOffsets = new Vector3[32];
    /// <summary>
    /// Slot 0 is the head, slot 1 the shoulders and slot 2 the torso; UpdateCapsules refreshes them
    /// every TryAdvance.
    /// </summary>
    private readonly (Vector3 A, Vector3 B, float Radius)[] _capsules = new (Vector3, Vector3, float)[3];
    public ModernPoseOverride Pose { get; } = new();
    /// <summary>
    /// Sized to the skeleton bone count; TryAdvance refills it each frame and the GPU frame holds
    /// the same array.
    /// </summary>
    private readonly Matrix[] _bones;
    private ClothSurfaceNormals? _surface;
    /// <summary>
    /// Together with _lastScale and _hasTransform, this lets TryAdvance flag a teleport when the
    /// model jumps or rescales between frames.
    /// </summary>
    private Vector3 _lastTranslation;
    private readonly Vector3[] _breastTargets = new Vector3[2];
    private float _lastScale;
    private bool _hasTransform;
    /// <summary>
    /// Accumulated in steps of at most 0.1 seconds and wrapped at 4000, so the wind and
    /// cached-motion phase stays in a small float range.
    /// </summary>
    private double _time;
    /// <summary>
    /// Present only when the asset has proxy centers, and it then takes over the step and reset
    /// counters reported below.
    /// </summary>
    private readonly BreastProxySolver? _breastSolver;

    public long CachedGpuPreparationCount { get; private set; }
    public long CpuVertexEvaluationCount { get; private set; }
    public bool CachedGpuActive { get; private set; }
    internal LoadedMesh SourceMesh => _asset.Mesh;
    internal int BoneCount => _bones.Length;
    /// <summary>
    /// Recomputes positions and normals on the CPU from the current bones, guide offsets and
    /// capsules, so it needs a prior TryAdvance to have filled them. It throws when the frame
    /// belongs to another instance or is not ready.
    /// </summary>
    internal void EvaluateCachedGpuFallback(HairGpuFrame frame) {
        if(!ReferenceEquals(frame, _gpuFrame) || !frame.IsReady) throw new InvalidOperationException("Foreign hair snapshot.");
        EnsureCpuScratch();
        var mesh = _asset.Mesh;
        for(var vertex=0;vertex<_targets.Length;vertex++)
            _asset.Skin.DeformVertex(mesh,vertex,_bones,out _targets[vertex],out _targetNormals[vertex]);
        MaxDisplacement=0; CollisionCorrections=0;
        for(var vertex=0;vertex<_positions.Length;vertex++) {
            var binding=_asset.Bindings[vertex];
            // A zero freedom weight marks a pinned vertex, which follows skinning exactly.
            if(binding.Freedom==0) {
                _positions[vertex]=_targets[vertex];
                _normals[vertex]=_targetNormals[vertex];
                continue;
            }
            // Bilinear blend over the guide grid: A and B are columns c and c+1 on one ring, C and
            // D the same columns one ring lower, U is the column fraction and V the ring fraction.
            var along=Vector3.Lerp(_guideOffsets[binding.A],_guideOffsets[binding.B],binding.U);
            var across=Vector3.Lerp(_guideOffsets[binding.C],_guideOffsets[binding.D],binding.U);
            var offset=Vector3.Lerp(along,across,binding.V);
            var normal=_targetNormals[vertex];
            var gradients=_asset.Gradients;
            // With per-vertex gradients the normal gets the rank-one inverse-transpose correction
            // for a Jacobian I + offset·dxᵀ, that is n − dx(offset·n)/(1+offset·dx). When the
            // denominator is within 0.25 of zero the map is near singular and the skinned normal
            // is kept.
            if(gradients!=null) {
                var dx=Vector3.TransformNormal(gradients[vertex],frame.GradientTransform);
                var denominator=1f+Vector3.Dot(offset,dx);
                if(MathF.Abs(denominator)>.25f) normal-=dx*(Vector3.Dot(offset,normal)/denominator);
            } else {
                // dx is the derivative of offset*Freedom along strand height: the ring-to-ring
                // difference times dV/dy scaled by freedom, plus offset times dFreedom/dy. The
                // same rank-one correction is then applied along StrandUp.
                var dx=(across-along)*(binding.HeightDerivative*binding.Freedom)+offset*binding.FreedomDerivative;
                var denominator=1f+Vector3.Dot(dx,frame.StrandUp);
                if(MathF.Abs(denominator)>.25f)
                    normal-=frame.StrandUp*(Vector3.Dot(dx,normal)/denominator);
            }
            _normals[vertex]=normal.LengthSquared()>1e-12f?Vector3.Normalize(normal):_targetNormals[vertex];

            var position=_targets[vertex]+offset*binding.Freedom;
            // Two passes are made because pushing out of one capsule can move a point back into
            // another.
            for(var iteration=0;iteration<2;iteration++)
            for(var capsule=0;capsule<_capsules.Length;capsule++)
                position=ProjectAdditionalPenetration(position,_targets[vertex],_capsules[capsule]);
            _positions[vertex]=position;
            // Measured after collision, so the maximum includes capsule corrections as well as
            // guide motion.
            MaxDisplacement=MathF.Max(MaxDisplacement,Vector3.Distance(position,_targets[vertex]));
        }
        CpuVertexEvaluationCount+=_positions.Length; CachedGpuActive=false;
    }
    public bool Realtime { get; private set; }
    public string? FailureReason { get; private set; }
    public float MaxDisplacement { get; private set; }
    public int CollisionCorrections { get; private set; }
    public double AdvanceMilliseconds { get; private set; }
    public long SimulationSteps => _breastSolver?.SimulationSteps ?? _solver.SimulationSteps;
    public int ResetCount => _breastSolver?.ResetCount ?? _solver.ResetCount;
    public int PinnedVertexCount => _asset.PinnedCount;
    public int VertexCount => _asset.Bindings.Length;
    /// <summary>
    /// Each Vector3 is counted as 12 bytes across the five scratch arrays, plus an estimate for the
    /// surface helper of 16 bytes per vertex and 4 per index. For example, 1000 vertices and 3000
    /// indices give 60000 + 16000 + 12000 bytes.
    /// </summary>
    public long CpuScratchBytes => (_targets.Length + _positions.Length + _normals.Length + _targetNormals.Length + _targetSurfaceNormals.Length) * 12L + (_surface==null?0:VertexCount*16L+_asset.Mesh.SourceIndices.Length*4L);
    public ReadOnlySpan<Vector3> Positions => _positions;
    public ReadOnlySpan<Vector3> TargetPositions => _targets;
    public ReadOnlySpan<Vector3> Normals => _normals;

    /// <summary>
    /// Returns null for non-modern models, models without a skeleton, or models where no hair asset
    /// can be built.
    /// </summary>
    public static HairMotionInstance? TryCreate(LoadedModel model) {
        ArgumentNullException.ThrowIfNull(model);
        if(model.SourceFormat != ModelSourceFormat.Modern || model.Skeleton==null) return null;
        var asset=GetBindingAsset(model);
        return asset==null?null:new(asset,model.Skeleton.Bones.Count);
    }
    /// <summary>
    /// A null build result is not stored, so a model that yields no asset is rebuilt on every call.
    /// </summary>
    internal static Asset? GetBindingAsset(LoadedModel model) {
        if(model.SourceFormat!=ModelSourceFormat.Modern || model.Skeleton==null) return null;
        lock(Assets) {
            if(Assets.TryGetValue(model,out var asset)) return asset;
            asset=BuildAsset(model);
            if(asset!=null) Assets.Add(model,asset);
            return asset;
        }
    }
    internal static void RegisterExplicitAsset(Asset asset) => ExplicitAssets.Add(asset.Mesh,asset);
    /// <summary>
    /// Looks up an explicit asset for the mesh first, then for its LOD source mesh. Failing that,
    /// it uses the model's automatic asset only when the mesh, or its LOD source, is that asset's
    /// mesh.
    /// </summary>
    internal static Asset? GetBindingAsset(LoadedModel model,LoadedMesh mesh) {
        return (ExplicitAssets.TryGetValue(mesh,out var a) || (mesh.LodSourceMesh!=null && ExplicitAssets.TryGetValue(mesh.LodSourceMesh,out a))) ? a
            : GetBindingAsset(model) is {} fallback && (ReferenceEquals(mesh,fallback.Mesh) || ReferenceEquals(mesh.LodSourceMesh,fallback.Mesh)) ? fallback : null;
    }
    internal static HairMotionInstance CreateExplicit(Asset asset,int boneCount)=>new(asset,boneCount);
    /// <summary>
    /// Constructor: the GPU frame shares _bones, and a breast solver exists only when the asset
    /// carries proxy centers.
    /// </summary>
    private HairMotionInstance(Asset asset,int boneCount) { _asset=asset;_bones=new Matrix[boneCount];_gpuFrame=new(this,asset.Mesh,_bones);if(asset.ProxyCenters!=null)_breastSolver=new(asset.MaximumDisplacement);_=HairCachedMotion.ResidentBytes; }

    /// <summary>
    /// Allocates the per-vertex scratch once and registers the position and normal arrays with
    /// Pose, so the pose override reads the same buffers TryAdvance writes.
    /// </summary>
    private void EnsureCpuScratch() {
        if(_positions.Length!=0) return;
        var count=VertexCount;
        _targets=new Vector3[count];_positions=new Vector3[count];_normals=new Vector3[count];_targetNormals=new Vector3[count];_targetSurfaceNormals=new Vector3[count];_surface=new(count,_asset.Mesh.SourceIndices);
        Pose.Add(_asset.Mesh,_positions,_normals);
    }
    /// <summary>
    /// Switching modes clears any recorded failure and resets motion; asking for the current mode
    /// does nothing, so the failure stays set.
    /// </summary>
    public void Configure(bool realtime) { if(Realtime==realtime) return;Realtime=realtime;FailureReason=null;Reset(); }
    /// <summary>
    /// FailureReason is not cleared here, so a failed realtime instance keeps using cached motion
    /// after a reset.
    /// </summary>
    public void Reset() { _solver.Reset();_breastSolver?.Reset();_hasTransform=false;_time=0;_gpuFrame.Invalidate();CachedGpuActive=false; }

    /// <summary>
    /// Freedom is a smoothstep weight in [0,1]. HeightDerivative is dV/dy, and FreedomDerivative is
    /// dFreedom/dy at the vertex.
    /// </summary>
    internal readonly record struct Binding(int A,int B,int C,int D,float U,float V,float Freedom,float HeightDerivative,float FreedomDerivative);
    /// <summary>
    /// Shared by every instance created from the same model or registered mesh, so it must be
    /// treated as read-only after building.
    /// </summary>
    internal sealed class Asset {
        public required LoadedMesh Mesh;
        public required Binding[] Bindings;
        public required int[] GuideVertices;
        public required CompiledSkinInfluences Skin;
        public required int HeadJoint,SpineJoint;
        public required int PinnedCount;
        public required Vector3 HeadMin,HeadMax;
        public Vector3[]? Gradients;
        public Vector3[]? ProxyCenters;
        public float MaximumDisplacement;
        public string? BreastProfile;
    }

    /// <summary>
    /// Requires exactly one mesh whose node name contains "hair" and that has vertices, indices and
    /// full skin influences, plus a bone named "head". Bounds come from a recognised head mesh, or
    /// from the hair itself when none is found. The root height is set 0.115 below the top of those
    /// bounds.
    /// </summary>
    private static Asset? BuildAsset(LoadedModel model) {
        var skeleton=model.Skeleton!;
        var meshes=model.Meshes.Where(m=>m.SourceNodeName.Contains("hair",StringComparison.OrdinalIgnoreCase)
            && m.SourceVertices is {Length:>0} && m.SourceIndices is {Length:>0} && m.FullSkinInfluences!=null).ToArray();
        if(meshes.Length!=1)return null;
        var node=skeleton.Bones.FindIndex(b=>b.Name=="head");
        if(node<0)return null;
        var mesh=meshes[0];var vertices=mesh.SourceVertices!;
        var head=model.Meshes.FirstOrDefault(m=>m.SourceNodeName is "SKM_HEAD" or "SK_ATLANTIS_M_HEAD" && m.SourceVertices is {Length:>0});
        Vector3 minimum=new(float.PositiveInfinity),maximum=new(float.NegativeInfinity);
        foreach(var vertex in (head?.SourceVertices ?? vertices)) {
            minimum=Vector3.Min(minimum,vertex.Position);maximum=Vector3.Max(maximum,vertex.Position);
        }
        var spine=skeleton.Bones.FindIndex(b=>b.Name=="spine_05");
        // The spine joint falls back from spine_05 to spine_03, and then to the head joint.
        if(spine<0) spine=skeleton.Bones.FindIndex(b=>b.Name=="spine_03");
        return BuildExplicitAsset(model,mesh,node,spine>=0?spine:node,minimum,maximum,maximum.Y-.115f);
    }

    /// <summary>
    /// Maps each vertex onto a cylinder around the bounds center: the angle in the XZ plane picks
    /// the column and the drop below rootY picks the ring.
    /// </summary>
    internal static Asset? BuildExplicitAsset(LoadedModel model,LoadedMesh mesh,int head,int spine,
        Vector3 minimum,Vector3 maximum,float rootY) {
        var skeleton=model.Skeleton!;
        var vertices=mesh.SourceVertices!;
        var tipY=vertices.Min(v=>v.Position.Y);
        // The strand length is clamped to at least 0.1 so the ring and height-derivative divisions
        // stay bounded for short or inverted hair.
        var length=MathF.Max(.1f,rootY-tipY);
        var center=(minimum+maximum)/2;
        var bindings=new Binding[vertices.Length];
        var pinned=0;
        for(var vertex=0;vertex<vertices.Length;vertex++) {
            var p=vertices[vertex].Position;
            var angle=MathF.Atan2(p.Z-center.Z,p.X-center.X);
            if(angle<0) angle+=MathF.Tau;
            // u lies in [0,8). For example, an angle of 0.3·Tau gives u=2.4, c=2, d=3 and U=0.4.
            // The clamp keeps c at 7 if rounding makes u reach 8, and d wraps column 7 back to 0.
            var u=angle*8/MathF.Tau;
            var c=Math.Min(7,(int)u);
            // ringCoordinate runs from 0 at the root to 3 at the tip. ring is capped at 2, so
            // ring+1 stays inside the four guide rings; at the tip ring=2 and V=1.
            var ringCoordinate=Math.Clamp((rootY-p.Y)/length,0f,1f)*3;
            var ring=Math.Min(2,(int)ringCoordinate);
            var d=(c+1)%8;
            // Freedom ramps over the first 0.16 units below the root. At 0.08 below, t=0.5, the
            // smoothstep is 0.5 and the derivative is −6·0.5·0.5/0.16 = −9.375. The derivative is
            // taken before t is replaced by its smoothstep.
            var free=Math.Clamp((rootY-p.Y)/.16f,0f,1f);
            var freedomDerivative=-6*free*(1-free)/.16f;
            free=free*free*(3-2*free);
            // Only vertices at or above rootY get zero freedom and count as pinned.
            if(free==0)pinned++;
            bindings[vertex]=new(ring*8+c,ring*8+d,(ring+1)*8+c,(ring+1)*8+d,
                u-c,ringCoordinate-ring,free,-3f/length,freedomDerivative);
        }
        // An asset needs both pinned and free vertices, or it is rejected.
        if(pinned==0 || pinned==vertices.Length)return null;
        var guides=new int[32];
        // Each guide is the vertex nearest a point on a 0.15-radius circle at the ring's height.
        // Ties keep the lower index, and two guides may land on the same vertex.
        for(var ring=0;ring<4;ring++)
        for(var column=0;column<8;column++) {
            var angle=column*MathF.Tau/8;
            Vector3 target=new(center.X+MathF.Cos(angle)*.15f,
                rootY-ring*length/3,center.Z+MathF.Sin(angle)*.15f);
            var best=0;var bestScore=float.PositiveInfinity;
            for(var vertex=0;vertex<vertices.Length;vertex++) {
                var score=Vector3.DistanceSquared(vertices[vertex].Position,target);
                if(score<bestScore) { bestScore=score;best=vertex; }
            }
            guides[ring*8+column]=best;
        }
        return new() { Mesh=mesh,Bindings=bindings,GuideVertices=guides,Skin=new(mesh.FullSkinInfluences!,skeleton.Bones.Count),HeadJoint=head,SpineJoint=spine,HeadMin=minimum,HeadMax=maximum,PinnedCount=pinned };
    }

    /// <summary>
    /// Returns false and records FailureReason on argument, data or arithmetic errors, resetting
    /// the guide solver. Other exceptions propagate. Output arrays may be partly updated when it
    /// fails.
    /// </summary>
    public bool TryAdvance(float seconds,SkeletonAnimator animator,Matrix renderWorld) {
        var started=Stopwatch.GetTimestamp();
        // The GPU frame is invalidated before any work, so a failed advance never leaves a stale
        // frame marked ready.
        CachedGpuActive=false;_gpuFrame.Invalidate();
        try {
            // Rejects negative or non-finite time, and any transform whose scale is non-positive
            // or differs between axes by more than 0.001.
            if(!float.IsFinite(seconds)||seconds<0||!renderWorld.Decompose(out var scale,out var rotation,out var translation)||
                !HairGuideSolver.Finite(scale)||!HairGuideSolver.Finite(translation)||scale.X<=0||MathF.Abs(scale.X-scale.Y)>.001f||MathF.Abs(scale.X-scale.Z)>.001f) throw new ArgumentException("Hair requires finite time and a uniform model transform.");
            // The unscaled world frame: rotation plus translation divided by the scale. The solver
            // works there, and its offsets are brought back with the inverse through
            // TransformNormal, which drops translation.
            var worldRotation=Matrix.CreateFromQuaternion(rotation)*Matrix.CreateTranslation(translation/scale.X);
            var inverse=Matrix.Invert(worldRotation);
            EnsureCpuScratch();
            var mesh=_asset.Mesh;
            // Base matrices apply only to bones within the mesh's list; the rest use identity.
            for(var bone=0;bone<_bones.Length;bone++)
                _bones[bone]=mesh.InitialMatrix*animator.GetSkinMatrix(bone)*
                    (bone<mesh.BoneBaseMatrices.Count?mesh.BoneBaseMatrices[bone]:Matrix.Identity);
            for(var vertex=0;vertex<_targets.Length;vertex++)
                _asset.Skin.DeformVertex(mesh,vertex,_bones,out _targets[vertex],out _targetNormals[vertex]);
            for(var guide=0;guide<_guideTargets.Length;guide++)
                _guideTargets[guide]=Vector3.Transform(_targets[_asset.GuideVertices[guide]],worldRotation);
            var headTranslation=translation/scale.X;
            var jump=Vector3.Distance(headTranslation,_lastTranslation);
            // The threshold is max(0.1, seconds*20): 0.32 for a 16 ms frame, 0.1 for a 4 ms one.
            // It is never set on the first frame after a reset, because no previous transform
            // exists yet.
            var teleport=_hasTransform && (MathF.Abs(scale.X-_lastScale)>.001f || jump>MathF.Max(.1f,seconds*20));
            _time=(_time+Math.Min(seconds,.1f))%4000;
            if(Realtime && FailureReason==null) {
                // A slow sinusoidal wind with amplitude 0.35 on X and 0.2 on Z, using two
                // frequencies so the pattern does not repeat in step.
                var wind=new Vector3(MathF.Sin((float)_time*1.57f)*.35f,0,MathF.Cos((float)_time*2.13f)*.2f);
                _solver.Advance(seconds,_guideTargets,wind,teleport);
                for(var guide=0;guide<_guideOffsets.Length;guide++)
                    _guideOffsets[guide]=Vector3.TransformNormal(_solver.Offsets[guide],inverse);
            } else {
                // Cached offsets are sampled by time and animation name, then rotated by the head
                // bone; TransformNormal keeps its translation out of the offsets.
                HairCachedMotion.Sample(_time,animator.CurrentAnimation?.Name,_guideOffsets);
                for(var guide=0;guide<_guideOffsets.Length;guide++)
                    _guideOffsets[guide]=Vector3.TransformNormal(_guideOffsets[guide],_bones[_asset.HeadJoint]);
            }
            _lastTranslation=headTranslation;_lastScale=scale.X;_hasTransform=true;
            UpdateCapsules();
            MaxDisplacement=0;CollisionCorrections=0;
            // In realtime mode normals come from the mesh surface below; otherwise they come from
            // the analytic correction in the loop.
            var surfaceChange=Realtime && FailureReason==null;
            // The head bone's up axis stands in for the strand direction, falling back to world up
            // when it degenerates.
            var cachedAxis=Vector3.TransformNormal(Vector3.Up,_bones[_asset.HeadJoint]);
            cachedAxis=cachedAxis.LengthSquared()>1e-12f?Vector3.Normalize(cachedAxis):Vector3.Up;
            for(var vertex=0;vertex<_positions.Length;vertex++) {
                var binding=_asset.Bindings[vertex];
                if(binding.Freedom==0) {
                    _positions[vertex]=_targets[vertex];
                    _normals[vertex]=_targetNormals[vertex];
                    continue;
                }
                var along=Vector3.Lerp(_guideOffsets[binding.A],_guideOffsets[binding.B],binding.U);
                var across=Vector3.Lerp(_guideOffsets[binding.C],_guideOffsets[binding.D],binding.U);
                var offset=Vector3.Lerp(along,across,binding.V);
                var displacement=offset*binding.Freedom;
                if(!surfaceChange) {
                    var height=(across-along)*(binding.HeightDerivative*binding.Freedom)+offset*binding.FreedomDerivative;
                    var normal=_targetNormals[vertex];
                    var denominator=1f+Vector3.Dot(height,cachedAxis);
                    if(MathF.Abs(denominator)>.25f) normal-=cachedAxis*(Vector3.Dot(height,normal)/denominator);
                    _normals[vertex]=normal.LengthSquared()>1e-12f?Vector3.Normalize(normal):_targetNormals[vertex];
                }
                var position=_targets[vertex]+displacement;
                for(var iteration=0;iteration<2;iteration++)
                for(var capsule=0;capsule<_capsules.Length;capsule++)
                    position=ProjectAdditionalPenetration(position,_targets[vertex],_capsules[capsule]);
                _positions[vertex]=position;
                MaxDisplacement=MathF.Max(MaxDisplacement,Vector3.Distance(position,_targets[vertex]));
            }
            // Surface normals are computed for both the skinned and the displaced shape. Each
            // skinned normal is then rotated by the shortest-arc rotation between them, so
            // skinning detail is kept.
            if(surfaceChange) {
                _surface!.Recalculate(_targets,_targetNormals,_targetSurfaceNormals);
                _surface.Recalculate(_positions,_targetNormals,_normals);
            for(var vertex=0;vertex<_normals.Length;vertex++) {
                if(_asset.Bindings[vertex].Freedom==0) { _normals[vertex]=_targetNormals[vertex]; continue; }
                var from=_targetSurfaceNormals[vertex];
                var to=_normals[vertex];
                var cosine=Math.Clamp(Vector3.Dot(from,to),-1f,1f);
                // Near-equal normals need no rotation, and near-opposite ones give a degenerate
                // cross product, so both keep the skinned normal.
                if(cosine>.999999f || cosine<-.9999f) { _normals[vertex]=_targetNormals[vertex]; continue; }
                // A quaternion of (cross, 1+cos) normalised is the half-angle form of the rotation
                // from "from" to "to".
                Quaternion correction=new(Vector3.Cross(from,to),1+cosine);
                correction.Normalize();
                _normals[vertex]=Vector3.Normalize(Vector3.Transform(_targetNormals[vertex],correction));
            }
            }
            CpuVertexEvaluationCount+=_positions.Length;
            AdvanceMilliseconds=Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return true;
        } catch(Exception ex) when(ex is ArgumentException or InvalidDataException or ArithmeticException) {
            // FailureReason routes later frames to cached motion until Configure switches mode.
            FailureReason=ex.Message;_solver.Reset();
            AdvanceMilliseconds=Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return false;
        }
    }
    /// <summary>
    /// The head capsule runs vertically through the bounds center, with its radius min(0.45·width,
    /// 0.28·height) and its ends inset by that radius. For bounds 0.2 wide and 0.3 tall, the radius
    /// is min(0.09, 0.084) = 0.084. The shoulder and torso capsules are fixed offsets below the
    /// bounds in spine-bone space.
    /// </summary>
    private void UpdateCapsules() {
        var minimum=_asset.HeadMin;var maximum=_asset.HeadMax;
        Vector3 center=(minimum+maximum)/2;
        var headRadius=MathF.Min((maximum.X-minimum.X)*.45f,(maximum.Y-minimum.Y)*.28f);
        var head=_bones[_asset.HeadJoint];var spine=_bones[_asset.SpineJoint];
        _capsules[0]=(Vector3.Transform(new(center.X,minimum.Y+headRadius,center.Z),head),Vector3.Transform(new(center.X,maximum.Y-headRadius,center.Z),head),headRadius);
        _capsules[1]=(Vector3.Transform(new(-.17f,minimum.Y-.08f,.015f),spine),Vector3.Transform(new(.17f,minimum.Y-.08f,.015f),spine),.06f);
        _capsules[2]=(Vector3.Transform(new(0,minimum.Y-.4f,.025f),spine),Vector3.Transform(new(0,minimum.Y-.08f,.025f),spine),.13f);
    }
    /// <summary>
    /// Corrects only penetration deeper than the skinned target already has. The push direction
    /// runs from the capsule axis to the target, and the point may move inward along it only as far
    /// as the target's own clearance outside the surface. Example: radius 0.1, target 0.15 from the
    /// axis, so 0.05 is free; a point 0.08 inward is pushed back by 0.03.
    /// </summary>
    private Vector3 ProjectAdditionalPenetration(Vector3 point,Vector3 target,(Vector3 A,Vector3 B,float Radius) capsule) {
        var axis=capsule.B-capsule.A;var lengthSquared=axis.LengthSquared();
        var closestT=lengthSquared>1e-12f?Math.Clamp(Vector3.Dot(point-capsule.A,axis)/lengthSquared,0,1):0;
        var delta=point-(capsule.A+axis*closestT);
        if(delta.LengthSquared()>=capsule.Radius*capsule.Radius)
            return point;
        var targetT=lengthSquared>1e-12f?Math.Clamp(Vector3.Dot(target-capsule.A,axis)/lengthSquared,0,1):0;
        var normal=target-(capsule.A+axis*targetT);var length=normal.Length();
        // A target lying on the axis gives no direction, so the point snaps to the target.
        if(length<.0000001f) return target;
        normal/=length;
        var freeBelow=Math.Max(0,length-capsule.Radius);
        var depth=Vector3.Dot(point-target,normal);
        if(depth>=-freeBelow) return point;
        CollisionCorrections++;
        return point+normal*(-freeBelow-depth);
    }
    public object GetSnapshot() {
        var name=CachedGpuActive?(Realtime?"RealTimeGpuGuides":"CachedGpuSecondaryMotion"):
            (Realtime&&FailureReason==null?"RealTimeGuides":"CachedSecondaryMotion");
        // Reports 2 guides for a breast proxy and 32 otherwise. Displacement and correction counts
        // are null while the GPU path is active, since the CPU did not compute them. The fixed
        // step is 1/120 seconds.
        var failure=FailureReason;var guides=IsBreastProxy?2:32;var pinned=PinnedVertexCount;var vertices=VertexCount;var steps=SimulationSteps;var resets=ResetCount;var dt=0.008333334f;float? maximum=CachedGpuActive?null:MaxDisplacement;int? corrections=CachedGpuActive?null:CollisionCorrections;
        return new{State=name,FailureReason=failure,Guides=guides,Pinned=pinned,Vertices=vertices,Steps=steps,Resets=resets,FixedStep=dt,MaxPositionalDisplacement=maximum,CollisionCorrections=corrections,AdvanceMilliseconds,CachedGpuPreparations=CachedGpuPreparationCount,CpuVertexEvaluations=CpuVertexEvaluationCount,GuideVertexEvaluations=GuideVertexEvaluationCount,ScratchBytes=CpuScratchBytes,ResidentBytes=HairCachedMotion.ResidentBytes,HistoryIsolated=false};
    }
    public long SelectedCpuVertexEvaluationCount { get; private set; }
    /// <summary>
    /// Evaluates only the listed source vertices, writing into caller spans without using the
    /// scratch arrays. All inputs are checked before any output is written, and an empty selection
    /// returns before the statistics are reset.
    /// </summary>
    internal void EvaluateCachedGpuSelected(HairGpuFrame frame,ReadOnlySpan<int> sourceIndices,Span<Vector3> positions,Span<Vector3> normals) {
        if(!ReferenceEquals(frame,_gpuFrame) || !frame.IsReady) throw new InvalidOperationException("Foreign or expired hair snapshot.");
        if(positions.Length!=sourceIndices.Length || normals.Length!=sourceIndices.Length) throw new ArgumentException("Selected hair output must match the selected source count.");
        foreach(var source in sourceIndices)
            if((uint)source>=(uint)_asset.Bindings.Length) throw new ArgumentOutOfRangeException(nameof(sourceIndices),"Selected hair source index is out of range.");
        if(sourceIndices.IsEmpty)
            return;
        var mesh=_asset.Mesh;
        MaxDisplacement=0;
        CollisionCorrections=0;
        for(var output=0;output<sourceIndices.Length;output++) {
            var vertex=sourceIndices[output];
            // Each selected vertex is skinned on its own with the shared bones, so no prior
            // EnsureCpuScratch is needed.
            _asset.Skin.DeformVertex(mesh,vertex,_bones,out var bind,out var bindNormal);
            var binding=_asset.Bindings[vertex];
            if(binding.Freedom==0) {
                positions[output]=bind;normals[output]=bindNormal;continue;
            }
            var along=Vector3.Lerp(_guideOffsets[binding.A],_guideOffsets[binding.B],binding.U);
            var across=Vector3.Lerp(_guideOffsets[binding.C],_guideOffsets[binding.D],binding.U);
            var offset=Vector3.Lerp(along,across,binding.V);
            // Only the StrandUp form of the normal correction is used here, even when the asset
            // has gradients.
            var dx=(across-along)*(binding.HeightDerivative*binding.Freedom)+offset*binding.FreedomDerivative;
            var normal=bindNormal;
            var denominator=1f+Vector3.Dot(dx,frame.StrandUp);
            if(MathF.Abs(denominator)>.25f) normal-=frame.StrandUp*(Vector3.Dot(dx,normal)/denominator);
            normals[output]=normal.LengthSquared()>1e-12f?Vector3.Normalize(normal):bindNormal;
            var position=bind+offset*binding.Freedom;
            for(var iteration=0;iteration<2;iteration++)
                for(var capsule=0;capsule<_capsules.Length;capsule++)
                    position=ProjectAdditionalPenetration(position,bind,_capsules[capsule]);
            positions[output]=position;
            MaxDisplacement=MathF.Max(MaxDisplacement,Vector3.Distance(position,bind));
        }
        CpuVertexEvaluationCount+=sourceIndices.Length;
        SelectedCpuVertexEvaluationCount+=sourceIndices.Length;
        CachedGpuActive=false;
    }
    internal bool IsBreastProxy => _breastSolver!=null;
    internal string? BreastProfile => _asset.BreastProfile;
    public long GuideVertexEvaluationCount { get; private set; }
}

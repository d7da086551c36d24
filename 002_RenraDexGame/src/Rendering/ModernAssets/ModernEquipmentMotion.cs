/*
 * Drives secondary motion for equipment meshes attached to an animated body, choosing each frame
 * between live cloth simulation, baked per-clip vertex tracks, and a fallback with no output. A
 * shared budget caps how many items may simulate live and how many particles they may use in
 * total. Advance checks the animator against the bound body, then for each item decides if its
 * output is valid and if it may run live. Valid results are written into preallocated position and
 * normal arrays that each item's ModernPoseOverride exposes. Valid items' overrides are chained as
 * fallbacks, and the instance's Pose heads the chain.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.ModernAssets;

/// <summary>
/// Per-frame inputs: the distance gates live simulation at 15 m and all outputs at 35 m, and
/// together with HighQuality and the policy ids it decides if an item may simulate.
/// </summary>
public readonly record struct ModernEquipmentMotionContext(Core.Modern.ModernMotionMode Mode,Core.Modern.ModernMotionSubject Subject,uint EntityUid,uint OwnerUid,uint LocalUid,float DistanceMeters,bool HighQuality);

/// <summary>
/// Counts leases by owner object; the constructor allows at most 16 instances and 32768 particles.
/// </summary>
public sealed class ModernEquipmentMotionBudget
{
    private readonly Dictionary<object,int> _leases=[];
    private readonly int _maximumInstances,_maximumParticles;
    public int ActiveInstances=>_leases.Count;
    public int ActiveParticles{get;private set;}
    public ModernEquipmentMotionBudget(int maximumInstances,int maximumParticles){if(maximumInstances<0||maximumInstances>16||maximumParticles<0||maximumParticles>32768)throw new ArgumentOutOfRangeException();_maximumInstances=maximumInstances;_maximumParticles=maximumParticles;}
    /// <summary>
    /// Acquiring again for an owner that already holds a lease succeeds without charging it twice.
    /// Example: with a limit of 1000 and 900 in use, a request for 200 fails and changes nothing.
    /// </summary>
    internal bool Acquire(object owner,int particles){if(_leases.ContainsKey(owner))return true;if(_leases.Count>=_maximumInstances||particles>_maximumParticles-ActiveParticles)return false;_leases.Add(owner,particles);ActiveParticles+=particles;return true;}
    /// <summary>
    /// Returns the particle count that was charged at Acquire, so totals stay consistent even if
    /// the item's count differs now.
    /// </summary>
    internal void Release(object owner){if(_leases.Remove(owner,out var particles))ActiveParticles-=particles;}
}
internal sealed record ModernEquipmentMotionBinding(ModernEquipmentPackage Owner,ModernEquipmentMotionAsset.Lod Lod,IReadOnlyDictionary<LoadedMesh,LoadedMesh> RenderMeshes);

public sealed class ModernEquipmentMotionInstance:IDisposable
{
    /// <summary>
    /// Transition arrays are allocated only when a transition first snapshots this output, and hold
    /// the pose blended from.
    /// </summary>
    private sealed class Output{public required LoadedMesh Source;public required Vector3[] Positions,Normals;public required VertexPositionNormalTextureSkinned[] Scratch;public Vector3[]? TransitionPositions,TransitionNormals;}
    /// <summary>
    /// ReportedSteps and ReportedResets hold the simulator totals already added to the instance
    /// totals. FailedClip blocks live retries until a different clip plays.
    /// </summary>
    private sealed class Item{public required ModernEquipmentMotionBinding Binding;public required Output[] Outputs;public RenraDex.Game.Rendering.Cloth.LiveClothInstance? Live;public RenraDex.Game.Rendering.Cloth.AsyncLiveClothInstance? Async;public long ReportedSteps;public int ReportedResets;public bool Failed;public LoadedAnimation? FailedClip;public bool HasOutput,TransitionCompatible;public LoadedAnimation? LastClip;public long TransitionVersion;public Matrix LastWorld;public ModernPoseOverride Pose=new();}
    private readonly ModernEquipmentMotionBudget _budget;
    private readonly LoadedSkeleton _skeleton;
    private readonly HashSet<LoadedAnimation> _clips;
    /// <summary>
    /// Manifest-bound clips paired with their loop flag, used when a clip has no usable baked
    /// tracks.
    /// </summary>
    private readonly HashSet<(LoadedAnimation Clip,bool Loop)> _liveClips=[];
    private readonly Item[] _items;
    private readonly Action<ModernEquipmentMotionInstance> _release;
    private bool _disposed;
    public ModernPoseOverride Pose{get;}=new();
    public int LiveItemCount{get;private set;}
    public int BakedItemCount{get;private set;}
    public int FallbackItemCount{get;private set;}
    public long SimulationSteps{get;private set;}
    public int ResetCount{get;private set;}
    public double SimulationMilliseconds{get;private set;}
    internal ModernEquipmentMotionInstance(LoadedModel body,IReadOnlyList<ModernEquipmentMotionBinding> bindings,ModernEquipmentMotionBudget budget,Action<ModernEquipmentMotionInstance> release)
    {
        _budget=budget??throw new ArgumentNullException(nameof(budget));_skeleton=body.Skeleton;_clips=[.. body.Animations];_release=release;
        // Clips are matched to manifest bindings by name, so every body clip with that name is
        // added.
        var manifest=body.ModernManifest;if(manifest is not null)foreach(var binding in manifest.AllAnimationBindings)foreach(var clip in body.Animations.Where(c=>c.Name==binding.Clip))_liveClips.Add((clip,binding.Loop));
        _items=[.. bindings.Select(binding=>
            {
                // Only physics bindings whose mesh has a render target get an output. Scratch
                // starts as a copy of the source vertices so sampling can overwrite it.
                var item=new Item{Binding=binding,Outputs=[.. binding.Lod.Physics.Bindings.Where(b=>binding.RenderMeshes.ContainsKey(b.Mesh)).Select(b=>new Output{Source=b.Mesh,Positions=new Vector3[b.Vertices.Length],Normals=new Vector3[b.Vertices.Length],Scratch=[.. b.Mesh.SourceVertices]})]};
                foreach(var output in item.Outputs)item.Pose.Add(binding.RenderMeshes[output.Source],output.Positions,output.Normals);
                return item;
            }).Where(item=>item.Outputs.Length!=0)];
    }
    public void Advance(SkeletonAnimator animator,Matrix world,float deltaTime,float floorWorldY,Vector3 wind,ModernEquipmentMotionContext context)
    {
        ObjectDisposedException.ThrowIf(_disposed,this);if(!ReferenceEquals(animator.Skeleton,_skeleton)||animator.CurrentAnimation is not null&&!_clips.Contains(animator.CurrentAnimation))throw new InvalidDataException("Equipment motion requires the bound body's actual animator and clip.");
        if(!float.IsFinite(deltaTime)||deltaTime<0||!float.IsFinite(context.DistanceMeters)||context.DistanceMeters<0)throw new ArgumentException("Invalid equipment motion time/distance.");
        LiveItemCount=BakedItemCount=FallbackItemCount=0;SimulationMilliseconds=0;ModernPoseOverride? fallback=null;foreach(var item in _items){item.Binding.Owner.ThrowIfDisposed();var clip=animator.CurrentAnimation;
            // Baked tracks are compatible only if every track's loop flag matches the effective
            // looping, where the animator override beats the clip's own flag.
            var compatible=clip is not null&&item.Binding.Lod.Clips.TryGetValue(clip.Name,out var tracks)&&tracks.All(t=>t.Definition.Loop==(animator.LoopingOverride??clip.IsLooping));bool? authoritative=!compatible&&animator.CurrentAnimation is {} current&&_liveClips.Contains((current,animator.LoopingOverride??current.IsLooping));bool missingLoopCompatible=authoritative is true;
            var transition=animator.IsPoseTransitioning;
            if(transition)
            {
                // A new transition version snapshots the current output once, and only if the last
                // frame's output came from the clip being transitioned away from.
                if(item.TransitionVersion!=animator.PoseTransitionVersion)
                {
                    item.TransitionVersion=animator.PoseTransitionVersion;
                    item.TransitionCompatible=item.HasOutput&&(compatible||missingLoopCompatible)&&ReferenceEquals(item.LastClip,animator.PoseTransitionSourceAnimation);
                    if(item.TransitionCompatible)foreach(var output in item.Outputs)
                        {output.TransitionPositions??=new Vector3[output.Positions.Length];output.TransitionNormals??=new Vector3[output.Normals.Length];output.Positions.CopyTo(output.TransitionPositions,0);output.Normals.CopyTo(output.TransitionNormals,0);}
                }
                // During a transition compatibility can only be lost, for example when the world
                // matrix jumps.
                item.TransitionCompatible&=item.HasOutput&&(compatible||missingLoopCompatible)&&ContinuousWorld(item.LastWorld,world,deltaTime);
            }
            else item.TransitionCompatible=false;
            var outputsValid=!(context.DistanceMeters>35f||!(compatible||missingLoopCompatible)||transition&&!item.TransitionCompatible);
            if(item.Failed&&(compatible||missingLoopCompatible)&&!transition&&animator.CurrentAnimation is {} nextClip&&!ReferenceEquals(item.FailedClip,nextClip)){item.Failed=false;item.FailedClip=null;}
            // Live simulation may start whenever no transition is running. During a transition it
            // may only continue an existing simulator that has recorded at least one reset and, if
            // synchronous, stays within its time budget.
            var liveContinuable=!transition||item.Live is not null&&(item.Async is {} pending?pending.ResetCount>0:item.Live.ResetCount>0&&!item.Live.WouldExceedTimeBudget(deltaTime));
            var live=outputsValid&&!item.Failed&&context.HighQuality&&context.DistanceMeters<=15f&&
                liveContinuable&&RenraDex.Core.Modern.ModernSecondaryMotionPolicy.ShouldSimulate(context.Mode,context.Subject,context.EntityUid,context.OwnerUid,context.LocalUid)&&_budget.Acquire(item,item.Binding.Lod.Physics.ParticleCount);
            if(live)
            {
                // The async simulator is used only for bodies not synchronized with the body that
                // have a proxy with edge-capsule collision. Its Presentation then serves as Live.
                var async=!item.Binding.Lod.Physics.SynchronizeWithBody&&item.Binding.Lod.Physics.Proxies.Any(p=>p.SolverProfile.EdgeCapsuleCollision);
                if(async){item.Async??=new(item.Binding.Lod.Physics,item.Binding.Lod.Material,_skeleton);item.Live=item.Async.Presentation;}
                else item.Live??=new(item.Binding.Lod.Physics,item.Binding.Lod.Material);
                var stable=async?item.Async!.TryAdvance(deltaTime,animator,world,floorWorldY,wind):item.Live!.TryAdvance(deltaTime,animator,world,floorWorldY,wind);
                var steps=item.Async?.SimulationSteps??item.Live!.SimulationSteps;
                var resets=item.Async?.ResetCount??item.Live!.ResetCount;
                // Only the growth since the last report is added, so instance totals stay
                // cumulative across frames.
                SimulationSteps+=steps-item.ReportedSteps;ResetCount+=resets-item.ReportedResets;item.ReportedSteps=steps;item.ReportedResets=resets;
                SimulationMilliseconds+=item.Live!.SimulationMilliseconds+item.Live.TransferMilliseconds;
                if(stable)
                {
                    foreach(var output in item.Outputs)
                    {
                        if(!item.Live.Pose.TryGet(output.Source,out var pose))throw new InvalidDataException("Missing physical output.");
                        pose.Positions.CopyTo(output.Positions,0);pose.Normals.CopyTo(output.Normals,0);
                    }
                    LiveItemCount++;
                }
                else {item.Failed=true;item.FailedClip=animator.CurrentAnimation;live=false;}
            }
            if(!live)
            {
                // Leaving live mode frees the budget and discards the simulator, so a later return
                // starts counting steps from zero.
                _budget.Release(item);item.Async?.Dispose();item.Async=null;item.Live=null;item.ReportedSteps=0;item.ReportedResets=0;
                // Baked sampling needs compatible tracks. The loop-only manifest case has none and
                // ends in fallback.
                if(outputsValid&&compatible&&item.Binding.Lod.Clips.TryGetValue(animator.CurrentAnimation!.Name,out var clipTracks))
                {
                    foreach(var output in item.Outputs)
                    {
                        var track=clipTracks.Single(t=>ReferenceEquals(t.Mesh,output.Source));
                        if(track.Definition.Loop)track.Data.Sample(animator.AnimationTime,output.Scratch);else track.Data.SampleClamped(animator.AnimationTime,output.Scratch);
                        // Example: with weight 0.25 a position is 0.75 of the snapshot plus 0.25
                        // of the baked vertex. The snapshot arrays exist here because a transition
                        // only stays valid after a snapshot.
                        var blend=transition?animator.PoseTransitionWeight:1;
                        // A blended normal is renormalized unless it is near zero length, in which
                        // case the baked normal is used. Weight 0 keeps the snapshot normal.
                        for(var i=0;i<output.Scratch.Length;i++){var v=output.Scratch[i];output.Positions[i]=blend<1?Vector3.Lerp(output.TransitionPositions![i],v.Position,blend):v.Position;var mixedNormal=blend<1?Vector3.Lerp(output.TransitionNormals![i],v.Normal,blend):v.Normal;output.Normals[i]=blend>0&&blend<1&&mixedNormal.LengthSquared()>1e-12f?Vector3.Normalize(mixedNormal):blend==0?output.TransitionNormals![i]:v.Normal;}
                    }
                    BakedItemCount++;
                }else outputsValid=false;
            }
            // Each valid item's override falls back to the previous valid item, so the instance
            // Pose ends up pointing at the last valid one.
            item.HasOutput=outputsValid;item.LastClip=animator.CurrentAnimation;item.LastWorld=world;if(!outputsValid)FallbackItemCount++;else{item.Pose.UseFallback(fallback);fallback=item.Pose;}
        }Pose.UseFallback(fallback);
    }
    /// <summary>
    /// Accepts only uniform, positive, unchanged scale and a scale-normalized move of at most 3
    /// units. Moves above 0.1 units must also fit 20 units per second. Example: at dt=1/60 the
    /// limit is 400·dt² ≈ 0.111 squared, about 0.33 units.
    /// </summary>
    private static bool ContinuousWorld(Matrix previous,Matrix current,float deltaTime)
    {
        if(!previous.Decompose(out var pscale,out var _,out var ptranslation)||!current.Decompose(out var scale,out var _,out var translation)||!float.IsFinite(pscale.X)||!float.IsFinite(scale.X)||pscale.X<=0||scale.X<=0||MathF.Abs(pscale.X-scale.X)>0.001f||MathF.Abs(scale.X-scale.Y)>0.001f||MathF.Abs(scale.X-scale.Z)>0.001f)return false;
        var distance=Vector3.DistanceSquared(ptranslation/pscale.X,translation/scale.X);return float.IsFinite(distance)&&distance<=9f&&!(distance>0.01f&&distance>400*deltaTime*deltaTime);
    }
    /// <summary>
    /// Calling Dispose twice does nothing. It clears every fallback link before handing the
    /// instance to the release callback.
    /// </summary>
    public void Dispose()
    {
        if(_disposed)return;_disposed=true;foreach(var item in _items){_budget.Release(item);item.Async?.Dispose();item.Async=null;item.Live=null;item.Pose.UseFallback(null);}Pose.UseFallback(null);_release(this);
    }
}

/*
 * Drives the rigid hair chain for one equipment group and pushes its 32 offsets into one GPU frame
 * per bound mesh. The constructor adds those frames to the caller's mesh-to-frame dictionary, so
 * the renderer can look them up by mesh. Each call to Advance either publishes fresh offsets and
 * sets Active, or calls Reset, which clears the chain and invalidates every frame.
 */
using System.Collections.Generic;
using System.Linq;
using RenraDex.Game.Rendering.Hair;
using RenraDex.Game.Rendering.ModernAssets;
using Microsoft.Xna.Framework;
namespace RenraDex.Game.Rendering.SecondaryMotion;
internal sealed class RigidHairMotionInstance
{
    private readonly ModernEquipmentRigidGroup _group;
    private readonly RigidHairChain _chain;
    private readonly HairGpuFrame[] _frames;
    internal long GuideTransforms => _chain.GuideTransforms;
    internal int Resets => _chain.Resets;
    internal bool Active { get; private set; }
    internal object GetSnapshot() => new{Mode="secondary motion preparation",Active,GuideTransforms,Resets,Anchors=0,Offsets=_frames.Length,Truncated=false};
    /// <summary>
    /// Each bound mesh gets one frame with an identity matrix, marked RigidLocal. Dictionary.Add
    /// throws if a mesh already has a frame.
    /// </summary>
    internal RigidHairMotionInstance(RigidHairMotionAsset asset,ModernEquipmentRigidGroup group,Dictionary<LoadedMesh,HairGpuFrame> frames){_chain=new(asset.Guides,asset.Maximum);_group=group;_frames=asset.Bindings.Keys.Select(mesh=>new HairGpuFrame(null,mesh,[Matrix.Identity]){RigidLocal=true}).ToArray();foreach(var frame in _frames)frames.Add(frame.SourceMesh,frame);_=HairCachedMotion.ResidentBytes;}
    internal void Reset(){_chain.Reset();Active=false;foreach(var frame in _frames)frame.Invalidate();}
    internal void Advance(SkinnedModelRenderer renderer,SkeletonAnimator animator,Matrix metres,float seconds,bool live,bool enabled)
    {
        // The frames are published only when every bound mesh can use the rigid GPU surface path.
        // One unsupported mesh disables the whole group.
        bool ready=enabled;if(ready)foreach(var frame in _frames)if(!renderer.CanUseRigidSurfaceGpu(frame.SourceMesh)){ready=false;break;}
        if(!ready){Reset();return;}
        // The chain is stepped in the group's world transform. If it reports failure, everything
        // is reset rather than left holding stale offsets.
        Matrix transform=_group.GetWorldTransform(animator,metres);if(!_chain.Advance(seconds,transform,live,animator.CurrentAnimation?.Name)){Reset();return;}
        // Every frame receives the same 32 chain offsets, each padded with a zero, before it is
        // published.
        foreach(var frame in _frames){for(int i=0;i<32;i++)frame.Offsets[i]=new(_chain.Offsets[i],0);frame.Publish();}Active=true;
    }
}

/*
 * Builds the per-frame GPU data for hair or breast proxies without per-vertex CPU work. Both
 * internal entry points share one routine. That routine computes a bone palette, then takes guide
 * offsets from the breast solver, the realtime guide solver or recorded motion, then fills
 * capsules and publishes the frame. A validation or arithmetic failure stores FailureReason and
 * resets the solvers. A stored FailureReason stops the realtime path on later calls, which fall
 * back to recorded motion.
 */
using System.Diagnostics;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering.Hair;

public sealed partial class HairMotionInstance {
    /// <summary>
    /// Prepares this instance's GPU frame from recorded (or, when realtime, simulated) guide
    /// motion: bone palette, guide offsets and capsules only, no per-vertex CPU work.
    /// </summary>
    internal bool TryPrepareCachedGpu(float seconds,SkeletonAnimator animator,Matrix renderWorld,out HairGpuFrame frame)
        => TryPrepareGpu(seconds,animator,renderWorld,out frame);

    /// <summary>Same preparation for an authored surface binding (hair or breast proxy).</summary>
    internal bool TryPrepareSurfaceGpu(float seconds,SkeletonAnimator animator,Matrix renderWorld,out HairGpuFrame frame)
        => TryPrepareGpu(seconds,animator,renderWorld,out frame);

    private bool TryPrepareGpu(float seconds,SkeletonAnimator animator,Matrix renderWorld,out HairGpuFrame frame) {
        // Timing covers both the success and the failure path.
        var started=Stopwatch.GetTimestamp();
        frame=_gpuFrame;
        // The frame is invalidated first, so a failed call leaves it unpublished and
        // CachedGpuActive false.
        CachedGpuActive=false;_gpuFrame.Invalidate();
        try {
            // Scale must be uniform within 0.001; for example, (1,1,1.002) is rejected. A failed
            // Decompose also throws.
            if(!float.IsFinite(seconds)||seconds<0||!renderWorld.Decompose(out var scale,out var rotation,out var translation)||
                !HairGuideSolver.Finite(scale)||!HairGuideSolver.Finite(translation)||scale.X<=0||MathF.Abs(scale.X-scale.Y)>.001f||MathF.Abs(scale.X-scale.Z)>.001f) throw new ArgumentException("Hair requires finite time and a uniform model transform.");
            // Scale is removed by dividing translation by scale.X. For example, translation
            // (2,0,0) at scale 2 becomes (1,0,0).
            var worldRotation=Matrix.CreateFromQuaternion(rotation)*Matrix.CreateTranslation(translation/scale.X);
            var inverse=Matrix.Invert(worldRotation);
            var mesh=_asset.Mesh;
            for(var bone=0;bone<_bones.Length;bone++)
                _bones[bone]=mesh.InitialMatrix*animator.GetSkinMatrix(bone)*
                    (bone<mesh.BoneBaseMatrices.Count?mesh.BoneBaseMatrices[bone]:Matrix.Identity);
            var headTranslation=translation/scale.X;
            // Teleport applies only after a first transform. It needs a scale change or a jump
            // larger than max(0.1, seconds·20); at 1/60 s that threshold is about 0.33.
            var teleport=_hasTransform && (MathF.Abs(scale.X-_lastScale)>.001f || Vector3.Distance(headTranslation,_lastTranslation)>MathF.Max(.1f,seconds*20));
            // Each call adds at most 0.1 s, and the clock wraps at 4000.
            _time=(_time+Math.Min(seconds,.1f))%4000;
            var anchor=_bones[_asset.HeadJoint];
            // The offsets are cleared so entries no branch writes stay zero.
            Array.Clear(_guideOffsets);
            if(_breastSolver!=null) {
                // Both proxy centres ride the spine joint; the solver returns offsets in its local frame.
                var spineWorld=anchor*worldRotation;
                for(var i=0;i<_breastTargets.Length;i++) _breastTargets[i]=Vector3.Transform(_asset.ProxyCenters![i],spineWorld);
                _breastSolver.Advance(seconds,_breastTargets,Matrix.Invert(spineWorld),teleport);
                // Breast offsets come back in the spine frame and are rotated into bone space by
                // anchor.
                for(var i=0;i<_breastTargets.Length;i++) _guideOffsets[i]=Vector3.TransformNormal(_breastSolver.Offsets[i],anchor);
                GuideVertexEvaluationCount+=_breastTargets.Length;
            } else if(Realtime && FailureReason==null) {
                for(var guide=0;guide<_guideTargets.Length;guide++) {
                    _asset.Skin.DeformVertex(mesh,_asset.GuideVertices[guide],_bones,out var target,out _);
                    _guideTargets[guide]=Vector3.Transform(target,worldRotation);
                }
                GuideVertexEvaluationCount+=_guideTargets.Length;
                var wind=new Vector3(MathF.Sin((float)_time*1.57f)*.35f,0,MathF.Cos((float)_time*2.13f)*.2f);
                // The wind varies over time from _time.
                _solver.Advance(seconds,_guideTargets,wind,teleport);
                for(var guide=0;guide<_guideOffsets.Length;guide++)
                    _guideOffsets[guide]=Vector3.TransformNormal(_solver.Offsets[guide],inverse);
            } else {
                // Recorded offsets are sampled in anchor-local space and rotated by anchor.
                HairCachedMotion.Sample(_time,animator.CurrentAnimation?.Name,_guideOffsets);
                for(var guide=0;guide<_guideOffsets.Length;guide++)
                    _guideOffsets[guide]=Vector3.TransformNormal(_guideOffsets[guide],anchor);
            }
            // The transform is stored only after use, so the next call's teleport test compares
            // against this call.
            _lastTranslation=headTranslation;_lastScale=scale.X;_hasTransform=true;
            // Breast proxies have no head box: zero-radius capsules correct nothing.
            if(_breastSolver!=null) Array.Clear(_capsules); else UpdateCapsules();
            var axis=Vector3.TransformNormal(Vector3.Up,anchor);
            // A degenerate up axis falls back to world up.
            _gpuFrame.StrandUp=axis.LengthSquared()>1e-12f?Vector3.Normalize(axis):Vector3.Up;
            _gpuFrame.GradientTransform=anchor;
            for(var i=0;i<_guideOffsets.Length;i++) _gpuFrame.Offsets[i]=new(_guideOffsets[i],0);
            for(var i=0;i<_capsules.Length;i++) {
                _gpuFrame.CapsuleA[i]=new(_capsules[i].A,_capsules[i].Radius);
                _gpuFrame.CapsuleB[i]=new(_capsules[i].B,_capsules[i].Radius);
            }
            // The frame is published only after all of its fields are written.
            _gpuFrame.Publish();
            CachedGpuActive=true;CachedGpuPreparationCount++;
            AdvanceMilliseconds=Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return true;
        } catch(Exception ex) when(ex is ArgumentException or InvalidDataException or ArithmeticException) {
            // Only these exception types are caught; any other exception propagates without
            // setting FailureReason.
            FailureReason=ex.Message;_solver.Reset();_breastSolver?.Reset();
            AdvanceMilliseconds=Stopwatch.GetElapsedTime(started).TotalMilliseconds;
            return false;
        }
    }
}

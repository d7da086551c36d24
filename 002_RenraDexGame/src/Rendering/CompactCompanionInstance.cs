/*
 * Evaluates one attached compact asset per playback. Each Prepare samples the cached source pose
 * for the input meshes and may substitute GPU-evaluated hair for one input. It then runs the
 * dependency graph per mesh and copies the results into the render views. All buffers are sized
 * once in the constructor and reused each frame. The returned pose points either at the graph
 * output arrays directly or, for mapped views, at per-view arrays refilled through the map.
 * BeforeClipChange starts a short crossfade that Advance moves forward and Sample applies.
 */
using RenraDex.Game.Rendering.Compact;
using RenraDex.Game.Rendering.Hair;
using Microsoft.Xna.Framework;

namespace RenraDex.Game.Rendering;

internal sealed class CompactCompanionInstance
{
    private static readonly Func<Vector2, Vector2> IdentityUV = static uv => uv;
    private readonly CompactCompanionAsset _asset;
    private readonly CompactDependencyEvaluator _evaluator;
    private readonly VertexCachePoseBuffer _cache;
    private readonly Vector3[][] _inputP, _inputN, _outputP, _outputN;
    private readonly Vector2[][] _outputUV;
    private readonly ModernPoseOverride _outputPose = new();
    /// <summary>
    /// One entry per mapped render view: the graph mesh it reads, its map, and the arrays Prepare
    /// refills each frame.
    /// </summary>
    private readonly List<(int Graph, int[] Map, Vector3[] P, Vector3[] N)> _mappedOutputs = [];
    private ModernPoseOverride? _selectedHair;
    private Vector3[]? _rawHairP, _rawHairN;
    private int _selectedHairIndex = -1;
    /// <summary>
    /// Frame and publication serial last evaluated for hair, so repeated draws of the same
    /// publication skip re-evaluation.
    /// </summary>
    private HairGpuFrame? _hairPublicationFrame;
    private long _hairPublication = -1;
    private readonly long _poseBytes;
    private float _duration, _elapsed;
    private long _evaluations, _evaluatedInputs, _evaluatedHair;

    internal CompactCompanionInstance(CompactCompanionAsset asset)
    {
        _asset = asset;
        _evaluator = asset.Graph.CreateEvaluator();
        // Throws when the model has no vertex cache.
        _cache = (asset.Model.VertexCache ?? throw new InvalidDataException("Compact source cache missing."))
            .CreatePoseBuffer(asset.Inputs);
        int count = asset.Inputs.Count;
        _inputP = new Vector3[count][]; _inputN = new Vector3[count][]; _outputP = new Vector3[count][]; _outputN = new Vector3[count][]; _outputUV = new Vector2[count][];
        for (int i = 0; i < count; i++)
        {
            int input = asset.Inputs[i].SourceVertices!.Length, output = asset.Graph.Meshes[i].RenderVertexCount;
            _inputP[i] = new Vector3[input]; _inputN[i] = new Vector3[input];
            _outputP[i] = new Vector3[output]; _outputN[i] = new Vector3[output]; _outputUV[i] = new Vector2[output];
            // Estimate of 24 bytes per input vertex (two Vector3) and 32 per output vertex (adds a
            // Vector2 UV); 1000 inputs and 800 outputs give 24000 + 25600 = 49600.
            _poseBytes += input * 24L + output * 32L;
        }
        foreach (var binding in asset.RenderBindings)
            if (binding.Map is null) _outputPose.Add(binding.Mesh, _outputP[binding.GraphIndex], _outputN[binding.GraphIndex]);
            else
            {
                var p = new Vector3[binding.Map.Length]; var n = new Vector3[p.Length];
                _mappedOutputs.Add((binding.GraphIndex, binding.Map, p, n));
                _outputPose.Add(binding.Mesh, p, n);
                _poseBytes += p.Length * 24L;
            }
        _poseBytes += _evaluator.ScratchBytes;
    }

    internal CompactPoseDiagnostics Snapshot =>
        new(_asset.InputVertexCount, _asset.OutputVertexCount, _cache.ResidentBytes,
            _poseBytes + (_rawHairP?.Length ?? 0) * 24L, _evaluations, _evaluatedInputs, _evaluatedHair);

    /// <summary>
    /// Elapsed never exceeds the duration, and nothing advances when no blend is active.
    /// </summary>
    internal void Advance(float seconds) { if (_duration > 0) _elapsed = MathF.Min(_duration, _elapsed + seconds); }

    internal void BeforeClipChange(SkeletonAnimator animator, bool blend, bool restart)
    {
        // Samples the outgoing pose first, then captures it, passing the cache as its own capture
        // source, to serve as the blend start.
        if (blend) { Sample(animator); _cache.CaptureFrom(_cache); }
        // The blend lasts 0.12 s on a restart and 0.18 s otherwise; with no blend the duration is
        // zero.
        _elapsed = 0; _duration = blend ? (restart ? 0.12f : 0.18f) : 0;
    }

    private ModernPoseOverride Sample(SkeletonAnimator animator)
    {
        var clip = animator.CurrentAnimation;
        if (clip is not null) _cache.Sample(clip.Name, animator.AnimationTime);
        // The blend weight is elapsed/duration clamped to 0..1, e.g. 0.06 of 0.18 gives 0.333;
        // once the animator stops transitioning the blend state is cleared.
        if (_duration > 0 && animator.IsPoseTransitioning) _cache.BlendFromSnapshot(Math.Clamp(_elapsed / _duration, 0f, 1f));
        else _duration = _elapsed = 0;
        return _cache.Pose;
    }

    internal ModernPoseOverride Prepare(LiveCompanionAnimator playback, Matrix world)
    {
        // Bindings were validated against this exact list, compared by reference, so any other
        // layout is rejected.
        if (!ReferenceEquals(playback.SelectedMeshes, _asset.Outputs))
            throw new InvalidOperationException("Compact render layout changed after attachment.");
        playback.PreparePoseForDraw();
        var source = Sample(playback.Animator);
        var hairOverride = playback.PrepareHairPoseForDrawGpu(source, world, allowGpu: true);
        var frame = playback.PreparedHairGpuFrame;
        if (frame?.IsReady == true && playback.Hair is not null)
        {
            for (int i = 0; i < _asset.Inputs.Count; i++)
            {
                var input = _asset.Inputs[i];
                // The first input matching the hair frame is selected, and its hair buffers are
                // allocated once.
                if (!frame.Matches(input)) continue;
                if (_selectedHair is null)
                {
                    _rawHairP = new Vector3[_inputP[i].Length]; _rawHairN = new Vector3[_inputP[i].Length];
                    _selectedHair = new ModernPoseOverride(); _selectedHairIndex = i;
                    _selectedHair.Add(input, _rawHairP, _rawHairN);
                }
                // A later frame matching a different input throws.
                if (_selectedHairIndex != i)
                    throw new InvalidDataException("Hair dependency identity changed.");
                if (!ReferenceEquals(_hairPublicationFrame, frame) || _hairPublication != frame.PublicationSerial)
                {
                    playback.Hair.EvaluateCachedGpuSelected(frame, input.LodSourceVertexIndices.AsSpan(), _rawHairP, _rawHairN);
                    _hairPublicationFrame = frame; _hairPublication = frame.PublicationSerial; _evaluatedHair += _inputP[i].Length;
                }
                // The sampled source pose is set as the fallback on the hair override.
                _selectedHair.UseFallback(source);
                hairOverride = _selectedHair;
                break;
            }
        }
        using (var pose = ModernPoseGeometryScope.BeginSelected(_asset.Model, _asset.Inputs, playback.Animator,
            IdentityUV, null, hairOverride))
        {
            for (int i = 0; i < _asset.Inputs.Count; i++)
            {
                var sourcePose = _asset.Inputs[i].SharedModernPose;
                // Positions and normals are copied out while the geometry scope is still open.
                for (int v = 0; v < sourcePose.VertexCount; v++) { _inputP[i][v] = sourcePose.Vertices[v].Position; _inputN[i][v] = sourcePose.Vertices[v].Normal; }
                // The graph reads input mesh i with its constant UVs and writes mesh i's output
                // arrays.
                _evaluator.EvaluateMesh(i, _inputP[i], _inputN[i], _asset.InputUV[i], _outputP[i], _outputN[i], _outputUV[i]);
            }
        }
        foreach (var (graph, map, p, n) in _mappedOutputs)
            for (int i = 0; i < map.Length; i++) { p[i] = _outputP[graph][map[i]]; n[i] = _outputN[graph][map[i]]; }
        _evaluations++; _evaluatedInputs += _asset.InputVertexCount;
        return _outputPose;
    }
}

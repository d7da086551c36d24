/*
 * Measures a scene's frame rate once: the first warmupFrames calls are ignored, the next
 * sampleFrames deltas are added up, and the average is that count divided by the total seconds,
 * checked against the threshold, logged and then fixed. For example, with the defaults, ten
 * sampled frames that take 0.5 s give 20 FPS, which is under 28, so IsLowFps is set.
 */
using RenraDex.Core;

namespace RenraDex.Game.UI;

public class LowFpsDetector
{
    private readonly int _warmupFrames;
    private readonly int _sampleFrames;
    private readonly float _fpsThreshold;
    private readonly string _sceneName;
    private int _totalFrames;
    private int _sampleCount;
    private float _sampleTime;

    public bool SamplingComplete { get; private set; }
    public bool IsLowFps { get; private set; }
    public float AverageFps { get; private set; }

    public LowFpsDetector(int warmupFrames = 5, int sampleFrames = 10, float fpsThreshold = 28f, string sceneName = "")
    {
        _warmupFrames = warmupFrames;
        _sampleFrames = sampleFrames;
        _fpsThreshold = fpsThreshold;
        _sceneName = sceneName;
    }

    public void Sample(float deltaSeconds)
    {
        if (SamplingComplete) return;
        _totalFrames++;

        if (_totalFrames <= _warmupFrames) return; // Skip warmup

        _sampleCount++;
        _sampleTime += deltaSeconds;

        if (_sampleCount >= _sampleFrames)
        {
            // If the summed deltas are zero, this float division gives infinity, which is never
            // below the threshold.
            AverageFps = _sampleCount / _sampleTime;
            IsLowFps = AverageFps < _fpsThreshold;
            SamplingComplete = true;
            LogFile.Write($"[LowFpsDetector:{_sceneName}] RESULT: skipped {_warmupFrames} warmup, sampled {_sampleCount} frames in {_sampleTime:F2}s, avg {AverageFps:F1} FPS → {(IsLowFps ? "LOW — enabling static mode" : "OK")}");
        }
    }
}

/*
 * Fades a gain from its current level to a target clamped to 0..1 over a set time; Begin starts a
 * fade from the present Gain, and each Update advances it.
 */
namespace RenraDex.Game.Audio;

public sealed class MusicFade
{
    private float _start;
    private float _target;
    private float _duration;
    private float _elapsed;

    public float Gain { get; private set; }

    public bool IsComplete => _elapsed >= _duration;

    public void Begin(float target, float duration)
    {
        _start = Gain;
        _target = Math.Clamp(target, 0f, 1f);
        _duration = Math.Max(0f, duration);
        _elapsed = 0f;

        // With zero duration, IsComplete is already true and Update returns early, so the target
        // is applied here.
        if (_duration == 0f)
            Gain = _target;
    }

    public void Update(float deltaTime)
    {
        if (IsComplete) return;

        _elapsed = Math.Min(_duration, _elapsed + Math.Max(0f, deltaTime));
        float t = _duration <= 0f ? 1f : _elapsed / _duration;
        // Smoothstep easing: t = 0.25 gives 0.15625, and t = 0.5 gives 0.5.
        float eased = t * t * (3f - 2f * t);
        Gain = _start + ((_target - _start) * eased);
    }
}

/*
 * Precomputes three four-second hair offset loops for 32 points by running HairGuideSolver under
 * periodic synthetic velocity, then plays them back by animation state, blending linearly between
 * neighbouring samples; the loops are built once, when the class is first used.
 */
namespace RenraDex.Game.Rendering.Hair;

using Microsoft.Xna.Framework;

/// <summary>4 s deterministic local loops, interpolated between samples.</summary>
internal static class HairCachedMotion
{
    private static Vector3[][] Build()
    {
        const int Samples = 120;
        var loops = new Vector3[3][];
        var bank = new Vector3[32];
        for (int ring = 0; ring < 4; ring++)
        {
            for (int i = 0; i < 8; i++)
            {
                float a = MathHelper.TwoPi * i / 8;
                bank[ring * 8 + i] = new(MathF.Cos(a) * .15f, 1.67f - ring * .18f, MathF.Sin(a) * .15f);
            }
        }
        for (int l = 0; l < loops.Length; l++)
        {
            var solver = new HairGuideSolver();
            loops[l] = new Vector3[Samples * 32];
            float amp = l == 0 ? .45f : l == 1 ? 1.3f : 2.2f;
            // 600 steps of 1/30 s span 20 s, but only steps 480–599 are stored: one full 120-step
            // phase cycle, and since 480 % 120 = 0, stored sample 0 falls at phase 0.
            for (int t = 0; t < 600; t++)
            {
                float phase = t % Samples * MathHelper.TwoPi / Samples;
                var vel = new Vector3(MathF.Sin(phase) * amp, 0, MathF.Cos(phase * 2) * amp * .45f);
                solver.Advance(1f / 30, bank, vel, false);
                if (t >= 480) solver.Offsets.CopyTo(loops[l].AsSpan((t - 480) * 32));
            }
        }
        return loops;
    }
    private static readonly Vector3[][] Loops = Build();
    private const int Samples = 120;
    public static long ResidentBytes => checked((long)Loops.Length * Samples * 32 * sizeof(float) * 3);
    public static void Sample(double seconds, string state, Span<Vector3> destination)
    {
        int index = state == "Run" ? 2 : state == "Walk" ? 1 : 0;
        // Example: 5.05 s wraps to 1.05 s, giving cycle 31.5, so samples 31 and 32 are blended at
        // t = 0.5; after sample 119 the next index wraps to 0.
        double cycle = seconds % 4.0 * Samples / 4.0;
        int a = (int)cycle, b = (a + 1) % Samples;
        float t = (float)(cycle - a);
        for (int i = 0; i < 32; i++)
            destination[i] = Vector3.Lerp(Loops[index][a * 32 + i], Loops[index][b * 32 + i], t);
    }
}

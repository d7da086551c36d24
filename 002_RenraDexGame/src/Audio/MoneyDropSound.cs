namespace RenraDex.Game.Audio;

/// <summary>
/// Amount-weighted money-pickup sound selection.
///
/// The amount falls into one of six brackets:
///   &lt;100 -> 0 | &lt;399 -> 1 | &lt;5099 -> 2 | &lt;8099 -> 3 | &lt;12099 -> 4 | otherwise 5
/// Brackets 0-4 play Sell.wav, bracket 5 plays DropMoney.wav.
/// Volume = 0.5 + bracket*0.06, pitch = 0.16 - bracket*0.06 + (variation-0.5)*0.06.
/// </summary>
public static class MoneyDropSound
{
    /// <summary>Resolves the cue for a money pickup; <paramref name="variation"/> is the per-pickup [0,1] draw.</summary>
    public static (string File, float Volume, float Pitch) Select(uint amount, float variation)
    {
        // The ranges are half-open, so 399 already falls in bracket 2 and 12099 in bracket 5.
        int bracket = amount < 100 ? 0
            : amount < 399 ? 1
            : amount < 5099 ? 2
            : amount < 8099 ? 3
            : amount < 12099 ? 4
            : 5;

        string file = bracket < 5 ? "Sell.wav" : "DropMoney.wav";
        // Volume rises from 0.5 at bracket 0 to 0.8 at bracket 5.
        float volume = 0.5f + (bracket * 0.06f);
        // Variation is centred on 0.5, so it shifts pitch by at most ±0.03; for example bracket 2
        // with variation 1 gives 0.16 - 0.12 + 0.03 = 0.07.
        float pitch = 0.16f - (bracket * 0.06f) + ((Math.Clamp(variation, 0f, 1f) - 0.5f) * 0.06f);
        return (file, volume, pitch);
    }
}

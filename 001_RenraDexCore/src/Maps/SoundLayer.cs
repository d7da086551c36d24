/*
 * Describes sound regions as JSON-bound data: SoundLayer holds the list of SoundRegion entries,
 * and the JsonPropertyName attributes map each snake_case key to its property. Property
 * initializers supply the value used whenever a key is absent from the JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RenraDex.Core.Maps;

/// <summary>
/// Wrapper for sound region JSON array (snake_case field names).
/// </summary>
public class SoundLayer
{
    /// <summary>
    /// Starts as an empty list, so JSON without a "regions" key yields no regions rather than null.
    /// </summary>
    [JsonPropertyName("regions")]
    public List<SoundRegion> Regions { get; set; } = new();
}

/// <summary>
/// A single sound region entry.
/// </summary>
public class SoundRegion
{
    [JsonPropertyName("x")]
    public int X { get; set; }

    [JsonPropertyName("y")]
    public int Y { get; set; }

    [JsonPropertyName("sound_id")]
    public string SoundId { get; set; } = "";

    /// <summary>
    /// Loop defaults to true, Radius to 10, InnerRadius to 5 and Volume to 1; the other numeric
    /// fields fall back to zero.
    /// </summary>
    [JsonPropertyName("loop")]
    public bool Loop { get; set; } = true;

    [JsonPropertyName("pitch")]
    public float Pitch { get; set; }

    [JsonPropertyName("delay")]
    public float Delay { get; set; }

    [JsonPropertyName("delay_variation")]
    public float DelayVariation { get; set; }

    [JsonPropertyName("interval")]
    public float Interval { get; set; }

    [JsonPropertyName("interval_variation")]
    public float IntervalVariation { get; set; }

    [JsonPropertyName("radius")]
    public int Radius { get; set; } = 10;

    [JsonPropertyName("inner_radius")]
    public int InnerRadius { get; set; } = 5;

    [JsonPropertyName("volume")]
    public float Volume { get; set; } = 1f;

    [JsonPropertyName("category")]
    public SoundCategory Category { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }
}

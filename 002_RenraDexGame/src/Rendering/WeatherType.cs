namespace RenraDex.Game.Rendering
{
    public enum WeatherType
    {
        /// <summary>
        /// Sunset, Sunrise and Night have different numbers here than in TimeOfDay (Night is 11
        /// here and 3 there). Casting between the two enums does not map names.
        /// </summary>
        None,
        Rain,
        Snow,
        Wind,
        Leaves,
        Sandstorm,
        Thunderstorm,
        HeavyRain,
        Sunset,
        Sunrise,
        Cloudy,
        Night,
        /// <summary>Light map tints read from the server's map colour: day and sunrise.</summary>
        TimeTintDay,
        TimeTintSunrise
    }
}

namespace RenraDex.Core.Maps;

/// <summary>
/// Zero means no background at all.
/// </summary>
public enum BackgroundType
{
    None = 0,
    SolidColor = 1,
    Image = 2,
    Parallax = 3,
    Animated = 4,
    /// <summary>The renderer's name for <see cref="Parallax"/>: a second image background.</summary>
    Image2 = Parallax,
    /// <summary>The renderer's name for <see cref="Animated"/>.</summary>
    AnimatedImage = Animated
}

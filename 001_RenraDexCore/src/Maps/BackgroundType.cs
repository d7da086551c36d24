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
    Animated = 4
}

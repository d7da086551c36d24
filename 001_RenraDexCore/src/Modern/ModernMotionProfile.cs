namespace RenraDex.Core.Modern;

/// <summary>
/// Automatic is the default value.
/// </summary>
public enum ModernMotionMode
{
    Automatic,
    PreBaked
}

/// <summary>
/// Other is the default value.
/// </summary>
public enum ModernMotionSubject
{
    Other,
    Avatar,
    Companion
}

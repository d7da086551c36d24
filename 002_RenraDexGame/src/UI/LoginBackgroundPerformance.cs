namespace RenraDex.Game.UI;

/// <summary>
/// Rules for the login background quality setting.
/// </summary>
public static class LoginBackgroundPerformance
{
    /// <summary>
    /// The stored selection when it names a quality; a value off the list (an old or hand-edited
    /// settings file) reads as Auto.
    /// </summary>
    public static LoginBackgroundQuality NormalizeSelection(LoginBackgroundQuality selection)
        => Enum.IsDefined(selection) ? selection : LoginBackgroundQuality.Auto;
}

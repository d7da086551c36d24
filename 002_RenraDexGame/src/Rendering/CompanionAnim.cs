namespace RenraDex.Game.Rendering
{
    /// <summary>Semantic animations shared by legacy models, skeletal actions and pets.</summary>
#pragma warning disable
    public enum CompanionAnim
    {
        /// <summary>
        /// Values run 0 to 7 and do not line up with AnimationType, where Idle is 1. A cast between
        /// the two does not map names.
        /// </summary>
        Idle,
        Walk,
        Jump,
        Attack,
        Hurt,
        Speak,
        Sit,
        Die
    }
}

/*
 * Exception type whose message reports a rejected cloth contact.
 */
namespace RenraDex.Game.Rendering.Cloth;

internal sealed class ClothContactRejectedException : InvalidOperationException
{
    internal ClothContactRejectedException(string message)
        : base(message)
    {
    }
}

using System.Threading;

namespace RenraDex.Game.Rendering.ModernAssets
{
    internal interface IModernPlayerCatalogReader
    {
        byte[] Read(string path, long maximum, CancellationToken token);
        void Validate();
    }

    public enum ModernPlayerBootstrapDrawResult
    {
        Drawn,
        NotReady,
        UnsupportedBody,
        UnsupportedAction
    }

    public enum ModernPlayerBootstrapState
    {
        /// <summary>
        /// NotStarted is 0, so a default state value means preparation has not begun.
        /// </summary>
        NotStarted,
        Preparing,
        Ready,
        Failed,
        Canceled,
        Disposed
    }
}

using Microsoft.Xna.Framework;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Color = Microsoft.Xna.Framework.Color;

namespace RenraDex.Game.UI;

public static partial class UiIcons
{
    /// <summary>
    /// Decodes the icon masters of a theme's icon folder: one PNG per icon, named after any of its
    /// names in lower case ("lock.png"), scaled to the 128px master and premultiplied. Icons with
    /// no file are left out and stay un-drawn.
    /// </summary>
    public static Dictionary<UiIcon, Color[]> PrepareMasters(string directory, CancellationToken token)
    {
        var masters = new Dictionary<UiIcon, Color[]>();
        if (!Directory.Exists(directory))
            return masters;
        // Several names share one glyph, so the first of its names with a file wins.
        foreach (var name in Enum.GetNames<UiIcon>())
        {
            token.ThrowIfCancellationRequested();
            var icon = Enum.Parse<UiIcon>(name);
            var path = Path.Combine(directory, name.ToLowerInvariant() + ".png");
            if (masters.ContainsKey(icon) || !File.Exists(path))
                continue;
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
            const int size = Library.MasterSize;
            if (image.Width != size || image.Height != size)
                image.Mutate(x => x.Resize(size, size));
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var p = image[x, y];
                    pixels[y * size + x] = Color.FromNonPremultiplied(p.R, p.G, p.B, p.A);
                }
            masters[icon] = pixels;
        }
        return masters;
    }
}

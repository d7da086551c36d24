using System.Reflection;
using System.Text.Json;
using RenraDex.Core;
using RenraDex.Game.Rendering.Cloth;

namespace RenraDex.Game.UI;

/// <summary>
/// The player's graphics, audio and gameplay preferences. Every mutable public static field is
/// persisted under its own name in Content/config/performance.json beside the executable.
/// </summary>
public static class PerformanceSettings
{
    private static string _directory = Path.Combine(AppContext.BaseDirectory, "Content", "config");

    /// <summary>Frame cap choices of the options window; 0 is unlimited.</summary>
    public static readonly int[] FpsOptions = { 30, 60, 120, 144, 0 };
    /// <summary>Draw distance choices, in tiles from the local player.</summary>
    public static readonly int[] RenderDistanceOptions = { 12, 18, 24, 32 };
    /// <summary>Labels of <see cref="RenderDistanceOptions"/>, index for index.</summary>
    public static readonly string[] RenderDistanceLabels = { "Near", "Medium", "Far", "Very Far" };
    /// <summary>Entity draw limit choices; 0 is unlimited.</summary>
    public static readonly int[] EntityDrawLimitOptions = { 0, 50, 100, 200 };
    /// <summary>Texture quality names; their count is the number of qualities.</summary>
    public static readonly string[] TextureQualityLabels = { "Low", "Medium", "High" };
    /// <summary>Render scale factors, chosen by <see cref="RenderScaleIndex"/>.</summary>
    public static readonly float[] RenderScaleOptions = { 1f, 1.25f, 1.5f, 2f };
    /// <summary>Labels of <see cref="RenderScaleOptions"/>.</summary>
    public static readonly string[] RenderScaleLabels = { "100%", "125%", "150%", "200%" };

    /// <summary>Frame cap; 0 is unlimited.</summary>
    public static int TargetFps = 60;
    /// <summary>Whether the window runs fullscreen.</summary>
    public static bool Fullscreen;
    /// <summary>Draw distance in tiles.</summary>
    public static int RenderDistance = 18;
    /// <summary>Most entities drawn at once; 0 is unlimited.</summary>
    public static int EntityDrawLimit;
    /// <summary>Index into <see cref="TextureQualityLabels"/>.</summary>
    public static int TextureQuality = 2;
    /// <summary>Index into <see cref="RenderScaleOptions"/>; read at launch.</summary>
    public static int RenderScaleIndex;
    /// <summary>How companions' cloth is simulated.</summary>
    public static CompanionClothMode CompanionCloth;
    /// <summary>Login background quality (Auto picks one).</summary>
    public static LoginBackgroundQuality LoginBackgroundQuality;

    /// <summary>Effect toggles.</summary>
    public static bool EnableShadows = true;
    /// <summary>Bloom post effect.</summary>
    public static bool EnableBloom = true;
    /// <summary>Other post-processing passes.</summary>
    public static bool EnablePostProcessing = true;
    /// <summary>Weather effects.</summary>
    public static bool EnableWeather = true;
    /// <summary>Dust particles.</summary>
    public static bool EnableDustParticles = true;
    /// <summary>Combat effects.</summary>
    public static bool EnableCombatEffects = true;
    /// <summary>Weapon trails and glows.</summary>
    public static bool EnableWeaponEffects = true;
    /// <summary>Sky shader.</summary>
    public static bool EnableSkyShader = true;
    /// <summary>Map covers.</summary>
    public static bool EnableCovers = true;
    /// <summary>Composed map covers.</summary>
    public static bool EnableComposedCovers = true;
    /// <summary>Animated HUD elements.</summary>
    public static bool EnableAnimatedUI = true;
    /// <summary>Static dialog portraits.</summary>
    public static bool EnableStaticPortraits = true;
    /// <summary>Prefer the legacy character models over the modern ones.</summary>
    public static bool PreferLegacyModels;
    /// <summary>Draw simulated NPCs.</summary>
    public static bool UseSimulatedNpcs = true;
    /// <summary>VRAM budget of the simulated NPCs, in MB.</summary>
    public static int SimulatedNpcVramBudgetMb = 256;
    /// <summary>VRAM budget of the companion billboards, in MB.</summary>
    public static int CompanionVramBudgetMb = 256;

    /// <summary>Voice chat consent: 0 not asked yet, 1 given, 2 refused.</summary>
    public static int VoiceChatConsent;
    /// <summary>Voice-over volume, 0 to 1.</summary>
    public static float VoiceOverVolume = 1f;
    /// <summary>Item types the player marked as important loot.</summary>
    public static HashSet<uint> HighlightedLootTypes = new();

    /// <summary>The render scale in force, taken from <see cref="RenderScaleIndex"/> at load.</summary>
    public static float RenderScaleFloat { get; private set; } = 1f;

    private static IEnumerable<FieldInfo> Persisted => typeof(PerformanceSettings)
        .GetFields(BindingFlags.Static | BindingFlags.Public)
        .Where(f => !f.IsInitOnly);

    /// <summary>Loads performance.json from the directory (the default one when null).</summary>
    public static void Load(string? directory = null)
    {
        if (!string.IsNullOrEmpty(directory)) _directory = directory;
        var path = Path.Combine(_directory, "performance.json");
        try
        {
            if (File.Exists(path))
            {
                using var document = JsonDocument.Parse(File.ReadAllBytes(path));
                foreach (var field in Persisted)
                    if (document.RootElement.TryGetProperty(field.Name, out var value))
                        field.SetValue(null, value.Deserialize(field.FieldType));
            }
        }
        catch (Exception ex)
        {
            LogFile.Write("[PerformanceSettings] Load failed: " + ex.Message);
        }
        if (RenderScaleIndex < 0 || RenderScaleIndex >= RenderScaleOptions.Length) RenderScaleIndex = 0;
        if (TextureQuality < 0 || TextureQuality >= TextureQualityLabels.Length) TextureQuality = 0;
        HighlightedLootTypes ??= new();
        RenderScaleFloat = RenderScaleOptions[RenderScaleIndex];
    }

    /// <summary>Writes every setting to performance.json.</summary>
    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(_directory);
            var values = Persisted.ToDictionary(f => f.Name, f => f.GetValue(null));
            File.WriteAllText(Path.Combine(_directory, "performance.json"),
                JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            LogFile.Write("[PerformanceSettings] Save failed: " + ex.Message);
        }
    }
}

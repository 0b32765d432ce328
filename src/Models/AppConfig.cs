using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadialMenuApp.Models;

public sealed class MenuItemConfig
{
    public string DisplayName { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public List<MenuItemConfig>? Children { get; set; }

    [JsonIgnore]
    public bool HasPath => !string.IsNullOrWhiteSpace(Path);

    /// <summary>Blank child slots do not make a submenu.</summary>
    [JsonIgnore]
    public bool HasChildren => Children?.Any(child => child.HasPath) == true;
}

/// <summary>The user's petals and options, kept as JSON in %AppData%\RadialMenuApp\config.json.</summary>
public sealed class AppConfig
{
    public const int DefaultPetalCount = 8;
    public const double DefaultMenuSize = 440;
    public const double MinMenuSize = 300;
    public const double MaxMenuSize = 640;
    public const double MaxDustAmount = 2;

    public static readonly string[] MenuAnimations = ["Fan", "Elastic", "Gravity", "Orbit", "Sweep", "Iris", "Bloom", "RandomDepth"];
    public static readonly string[] CloseEffects = ["None", "Dust", "Sparks", "Ash", "Vapor", "Confetti", "Implosion", "Shards", "Capillary", "CartoonSmoke"];
    public static readonly string[] PetalShapes = ["Sharp", "Rounded", "Tiles"];

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DefaultPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RadialMenuApp", "config.json");

    public List<MenuItemConfig> Items { get; set; } =
        [.. Enumerable.Range(0, DefaultPetalCount).Select(_ => new MenuItemConfig())];

    public string MenuAnimation { get; set; } = "Fan";
    public string CloseEffect { get; set; } = "Dust";
    public string PetalShape { get; set; } = "Sharp";
    public double MenuSize { get; set; } = DefaultMenuSize;
    public double DustAmount { get; set; } = 1;
    public bool MagneticHover { get; set; }
    public bool ClickShockwave { get; set; } = true;
    public string Language { get; set; } = Localization.Strings.SystemLanguage;

    // A hand-edited or older file may hold values this version does not know; those fall back to
    // the defaults instead of breaking the menu.
    public string GetMenuAnimation() => MenuAnimations.Contains(MenuAnimation) ? MenuAnimation : "Fan";
    public string GetCloseEffect() => CloseEffects.Contains(CloseEffect) ? CloseEffect : "Dust";
    public string GetPetalShape() => PetalShapes.Contains(PetalShape) ? PetalShape : "Sharp";
    public double GetMenuSize() => MenuSize is >= MinMenuSize and <= MaxMenuSize ? MenuSize : DefaultMenuSize;
    public double GetDustAmount() => DustAmount is >= 0 and <= MaxDustAmount ? DustAmount : 1;

    /// <summary>A missing or unreadable file gives the default config.</summary>
    public static AppConfig Load(string? path = null)
    {
        path ??= DefaultPath;
        try
        {
            if (File.Exists(path) &&
                JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOptions) is { } config)
            {
                config.Items ??= [];
                return config;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            Services.Log.Warn("The config could not be read; defaults are used", exception);
        }
        return new AppConfig();
    }

    /// <summary>Errors are left to the caller, which tells the user that nothing was saved.</summary>
    public void Save(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}

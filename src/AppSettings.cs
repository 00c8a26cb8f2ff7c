using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolveRen;

/// <summary>
/// Everything the launcher remembers between runs: which role this panel plays (PFD / MFD), where
/// Mobiflight lives on disk, each role's own module configuration, the window placement and the
/// showcase / device panel options.
/// </summary>
public sealed class AppSettings
{
    public PanelRole Role { get; set; }                                  // which instrument panel this machine drives
    public string MobiflightPath { get; set; } = "";                     // folder (or .exe) of Mobiflight
    public string PfdConfigPath { get; set; } = "";                      // PFD module file; empty = not configured
    public string MfdConfigPath { get; set; } = "";                      // MFD module file; empty = not configured
    public string Simulator { get; set; } = "msfs2020";                  // Mobiflight --Simulator value
    public string ThemeMode { get; set; } = "dark";                      // "system" | "dark" | "light"
    /// <summary>
    /// -1 is a sentinel meaning "never adjusted", kept apart from every real brightness level.
    /// </summary>
    public int PanelBrightness { get; set; } = -1;                       // -1 = untouched
    public bool ShowcaseLocationPinned { get; set; }                     // user explicitly chose a town in the weather preset dialog
    /// <summary>
    /// Both stay null until a fix has been stored, so null means no cached position rather than
    /// 0,0.
    /// </summary>
    public double? CachedLat { get; set; }                               // last successful fix
    public double? CachedLon { get; set; }

    // --- window placement ---
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public int? WindowWidth { get; set; }
    public int? WindowHeight { get; set; }

    // --- showcase mode (idle attract screen) ---
    public int ShowcaseIdleMinutes { get; set; } = 5;                    // minutes without input on an idle launcher
    public int ShowcaseRotateSeconds { get; set; } = 20;                 // seconds per metric page
    public bool ShowcaseAutoLocate { get; set; } = true;                 // use Windows Location when allowed
    public string ShowcaseWeatherCity { get; set; } = "江阴";            // display name for the configured coords
    public double ShowcaseWeatherLat { get; set; } = 31.91;              // weather coords (used when GPS unavailable/declined)
    public double ShowcaseWeatherLon { get; set; } = 120.26;
    public string CachedCity { get; set; } = "";                         // last successful reverse-geocode
    /// <summary>
    /// Both ADS-B fetchers read this. 300 km becomes a 162 nm radius for adsb.lol and a box of
    /// about ±2.7° latitude for OpenSky.
    /// </summary>
    public int ShowcaseRadarRadiusKm { get; set; } = 300;                // ADS-B search radius (km) around the site

    // --- cockpit device side panel ---------------------------------------------------------
    // 跨项目跟飞：记一个呼号/机场，在驾驶舱屏显示。留空即不启用跨项目功能。
    public string TrackCallsign { get; set; } = "";                      // 长期跟飞呼号（raw 或 IATA ICAO 都认）
    public string MetarAirport { get; set; } = "";                       // 长期显示气象的 ICAO 机场码

    /// <summary>Where the *current* role keeps its module configuration (empty = not configured).</summary>
    [JsonIgnore]
    public string CurrentConfigPath => Role != PanelRole.Pfd ? MfdConfigPath : PfdConfigPath;

    /// <summary>Human-readable label of the current role, for dialogs and log lines.</summary>
    [JsonIgnore]
    public string RoleDisplayName => Role != PanelRole.Pfd ? "MFD" : "PFD";
}

/// <summary>Loads and saves <see cref="AppSettings"/> under %APPDATA%\LORVEZA\SolveRen\settings.json.</summary>
public static class SettingsStore
{
    /// <summary>Folder containing settings.json.</summary>
    public static string SettingsDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LORVEZA", "SolveRen");

    public static string SettingsFile => Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>Load settings, falling back to defaults when there's no file or it's unreadable.</summary>
    public static AppSettings Load()
    {
        try
        {
            // A missing file is the first-run case and falls through to defaults.
            if (File.Exists(SettingsFile))
            {
                var json = File.ReadAllText(SettingsFile);
                // This must use the same options as Save. Without the enum converter, the
                // "Pfd"/"Mfd" strings would fail to parse and the whole file would be dropped.
                // Properties absent from the JSON keep their initializer defaults.
                var s = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
                // A file holding the JSON literal null deserializes to null and also yields
                // defaults.
                if (s is not null) return s;
            }
        }
        catch { /* corrupt or locked file → start fresh */ }
        return new AppSettings();
    }

    /// <summary>Persist atomically (write temp, then move) so a crash can't leave a half-written file.</summary>
    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        // The temp file sits in the same folder as the target, so the move is a rename within one
        // directory.
        var tmp = SettingsFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, JsonOptions));
        // overwrite: true is required once a settings file exists, or the move would throw. I/O
        // errors here are not caught and reach the caller.
        File.Move(tmp, SettingsFile, overwrite: true);
    }

    // Enums serialize as friendly names ("Pfd"/"Mfd") instead of bare numbers, so the JSON stays
    // hand-editable.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}

/*
 * Holds the dashboard's saved preferences and stores them as JSON in the user's local application
 * data folder. The defaults match the command-line defaults: auto clean at 90% after 30 seconds,
 * a 30-minute cooldown and a 100 MB minimum, with every switch off. A missing or unreadable file
 * loads as the defaults, and a failed save is swallowed so that no settings handler throws into
 * the window.
 */
using System.IO;
using System.Text.Json;

namespace DiskForgeUltimate;

public sealed class DiskForgePreferences
{
    public bool StartWithWindows { get; set; }
    public bool AlwaysStartAsAdministrator { get; set; }
    public int LowSpaceThresholdPercent { get; set; } = 90;
    public bool AutoCleanEnabled { get; set; }
    public int AutoCleanThresholdPercent { get; set; } = 90;
    public int AutoCleanSustainSeconds { get; set; } = 30;
    public int AutoCleanCooldownMinutes { get; set; } = 30;
    public int AutoCleanMinimumMb { get; set; } = 100;
    public string DefaultScanRoot { get; set; } = @"C:\";
    public bool ResourcePetEnabled { get; set; }
    public string ResourcePetCharacter { get; set; } = "PixelRobot";
    public string PetPosition { get; set; } = "Bottom Right";
    public double PetSize { get; set; } = 1;
    public double PetOpacity { get; set; } = 1;
}

public static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskForge Ultimate", "settings.json");

    public static DiskForgePreferences Load()
    {
        try { return JsonSerializer.Deserialize<DiskForgePreferences>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public static void Save(DiskForgePreferences prefs)
    {
        var path = FilePath;
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, JsonSerializer.Serialize(prefs, Options)); }
        catch { }
    }
}

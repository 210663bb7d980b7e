using System;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Talmemex;

internal sealed class Settings
{
    private static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Talmemex");

    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    /// <summary>
    /// Loaded once when the type is first used; later changes need Save to last.
    /// </summary>
    public static Settings Current { get; private set; } = Load();
    /// "system" follows Windows, otherwise "ar" or "en", for a board that
    /// keeps changing language between shows.
    public string Language { get; set; } = "system";
    public bool TickSound { get; set; } = true;

    /// Whether starting it, startup, and so on have been explained once yet.
    public bool Welcomed { get; set; }

    public bool HideIcon { get; set; }

    /// Whoever says no to installing it once should not be asked again.
    public bool InstallDeclined { get; set; }

    /// Kept so a check for a newer version is not repeated every time.
    public DateTime LastUpdateCheck { get; set; }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static Settings Load()
    {
        try
        {
            // A file containing just null deserialises to null and is replaced by defaults.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch
        {
            return new(); // missing or unreadable settings fall back to defaults
        }
    }

    /// Best-effort: a read-only folder just means settings are not kept.
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { /* best-effort; a read-only folder just means settings are not kept */ }
    }

    /// <summary>
    /// Whether the OS starts this automatically.
    /// </summary>
    public static bool StartWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only the presence of the value is checked, not which executable it points to.
            return key?.GetValue("Talmemex") is not null;
        }
        set
        {
            // The Run key may not exist for a new profile, so it is created when missing.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKey);
            if (value)
                key.SetValue("Talmemex", "\"" + Environment.ProcessPath + "\"");
            else
                key.DeleteValue("Talmemex", throwOnMissingValue: false);
        }
    }

    /// Points the autorun entry at an explicit executable — the installed
    /// copy, not whatever process happens to be running when this is asked.
    public static void SetStartup(string exe, bool on)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
            key.SetValue("Talmemex", "\"" + exe + "\"");
        else
            key.DeleteValue("Talmemex", throwOnMissingValue: false);
    }
}

/*
 * Holds user preferences as settings.json under the local application data folder, using
 * System.Text.Json with default options. Load falls back to defaults on any error, and Save
 * rewrites the whole file.
 */
using System.Text.Json;

namespace Mivetia.Services;

public sealed class Settings
{
    public uint HotkeyModifiers { get; set; } = 0x0002 | 0x0004;
    public uint HotkeyKey { get; set; } = 0x53;
    public uint PrivateHotkeyModifiers { get; set; } = 0x0001 | 0x0002;
    public uint PrivateHotkeyKey { get; set; } = 0x53;
    public bool MinimizeToTray { get; set; } = true;
    public bool Notify { get; set; } = true;
    public bool EditBeforeUpload { get; set; }
    public bool Autostart { get; set; }
    public bool AutomaticUpdates { get; set; }
    /// <summary>The server the app talks to; another address points it at a server on this machine.</summary>
    public string ServerUrl { get; set; } = ApiClient.Website;

    /// <summary>
    /// Recomputed on every access, giving the Mivetia folder inside LocalApplicationData.
    /// </summary>
    public static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mivetia");

    public static Settings Load()
    {
        // A missing file, unreadable JSON, an IO error or a JSON null all yield a fresh instance;
        // properties absent from the file keep their initializer values.
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(DataDirectory, "settings.json"))) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        // The folder is created first because WriteAllText fails when its directory doesn't exist.
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(Path.Combine(DataDirectory, "settings.json"), JsonSerializer.Serialize(this));
    }
}

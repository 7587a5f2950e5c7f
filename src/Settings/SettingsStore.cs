/*
 * Keeps the single live AppSettings in Current, loads it from the settings file and writes it
 * back. Until Load runs, Current holds built-in defaults. Every Save, including the one Load makes
 * when the file is missing or unreadable, replaces Current and raises Changed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BravaNo.Storage;

namespace BravaNo.Settings;

public static class SettingsStore
{
    /// <summary>
    /// Enums are stored by name, for example "DefaultFormat": "Jpeg".
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static AppSettings Current { get; private set; } = new();

    public static event Action<AppSettings>? Changed;

    public static void Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                var json = File.ReadAllText(AppPaths.SettingsFile);
                var s = JsonSerializer.Deserialize<AppSettings>(json, Options);
                // A file that deserialises to null is handled like a corrupt one.
                if (s != null) { Current = s; return; }
                SafeFile.PreserveCorrupt(AppPaths.SettingsFile);
            }
        }
        catch { SafeFile.PreserveCorrupt(AppPaths.SettingsFile); }
        // Reached when the file is missing, holds null or fails to load. A failure of any kind, a
        // read error included, hands the file to PreserveCorrupt before defaults are saved over
        // it.
        Current = new AppSettings();
        Save(Current);
    }

    public static void Save(AppSettings settings)
    {
        // Current is replaced and Changed still fires even if the write fails, so the session can
        // run on settings that are never saved to disk.
        Current = settings;
        try
        {
            var json = JsonSerializer.Serialize(settings, Options);
            SafeFile.WriteAllTextAtomic(AppPaths.SettingsFile, json);
        }
        catch { }
        Changed?.Invoke(settings);
    }
}

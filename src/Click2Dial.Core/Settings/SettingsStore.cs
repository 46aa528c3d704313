using System.Text.Json;
using Click2Dial.Core.Logging;

namespace Click2Dial.Core.Settings;

/// <summary>
/// Reads/writes <see cref="AppSettings"/> as JSON in the per-user data folder.
/// Atomic writes: we write to a temp file and move it into place, so a crash or power cut mid-save
/// can never leave a half-written (and then unreadable) settings file behind.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public SettingsStore(string? path = null) =>
        FilePath = path ?? Path.Combine(AppPaths.DataFolder, "settings.json");

    public string FilePath { get; }

    /// <summary>Never throws on a missing or unreadable file: that just yields a fresh, unconfigured <see cref="AppSettings"/>.</summary>
    public AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            AppLog.Error("settings", "couldn't read settings; starting fresh", ex);
        }

        return new AppSettings();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }
}

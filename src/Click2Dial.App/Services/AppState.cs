using Click2Dial.Core.Phone;
using Click2Dial.Core.Settings;

namespace Click2Dial.App.Services;

/// <summary>Process-wide state: the saved settings and the one phone monitor everything shares.</summary>
public static class AppState
{
    public static SettingsStore Store { get; } = new();

    /// <summary>
    /// Loaded once when the class is first used; later changes go through Save.
    /// </summary>
    public static AppSettings Settings { get; private set; } = Store.Load();

    public static void Save(AppSettings settings)
    {
        // The store is written first, so if saving throws, the in-memory settings keep their old
        // value.
        Store.Save(settings);
        Settings = settings;
    }

    public static PhoneMonitor Monitor { get; } = new();

    /// <summary>
    /// Restarts the shared monitor with the connection built from the currently saved settings.
    /// </summary>
    public static Task ReconnectAsync() => Monitor.StartAsync(Settings.ToConnection());
}

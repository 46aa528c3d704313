/*
 * Starts the app: crash logging is hooked first, then launch reads the command line for a phone
 * link and a --startup flag and yields to a running copy if one holds the claim. Otherwise it
 * registers the protocol and startup settings, creates the shared window, then passes it the link
 * or shows it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Click2Dial.App.Services;
using Click2Dial.Core.Logging;
using Microsoft.UI.Xaml;

namespace Click2Dial.App;

/// <summary>Single-instance entry.</summary>
public partial class App : Application
{
    /// <summary>
    /// Assigned in OnLaunched before use; null! only silences the nullable warning.
    /// </summary>
    public static MainWindow MainWindow { get; private set; } = null!;

    public App()
    {
        InitializeComponent();
        // These handlers only log and do not mark exceptions handled.
        UnhandledException += (_, e) => { AppLog.Error("crash", "UI", e.Exception); };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => AppLog.Write("crash", $"AppDomain: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) => AppLog.Error("crash", "Task", e.Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Skip(1) drops the executable path, the first entry.
        var argv = Environment.GetCommandLineArgs().Skip(1).ToArray();
        var link = argv.FirstOrDefault(LaunchArgs.IsPhoneLink);
        var startup = argv.Contains("--startup", StringComparer.OrdinalIgnoreCase);

        // A tel:/callto: activation must reach the running copy, not open a second window.
        if (!SingleInstance.TryClaim(link))
        {
            Exit();
            return;
        }

        AppLog.Write("app", "started " + (link is not null ? "for a phone link" : startup ? "at sign-in" : "by the user"));

        ProtocolRegistration.RegisterForCurrentUser();

        StartupRegistration.Apply();

        MainWindow = new MainWindow();

        if (link is not null)
        {
            // Returning here skips the tray-or-show choice below.
            MainWindow.HandleLink(link);
            return;
        }

        // A user launch always shows. A sign-in launch stays in the tray.
        if (!startup)
        {
            MainWindow.ShowFromTray();
        }
    }
}

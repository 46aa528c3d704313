using System.Diagnostics;
using System.IO;
using System.Security;
using Click2Dial.Core.Logging;
using Microsoft.Win32;

namespace Click2Dial.App.Services;

/// <summary>
/// Registers Click2Dial for the current user as a handler for tel: and callto: links, so that
/// Windows offers it under Default apps. Choosing it there is the user's own step.
/// </summary>
public static class ProtocolRegistration
{
    private const string ProgId = "RALNONO.Click2Dial.PhoneLink";
    private const string AppName = "Click2Dial";
    private const string CapabilitiesKey = @"Software\RALNONO\Click2Dial\Capabilities";

    public static void RegisterForCurrentUser()
    {
        try
        {
            var exe = Environment.ProcessPath!;
            using (var progId = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
            {
                progId.SetValue("", "Phone link");
                using var command = progId.CreateSubKey(@"shell\open\command");
                command.SetValue("", $"\"{exe}\" \"%1\"");
            }

            using (var capabilities = Registry.CurrentUser.CreateSubKey(CapabilitiesKey))
            {
                capabilities.SetValue("ApplicationName", AppName);
                capabilities.SetValue("ApplicationDescription", "Dials phone links on your desk phone.");
                using var urls = capabilities.CreateSubKey("URLAssociations");
                urls.SetValue("tel", ProgId);
                urls.SetValue("callto", ProgId);
            }

            using var registered = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications");
            registered.SetValue(AppName, CapabilitiesKey);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException)
        {
            AppLog.Error("registration", "couldn't register for phone links", ex);
        }
    }

    /// <summary>True when the user has chosen Click2Dial for tel: links.</summary>
    public static bool IsDefaultForTel()
    {
        using var choice = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\tel\UserChoice");
        return choice?.GetValue("ProgId") as string == ProgId;
    }

    /// <summary>Opens Windows Settings at Default apps, on Click2Dial's own page where Windows has one.</summary>
    public static void OpenDefaultAppsSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=" + AppName) { UseShellExecute = true });
}

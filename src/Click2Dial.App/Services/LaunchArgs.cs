namespace Click2Dial.App.Services;

/// <summary>Reads what the app was started with.</summary>
public static class LaunchArgs
{
    /// <summary>True for tel: and callto: links, whatever their case.</summary>
    public static bool IsPhoneLink(string arg) =>
        arg.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
        || arg.StartsWith("callto:", StringComparison.OrdinalIgnoreCase);
}

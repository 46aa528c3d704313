namespace Click2Dial.Core;

/// <summary>Filesystem locations, kept independent of any UI layer so the Core stays portable/testable.</summary>
public static class AppPaths
{
    public const string ProductName = "RALNONO Click2Dial";

    /// <summary>Per-user data folder (settings, logs).</summary>
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
}

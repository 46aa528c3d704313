using System.Text.RegularExpressions;
using Click2Dial.Core.Settings;

namespace Click2Dial.Core.Logging;

/// <summary>
/// A small local log for troubleshooting and support, with secrets removed before writing.
/// </summary>
/// <remarks>
/// <para>
/// Logging must never break the application, so every failure is swallowed. The log is
/// rolled over at <see cref="MaxBytes"/> to stop it growing without limit.
/// </para>
/// </remarks>
public static partial class AppLog
{
    /// <summary>
    /// 2 MiB. The size is checked before each write, so the file can run slightly over it.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly Lock Gate = new();

    /// <summary>Where the log is written. Tests replace this to keep their output out of the shared log.</summary>
    public static string Folder { get; set; } = Path.Combine(AppPaths.DataFolder, "logs");

    /// <summary>Write a message from the given component.</summary>
    public static void Write(string source, string message)
    {
        // Secrets are removed before the lock is taken and before anything touches the disk.
        var line = $"[{DateTimeOffset.Now:O}] {source}: {Redact(message)}{Environment.NewLine}";
        // One at a time, since several threads may report at once.
        using (Gate.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var path = Path.Combine(Folder, "app.log");
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes)
                {
                    // Only one older generation is kept, and each rollover overwrites the previous
                    // app.old.log.
                    File.Move(path, Path.Combine(Folder, "app.old.log"), overwrite: true);
                }
                // The sharing flags let a viewer read the log while it is open, and another writer
                // append to it or rotate it.
                using var stream = new FileStream(
                    path, FileMode.Append, FileAccess.Write,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                using var writer = new StreamWriter(stream);
                writer.Write(line);
            }
            catch
            {
                // A log that cannot be written must not take the application with it.
            }
        }
    }

    /// <summary>Record an exception with a short description of what was happening.</summary>
    public static void Error(string source, string message, Exception ex)
    {
        Write(source, $"{message}: {ex}");
    }
    /// <summary>
    /// Keeps the key and masks the value up to '&amp;', whitespace or a quote. "pwd=abc&amp;x=1"
    /// becomes "pwd=***&amp;x=1".
    /// </summary>
    public static string Redact(string text) => SecretPattern().Replace(text, "$1=***");
    [GeneratedRegex(@"\b(passcode|password|pwd|secret)=[^&\s""']*", RegexOptions.IgnoreCase)]
    private static partial Regex SecretPattern();
}

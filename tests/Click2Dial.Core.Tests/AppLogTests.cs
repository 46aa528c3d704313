/*
 * Checks that AppLog hides secret values in what it writes and moves a log of more than 2 MiB
 * aside before appending. AppLog.Folder is static, so the test points it at its own temporary
 * folder first.
 */
using Click2Dial.Core.Logging;

namespace Click2Dial.Core.Tests;

public class AppLogTests
{
    [Fact]
    public void Secrets_are_redacted_and_the_log_rolls_over()
    {
        var folder = Directory.CreateTempSubdirectory("c2d-log").FullName;
        AppLog.Folder = folder;
        var log = Path.Combine(folder, "app.log");
        // This is one byte over 2 MiB, so the next write must set the file aside, and the length
        // check shows it kept every byte as app.old.log.
        File.WriteAllText(log, new string('x', 2 * 1024 * 1024 + 1));

        AppLog.Write("test", "GET /cgi-bin/api?passcode=hunter2&cmd=x Password='s3cret' pwd=abc");

        Assert.Equal(2 * 1024 * 1024 + 1, new FileInfo(Path.Combine(folder, "app.old.log")).Length);
        var text = File.ReadAllText(log);
        Assert.Contains("test: GET /cgi-bin/api?passcode=***&cmd=x Password=***'s3cret' pwd=***", text);
        Assert.DoesNotContain("hunter2", text);
        Directory.Delete(folder, recursive: true);
    }
}

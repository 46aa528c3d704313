/*
 * Checks that SettingsStore saves AppSettings to a JSON file and loads it back intact, and that it
 * falls back to defaults when the file is missing or malformed. It also checks how AppSettings
 * keeps its recent-calls list. Each test gets its own temporary folder, which Dispose deletes.
 */
using Click2Dial.Core.Dialing;
using Click2Dial.Core.Settings;

namespace Click2Dial.Core.Tests;

public class SettingsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("c2d-settings").FullName;
    /// <summary>
    /// The "sub" folder does not exist beforehand, so saving must create it.
    /// </summary>
    private string FilePath => Path.Combine(_folder, "sub", "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Save_then_load_keeps_every_setting()
    {
        var saved = new AppSettings
        {
            PhoneAddress = "192.0.2.10:8080",
            UseHttps = true,
            Username = "owner",
            ProtectedPassword = "c2VhbGVk",
            PinnedCertificateSha256 = "ABCDEF",
            ConfirmBeforeDialling = false,
            StartWithWindows = false,
            DialPlan = new DialPlan { ConvertInternational = false, OutsideLinePrefix = "9", ExtensionMaxLength = 4 },
        };
        saved.AddRecent("02079460000", "link");

        new SettingsStore(FilePath).Save(saved);
        var loaded = new SettingsStore(FilePath).Load();

        // The tuples are compared field by field, and DialPlan is compared by value.
        Assert.Equal(
            (saved.PhoneAddress, saved.UseHttps, saved.Username, saved.ProtectedPassword, saved.PinnedCertificateSha256,
             saved.ConfirmBeforeDialling, saved.StartWithWindows, saved.DialPlan),
            (loaded.PhoneAddress, loaded.UseHttps, loaded.Username, loaded.ProtectedPassword, loaded.PinnedCertificateSha256,
             loaded.ConfirmBeforeDialling, loaded.StartWithWindows, loaded.DialPlan));
        Assert.Equal(saved.RecentCalls, loaded.RecentCalls);
        Assert.True(loaded.IsConfigured);
        // A save must leave no .tmp file next to the settings.
        Assert.False(File.Exists(FilePath + ".tmp"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ this is not json")]
    public void Missing_or_unreadable_file_gives_fresh_settings(string? content)
    {
        if (content is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, content);
        }

        var loaded = new SettingsStore(FilePath).Load();

        Assert.False(loaded.IsConfigured);
        // The defaults are the "admin" user name, a default DialPlan and no recent calls.
        Assert.Equal("admin", loaded.Username);
        Assert.Equal(new DialPlan(), loaded.DialPlan);
        Assert.Empty(loaded.RecentCalls);
    }

    [Fact]
    public void AddRecent_keeps_newest_first_unique_and_at_most_twenty()
    {
        var settings = new AppSettings();
        // This adds "00" to "024". The cap keeps the 20 newest entries, "024" back to "05".
        for (var i = 0; i < 25; i++)
            settings.AddRecent($"0{i}", "typed");
        // Adding "020" again removes its older entry and puts it at the front, so the count stays
        // at 20.
        settings.AddRecent("020", "recent");

        Assert.Equal(20, settings.RecentCalls.Count);
        // The timestamp is taken from the entry itself, so only the number and source are checked.
        Assert.Equal(new RecentCall("020", settings.RecentCalls[0].At, "recent"), settings.RecentCalls[0]);
        Assert.Single(settings.RecentCalls, r => r.Number == "020");
        Assert.Equal("024", settings.RecentCalls[1].Number);
        Assert.DoesNotContain(settings.RecentCalls, r => r.Number == "04");
    }
}

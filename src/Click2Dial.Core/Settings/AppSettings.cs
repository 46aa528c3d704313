using System.Text.Json.Serialization;
using Click2Dial.Core.Dialing;
using Click2Dial.Core.Phone;

namespace Click2Dial.Core.Settings;

/// <summary>Everything the app remembers between runs. Serialized straight to JSON.</summary>
public sealed class AppSettings
{
    public string PhoneAddress { get; set; } = "";
    public bool UseHttps { get; set; }
    public string Username { get; set; } = "admin";

    /// <summary>
    /// DPAPI-protected password (base64). This is a secret, so it is never written in the clear —
    /// losing the settings file must not hand over the phone.
    /// </summary>
    public string? ProtectedPassword { get; set; }

    /// <summary>
    /// Certificate fingerprint pinned for an HTTPS phone, handed on to <see cref="Phone.PhoneConnection"/>.
    /// </summary>
    public string? PinnedCertificateSha256 { get; set; }

    public bool ConfirmBeforeDialling { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public DialPlan DialPlan { get; set; } = new();
    public List<RecentCall> RecentCalls { get; set; } = [];

    [JsonIgnore]
    public bool IsConfigured => PhoneAddress.Length > 0 && ProtectedPassword is not null;

    [JsonIgnore]
    public string? Password
    {
        get => SecretProtector.Unprotect(ProtectedPassword);
        set => ProtectedPassword = string.IsNullOrEmpty(value) ? null : SecretProtector.Protect(value);
    }

    public PhoneConnection? ToConnection() =>
        PhoneAddress.Length > 0 && Password is { } pw
            ? new PhoneConnection(PhoneAddress, UseHttps, pw, PinnedCertificateSha256)
            : null;

    /// <summary>Newest first, unique by number, capped. Re-calling a number floats it to the top.</summary>
    public void AddRecent(string number, string source)
    {
        RecentCalls.RemoveAll(r => r.Number == number);
        RecentCalls.Insert(0, new RecentCall(number, DateTimeOffset.Now, source));
        if (RecentCalls.Count > 20)
            RecentCalls.RemoveRange(20, RecentCalls.Count - 20);
    }
}

/// <summary>Recent calls are user data too, so they read naturally in the settings file.</summary>
public sealed record RecentCall(string Number, DateTimeOffset At, string Source);

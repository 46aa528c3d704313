/*
 * Immutable records carry the results of phone-control calls and a point-in-time view of a phone's
 * lines and SIP accounts. A call result holds an outcome, detail text and an optional certificate
 * hash, and the generic form adds a value. LineStatus maps free-form state strings to an activity,
 * which PhoneSnapshot uses to find the ringing line and the current call.
 */
namespace Click2Dial.Core.Phone;

public sealed record CtiResult(CtiOutcome Outcome, string Detail = "", string? CertificateSha256 = null)
{
    public bool Ok => Outcome == CtiOutcome.Success;
    public static readonly CtiResult Success = new(CtiOutcome.Success);
}

public sealed record CtiResult<T>(CtiOutcome Outcome, T Value, string Detail = "", string? CertificateSha256 = null)
{
    public bool Ok => Outcome == CtiOutcome.Success;

    /// <summary>
    /// Drops Value but keeps the outcome, detail and certificate hash, so a typed result can be
    /// passed on where an untyped one is expected.
    /// </summary>
    public CtiResult WithoutValue() => new(Outcome, Detail, CertificateSha256);
}

public sealed record SipAccount(int Id, string Name, string SipId, string SipServer, bool Registered)
{
    /// <summary>
    /// Falls back from Name to SipId to "Account {Id}", so an empty name with SipId "201" gives
    /// "201".
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : SipId.Length > 0 ? SipId : $"Account {Id}";
}

public sealed record LineStatus(int Line, string State, int Account, bool Active, bool Conference, string RemoteName, string RemoteNumber)
{
    /// <summary>
    /// Matching ignores case through ToLowerInvariant, so "Talking" becomes Connected, and any
    /// unlisted state becomes Other.
    /// </summary>
    public LineActivity Activity => State.ToLowerInvariant() switch
    {
        "idle" or "" => LineActivity.Idle,
        "dialing" or "calling" or "dialling" or "outgoing" or "ringback" or "connecting" or "proceeding" => LineActivity.Dialling,
        "ringing" or "incoming" or "alerting" => LineActivity.Ringing,
        "conf" or "talking" or "in call" or "conference" or "connected" or "active" or "incall" => LineActivity.Connected,
        "hold" or "held" or "on hold" or "onhold" => LineActivity.OnHold,
        "fail" or "busy" or "failed" => LineActivity.Failed,
        _ => LineActivity.Other,
    };

    /// <summary>
    /// Shows both parts only when both are set and differ, as in "Ann · 100"; otherwise it shows
    /// the non-empty one, or an empty string.
    /// </summary>
    public string RemoteDisplay => RemoteName.Length > 0 && RemoteNumber.Length > 0 && RemoteName != RemoteNumber
        ? RemoteName + " · " + RemoteNumber
        : (RemoteName.Length > 0 ? RemoteName : RemoteNumber);
}

public sealed record PhoneSnapshot(
    PhoneHealth Health,
    IReadOnlyList<LineStatus> Lines,
    IReadOnlyList<SipAccount> Accounts,
    string Detail,
    DateTimeOffset At)
{
    public static PhoneSnapshot Initial(PhoneHealth health) => new(health, Array.Empty<LineStatus>(), Array.Empty<SipAccount>(), "", DateTimeOffset.Now);

    public LineStatus? Ringing => Lines.FirstOrDefault(l => l.Activity == LineActivity.Ringing);
    /// <summary>
    /// A connected or dialling line takes priority, and a held line is the fallback, so InCall
    /// stays true when every call is on hold.
    /// </summary>
    public LineStatus? Current => Lines.FirstOrDefault(l => l.Activity is LineActivity.Connected or LineActivity.Dialling)
                               ?? Lines.FirstOrDefault(l => l.Activity == LineActivity.OnHold);
    public bool InCall => Current is not null;
}

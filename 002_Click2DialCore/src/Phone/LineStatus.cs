namespace Click2Dial.Core.Phone;

/// <summary>
/// One entry of api-get_line_status; the flags are true only when the phone reports 1 or true.
/// </summary>
public sealed record LineStatus(
    int Line,
    string State,
    int AccountId,
    bool IsActive,
    bool IsConferenced,
    string RemoteName,
    string RemoteNumber)
{
    /// <summary>
    /// Any state other than Idle or Reserved counts as in use, including states this code doesn't
    /// name.
    /// </summary>
    public bool IsInUse => State is not ("Idle" or "Reserved");

    public bool IsRinging => State == "Ringing";
}

namespace Click2Dial.Core.Phone;

/// <summary>
/// One Grandstream handset reached through its own web server.
/// </summary>
public sealed record PhoneConnection(
    string Address,
    bool UseHttps,
    string Password,
    string? PinnedCertificateSha256 = null)
{
    /// <summary>
    /// Shows scheme and address only, never the password or pin.
    /// </summary>
    public override string ToString() => (UseHttps ? "https" : "http") + "://" + Address;
}

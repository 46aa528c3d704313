namespace Click2Dial.Core.Phone;

/// <summary>
/// Built from api-get_accounts; Registered is true only when the phone reports reg as 1 or true.
/// </summary>
public sealed record SipAccount(
    int AccountId,
    string DisplayName,
    string UserId,
    string Server,
    bool Registered);

namespace Click2Dial.Core.Phone;

/// <summary>
/// What line activity is worth telling a person.
/// </summary>
/// <remarks>
/// The phone system speaks its own vocabulary. It is translated here exactly once.
/// </remarks>
public enum LineActivity
{
    /// <summary>Free and unused.</summary>
    Idle,
    /// <summary>Dialling a number but not yet ringing.</summary>
    Dialling,
    /// <summary>Ringing and waiting to be answered.</summary>
    Ringing,
    /// <summary>In a call.</summary>
    Connected,
    /// <summary>Held.</summary>
    OnHold,
    /// <summary>A call has failed and not yet been cleared.</summary>
    Failed,
    /// <summary>
    /// Any activity the phone reports that does not map onto the values above.
    /// </summary>
    Other
}

/// <summary>
/// How the connection to the phone stands.
/// </summary>
public enum PhoneHealth
{
    /// <summary>
    /// Published when StartAsync is given no connection.
    /// </summary>
    NotConfigured,
    Connecting,
    Online,
    Offline,
    /// <summary>
    /// Refused and CertificateProblem both end polling until the monitor is started again.
    /// </summary>
    Refused,
    CertificateProblem
}

public enum HelpTopic
{
    None,
    PhoneAddress,
    RemoteControl,
    ClickToDial,
    Troubleshooting
}


/// <summary>
/// The result of a single request to the phone.
/// </summary>
public enum CtiOutcome
{
    Success,

    /// <summary>The phone was reached and refused; retrying or switching protocol cannot fix it.</summary>
    Refused,

    /// <summary>Nothing answered: the phone is switched off or the address is wrong.</summary>
    Unreachable,

    /// <summary>The phone's certificate is not trusted.</summary>
    CertificateNotTrusted,

    /// <summary>
    /// Only Refused and CertificateNotTrusted stop the monitor. Every other failure, including this
    /// one, is treated as offline and retried with back-off.
    /// </summary>
    BadResponse,

    /// <summary>No reply came within the client's timeout.</summary>
    Timeout,
}

/// <summary>A user action against a line, recorded so history can say what was done.</summary>
public enum PhoneOperation
{
    /// <summary>Hang up the current call.</summary>
    EndCall,

    HoldCall,

    AcceptCall,

    RejectCall,

    Cancel,
}

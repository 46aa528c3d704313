using System.Text.Json.Serialization;

namespace Click2Dial.Core.Dialing;

/// <summary>
/// How numbers should be altered before they reach the phone system.
/// </summary>
/// <remarks>
/// Normalisation is a compatibility fix rather than a preference: the phone system dials
/// digits exactly as given and cannot tell whether it is dialling internally or outside.
/// A user who dials the line prefix themselves therefore gets it twice.
///
/// Values here describe the target system rather than the caller, so nothing in this
/// type may depend on the device or anything else outside the settings.
/// </remarks>
public sealed record DialPlan
{
    /// <summary>Whether numbers in international + form are converted to dialable digits.</summary>
    public bool ConvertInternational { get; init; } = true;

    /// <summary>
    /// The home country's calling code, matching how the system itself dials.
    /// </summary>
    public string HomeCountryCode { get; init; } = "44";

    /// <summary>The trunk code used to reach a local or national number (0 in the UK).</summary>
    public string NationalPrefix { get; init; } = "0";

    /// <summary>The prefix that routes a number outside the home network.</summary>
    public string InternationalPrefix { get; init; } = "00";

    /// <summary>
    /// The digit or digits marking an outside line on the target system, such as 9.
    /// </summary>
    /// <remarks>
    /// It must be added or the system routes the call inside. An empty value is for systems
    /// with no outside prefix. People's own telephone systems differ and the value lives in
    /// settings rather than in code.
    /// </remarks>
    public string OutsideLinePrefix { get; init; } = "";

    /// <summary>
    /// Longest digit string left unprefixed, on the assumption it is an extension.
    /// </summary>
    public int ExtensionMaxLength { get; init; } = 5;
}

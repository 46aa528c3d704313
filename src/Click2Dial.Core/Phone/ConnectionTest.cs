namespace Click2Dial.Core.Phone;

/// <summary>
/// One thing checked during diagnostics, with an optional help topic for when it fails.
/// </summary>
public sealed record TestStep(string Title, bool Passed, string Detail, HelpTopic Help = HelpTopic.None);

/// <summary>
/// The steps checked during diagnostics. It has passed only if at least one step ran and every
/// step passed.
/// </summary>
public sealed record ConnectionTestResult(
    IReadOnlyList<TestStep> Steps,
    string? UntrustedCertificateSha256 // set when the only problem is an untrusted HTTPS cert
)
{
    public bool Passed => Steps.Count > 0 && Steps.All(s => s.Passed);
}

/*
 * Runs ConnectionTester against a local test phone started with different arguments, and checks
 * each result's step titles, pass flags, detail text and help topic. The steps stop at the first
 * one that fails: an unreachable address yields one step and a wrong password yields two. A
 * separate case covers HTTPS certificate pinning, where an unpinned or wrongly pinned certificate
 * is reported back by its fingerprint.
 */
using Click2Dial.Core.Phone;

namespace Click2Dial.Core.Tests;

public class ConnectionTesterTests
{
    [Fact]
    public async Task All_three_steps_pass()
    {
        // Account 201 is named Desk and 202 has no name, so the line detail shows "Desk, 202". The
        // unregistered 203 is left out.
        await using var phone = await TestPhone.StartAsync("--accounts", "201:Desk,202", "--unregistered", "203");

        var result = await ConnectionTester.RunAsync(phone.Connection());

        Assert.True(result.Passed);
        Assert.Equal(["Phone found", "Signed in", "Line registered"], result.Steps.Select(s => s.Title));
        Assert.Equal("Phone is free", result.Steps[1].Detail);
        Assert.Equal("Desk, 202", result.Steps[2].Detail);
        Assert.Null(result.UntrustedCertificateSha256);
    }

    [Fact]
    public async Task No_registered_line_fails_the_last_step()
    {
        // The only account is unregistered, so the phone is found and sign-in works, but the line
        // step fails.
        await using var phone = await TestPhone.StartAsync("--accounts", "", "--unregistered", "203");

        var result = await ConnectionTester.RunAsync(phone.Connection());

        Assert.False(result.Passed);
        Assert.Equal([true, true, false], result.Steps.Select(s => s.Passed));
        Assert.Equal(HelpTopic.Troubleshooting, result.Steps[2].Help);
    }

    [Fact]
    public async Task Wrong_password_fails_sign_in_with_remote_control_help()
    {
        await using var phone = await TestPhone.StartAsync();

        var result = await ConnectionTester.RunAsync(phone.Connection("wrong"));

        Assert.Equal([true, false], result.Steps.Select(s => s.Passed));
        Assert.Equal(("Signed in", HelpTopic.RemoteControl), (result.Steps[1].Title, result.Steps[1].Help));
    }

    [Fact]
    public async Task Nothing_listening_fails_phone_found()
    {
        // FreePort hands back a port it has just released, so the connection finds nothing
        // listening there.
        var result = await ConnectionTester.RunAsync(new PhoneConnection($"127.0.0.1:{TestPhone.FreePort()}", false, "x"));

        var step = Assert.Single(result.Steps);
        Assert.Equal(("Phone found", false, HelpTopic.PhoneAddress), (step.Title, step.Passed, step.Help));
        Assert.False(result.Passed);
    }

    [Fact]
    public async Task Https_certificate_is_reported_until_pinned()
    {
        await using var phone = await TestPhone.StartAsync("--https");
        Assert.NotNull(phone.Fingerprint);

        var unpinned = await ConnectionTester.RunAsync(phone.Connection());
        Assert.Equal(phone.Fingerprint, unpinned.UntrustedCertificateSha256);
        Assert.Equal(HelpTopic.Troubleshooting, unpinned.Steps[1].Help);
        Assert.False(unpinned.Passed);

        // The pin is given in lower case and still passes, so the fingerprint comparison ignores
        // case.
        var pinned = await ConnectionTester.RunAsync(phone.Connection(pin: phone.Fingerprint!.ToLowerInvariant()));
        Assert.True(pinned.Passed);

        // A 64-character pin has the right length but does not match, so sign-in fails and the
        // real fingerprint is still reported.
        var otherPin = await ConnectionTester.RunAsync(phone.Connection(pin: new string('A', 64)));
        Assert.Equal([true, false], otherPin.Steps.Select(s => s.Passed));
        Assert.Equal(phone.Fingerprint, otherPin.UntrustedCertificateSha256);
    }

    [Fact]
    public void Local_address_for_the_phone()
    {
        Assert.Equal("127.0.0.1", ConnectionTester.LocalAddressFor("127.0.0.1:8080"));
        // Names ending in .invalid never resolve, so no local address can be chosen and null is
        // returned.
        Assert.Null(ConnectionTester.LocalAddressFor("no-such-phone.invalid"));
    }
}

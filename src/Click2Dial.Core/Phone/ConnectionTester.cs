/*
 * Checks one phone connection in stages and reports each stage as a step with pass or fail, a
 * message and a help topic. RunAsync first tries a plain TCP connect to the phone's port, then
 * asks for the phone's status through GrpCtiClient, then reads its accounts. An unreachable phone
 * or a failed status call ends the run early. An untrusted certificate ends it with that
 * certificate's hash in the result, so a Trust choice can be offered. LocalAddressFor separately
 * finds which local address reaches the phone.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Click2Dial.Core.Phone;

/// <summary>
/// The connection diagnostic: a fixed list of steps, in order, each with its help topic.
/// </summary>
public static class ConnectionTester
{
    public static async Task<ConnectionTestResult> RunAsync(
        PhoneConnection connection,
        HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        // Steps accumulate in order, so the list shows how far the run got: one step when
        // unreachable, two when signing in fails, three otherwise.
        var steps = new List<TestStep>();

        var (reachable, detail) = await CanConnectAsync(connection, ct).ConfigureAwait(false);
        if (!reachable)
        {
            steps.Add(new TestStep("Phone found", false, detail, HelpTopic.PhoneAddress));
            return new ConnectionTestResult(steps, null);
        }

        steps.Add(new TestStep("Phone found", true, $"{connection.Address} answered", HelpTopic.None));

        // A caller-supplied handler replaces the client's own certificate-checking handler.
        using var client = new GrpCtiClient(connection, handler);

        var status = await client.GetPhoneStatusAsync(ct).ConfigureAwait(false);
        switch (status.Outcome)
        {
            case CtiOutcome.Success:
                steps.Add(new TestStep("Signed in", true, $"Phone is {status.Value}", HelpTopic.None));
                break;
            case CtiOutcome.CertificateNotTrusted:
                steps.Add(new TestStep("Signed in", false,
                    "The phone uses a certificate this PC doesn't know yet. Check it's your phone, then choose Trust.",
                    HelpTopic.Troubleshooting));
                // Only this exit hands back the presented certificate hash; every other exit
                // passes null.
                return new ConnectionTestResult(steps, status.CertificateSha256);
            case CtiOutcome.Refused:
                steps.Add(new TestStep("Signed in", false,
                    "The phone refused the request. Check the password, that Action URI Support is enabled and this PC's IP is in the Allowed IP List.",
                    HelpTopic.RemoteControl));
                return new ConnectionTestResult(steps, null);
            default:
                steps.Add(new TestStep("Signed in", false, status.Detail, HelpTopic.Troubleshooting));
                return new ConnectionTestResult(steps, null);
        }

        // Reached only after a successful status call; a failed accounts read still adds its step
        // and falls through to the shared return.
        var accounts = await client.GetAccountsAsync(ct).ConfigureAwait(false);
        if (!accounts.Ok)
        {
            steps.Add(new TestStep("Line registered", false, accounts.Detail, HelpTopic.Troubleshooting));
        }
        else
        {
            // Only registered accounts count; with two accounts and one registered, the step
            // passes and lists just that one's display name.
            var registered = accounts.Value!.Where(a => a.Registered).ToList();
            steps.Add(registered.Count > 0
                ? new TestStep("Line registered", true, string.Join(", ", registered.Select(a => a.DisplayName)), HelpTopic.None)
                : new TestStep("Line registered", false, "The phone isn't signed in to your phone system. Contact your IT provider.", HelpTopic.Troubleshooting));
        }

        return new ConnectionTestResult(steps, null);
    }

    private static async Task<(bool Reachable, string Detail)> CanConnectAsync(
        PhoneConnection connection,
        CancellationToken ct)
    {
        // The default port follows the scheme, 443 for HTTPS and 80 otherwise, unless the address
        // names its own port.
        var (host, port) = SplitHostPort(connection.Address, connection.UseHttps ? 443 : 80);

        using var tcp = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The connect stops after three seconds or when the caller cancels, whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));

        try
        {
            await tcp.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            return (true, "");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the three-second limit fired; the caller's own cancellation
            // propagates instead.
            return (false, $"No answer from {host} on port {port}. Check the IP address, that the phone is on, and that this PC is on the same network.");
        }
        catch (SocketException ex)
        {
            return (false, $"Couldn't reach {host}:{port} ({ex.SocketErrorCode}).");
        }
    }

    /// <summary>The address may carry its own port (192.168.1.20:8080).</summary>
    internal static (string Host, int Port) SplitHostPort(string address, int defaultPort)
    {
        if (Uri.TryCreate("http://" + address, UriKind.Absolute, out var uri) && !uri.IsDefaultPort)
            return (uri.Host.Trim('[', ']'), uri.Port);

        // No port, or an explicit :80 (the http default), falls back to defaultPort; if Uri can't
        // parse the address at all, the raw address becomes the host.
        return (uri?.Host.Trim('[', ']') ?? address, defaultPort);
    }

    /// <summary>The address this PC uses to reach the phone, for the Allowed IP List.</summary>
    public static string? LocalAddressFor(string phoneAddress)
    {
        try
        {
            var (host, port) = SplitHostPort(phoneAddress, 80);

            // An IP literal is used as is; a name resolves to its first IPv4 address, and with
            // none the method returns null.
            var target = IPAddress.TryParse(host, out var ip)
                ? ip
                : Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (target == null) return null;

            // Connecting a UDP socket sends nothing; it only asks the OS which interface
            // it would use to reach the target.
            using var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(target, port);
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return null;
        }
    }
}

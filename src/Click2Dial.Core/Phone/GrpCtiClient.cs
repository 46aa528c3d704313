/*
 * Drives a Grandstream phone over HTTP(S) by calling functions under /cgi-bin/ with the password
 * as a passcode parameter and reading the phone's JSON reply. Every public call goes through
 * SendAsync, which turns transport errors, HTTP codes and the reply's "response" field into a
 * CtiResult outcome; the read calls then map the reply's "body" into records. SendAsync and the
 * default handler's certificate callback share _lastCertificateSha256: SendAsync clears it before
 * each request, the callback fills it when it rejects a certificate, and the failure path reports
 * it. Key presses, DTMF and transfer are all built on the send-key function.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

using Click2Dial.Core.Logging;

namespace Click2Dial.Core.Phone;

/// <summary>
/// Grandstream phone control through the phone's own CGI interface.
/// </summary>
public sealed class GrpCtiClient : IDisposable
{
    /// <summary>
    /// Applies to each whole request as HttpClient.Timeout; the default handler also limits
    /// connecting to three seconds.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(4);

    private readonly PhoneConnection _connection;
    private readonly HttpClient _http;
    /// <summary>
    /// Uppercase hex SHA-256 of the certificate the callback rejected during the current request;
    /// null otherwise.
    /// </summary>
    private string? _lastCertificateSha256;

    public PhoneConnection Connection => _connection;

    public GrpCtiClient(
        PhoneConnection connection,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        _connection = connection;

        // With disposeHandler true, disposing this client also disposes the handler, a
        // caller-supplied one included. A supplied handler bypasses CreateHandler, so no
        // certificate hash is recorded with it.
        _http = new HttpClient(handler ?? CreateHandler(), disposeHandler: true)
        {
            Timeout = timeout ?? DefaultTimeout,
        };
    }

    // --- Status ---------------------------------------------------------------------

    public async Task<CtiResult<string>> GetPhoneStatusAsync(CancellationToken ct = default)
    {
        var resp = await SendAsync("api-get_phone_status", null, ct).ConfigureAwait(false);
        if (!resp.Result.Ok)
            return new CtiResult<string>(resp.Result.Outcome, null, resp.Result.Detail, resp.Result.CertificateSha256);

        // On success the reply is a JSON object, so reading "body" is valid; a number or bool body
        // becomes text, and a missing or structured body an empty string.
        return new CtiResult<string>(CtiOutcome.Success, resp.Body.TryGetProperty("body", out var body) ? AsString(body) : "");
    }

    public async Task<CtiResult<IReadOnlyList<SipAccount>>> GetAccountsAsync(CancellationToken ct = default)
    {
        var resp = await SendAsync("api-get_accounts", null, ct).ConfigureAwait(false);
        if (!resp.Result.Ok)
            return new CtiResult<IReadOnlyList<SipAccount>>(resp.Result.Outcome, null, resp.Result.Detail, resp.Result.CertificateSha256);

        // A success reply whose body isn't an array is BadResponse, not an empty list.
        if (!resp.Body.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Array)
            return new CtiResult<IReadOnlyList<SipAccount>>(CtiOutcome.BadResponse, null, "api-get_accounts: body isn't a list");

        var list = new List<SipAccount>();
        foreach (var a in body.EnumerateArray())
        {
            // Missing or unreadable fields become empty strings or 0 through AsString and AsInt,
            // so a partial entry still yields an account; "reg" counts as registered when it is 1,
            // "1" or true.
            list.Add(new SipAccount(
                AsInt(a, "id"),
                AsString(a, "name"),
                AsString(a, "sip_id"),
                AsString(a, "sip_server"),
                AsInt(a, "reg") == 1));
        }

        return new CtiResult<IReadOnlyList<SipAccount>>(CtiOutcome.Success, list);
    }

    public async Task<CtiResult<IReadOnlyList<LineStatus>>> GetLineStatusAsync(CancellationToken ct = default)
    {
        var resp = await SendAsync("api-get_line_status", null, ct).ConfigureAwait(false);
        if (!resp.Result.Ok)
            return new CtiResult<IReadOnlyList<LineStatus>>(resp.Result.Outcome, null, resp.Result.Detail, resp.Result.CertificateSha256);

        if (!resp.Body.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.Array)
            return new CtiResult<IReadOnlyList<LineStatus>>(CtiOutcome.BadResponse, null, "api-get_line_status: body isn't a list");

        var list = new List<LineStatus>();
        foreach (var l in body.EnumerateArray())
        {
            list.Add(new LineStatus(
                AsInt(l, "line"),
                AsString(l, "state"),
                AsInt(l, "acct"),
                AsInt(l, "active") == 1,
                AsInt(l, "conf") == 1,
                AsString(l, "remotename"),
                AsString(l, "remotenumber")));
        }

        return new CtiResult<IReadOnlyList<LineStatus>>(CtiOutcome.Success, list);
    }

    // --- Control --------------------------------------------------------------------

    public async Task<CtiResult> MakeCallAsync(string number, CancellationToken ct = default)
        => (await SendAsync("api-make_call", [("phonenumber", number)], ct).ConfigureAwait(false)).Result;

    public async Task<CtiResult> PhoneOperationAsync(PhoneOperation op, CancellationToken ct = default)
    {
        // An unmapped value throws here, before any request is sent.
        var cmd = op switch
        {
            PhoneOperation.EndCall => "endcall",
            PhoneOperation.HoldCall => "holdcall",
            PhoneOperation.AcceptCall => "acceptcall",
            PhoneOperation.RejectCall => "rejectcall",
            PhoneOperation.Cancel => "cancel",
            _ => throw new ArgumentOutOfRangeException(nameof(op)),
        };

        return (await SendAsync("api-phone_operation", [("cmd", cmd)], ct).ConfigureAwait(false)).Result;
    }

    /// <summary>
    /// Keys are joined with colons into one send_key request, e.g. ["XFER"] gives keys=XFER. The
    /// join runs inside this async method, so an ArgumentException from KeyFor faults the returned
    /// task instead of throwing at the call.
    /// </summary>
    public async Task<CtiResult> SendKeysAsync(IEnumerable<string> keys, CancellationToken ct = default)
        => (await SendAsync("api-send_key", [("keys", string.Join(':', keys))], ct).ConfigureAwait(false)).Result;

    /// <summary>
    /// Sends the digits as keypad presses.
    /// </summary>
    public Task<CtiResult> SendDtmfAsync(string digits, CancellationToken ct = default)
        => SendKeysAsync(digits.Select(KeyFor), ct);

    /// <summary>
    /// The transfer sequence: XFER, the number, SEND.
    ///
    /// Blind: nothing checks whether the target is ready before it starts.
    /// </summary>
    public async Task<CtiResult> TransferAsync(string number, CancellationToken ct = default)
    {
        // The first failed step's result is returned as is; later keys are not sent and earlier
        // presses are not undone.
        var step = await SendKeysAsync(new[] { "XFER" }, ct).ConfigureAwait(false);
        if (!step.Ok) return step;

        // Cancelling during either pause throws TaskCanceledException instead of returning a
        // CtiResult.
        await Task.Delay(400, ct).ConfigureAwait(false);

        step = await SendDtmfAsync(number, ct).ConfigureAwait(false);
        if (!step.Ok) return step;

        await Task.Delay(200, ct).ConfigureAwait(false);
        return await SendKeysAsync(new[] { "SEND" }, ct).ConfigureAwait(false);
    }

    public Task<CtiResult> ResumeLineAsync(int line, CancellationToken ct = default)
        => SendKeysAsync(new[] { $"LINE{line}" }, ct);

    /// <summary>
    /// Maps one dial character to a key name, e.g. "12#" becomes 1, 2, SHARP, sent as 1:2:SHARP;
    /// spaces, dashes or a plus sign throw.
    /// </summary>
    internal static string KeyFor(char c) => c switch
    {
        >= '0' and <= '9' => c.ToString(),
        '*' => "STAR",
        '#' => "SHARP",
        _ => throw new ArgumentException($"'{c}' isn't a keypad key", nameof(c)),
    };

    // --- Request --------------------------------------------------------------------

    internal Uri BuildUri(string function, IEnumerable<(string, string)>? args)
    {
        // The address goes in unescaped, so it may carry a port. The password and argument values
        // are percent-escaped, but argument names are not; e.g. make_call with "+4930" appends
        // &phonenumber=%2B4930.
        var sb = new System.Text.StringBuilder();
        sb.Append(_connection.UseHttps ? "https://" : "http://")
          .Append(_connection.Address)
          .Append("/cgi-bin/")
          .Append(function)
          .Append("?passcode=").Append(Uri.EscapeDataString(_connection.Password));

        foreach (var (name, value) in args ?? Array.Empty<(string, string)>())
            sb.Append('&').Append(name).Append('=').Append(Uri.EscapeDataString(value));

        return new Uri(sb.ToString());
    }

    private async Task<(CtiResult Result, JsonElement Body)> SendAsync(
        string function,
        IEnumerable<(string Name, string Value)>? args,
        CancellationToken ct)
    {
        var uri = BuildUri(function, args);
        // Cleared first, so a hash left by an earlier request can't be reported for this one.
        _lastCertificateSha256 = null;

        try
        {
            using var response = await _http.GetAsync(uri, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var detail = $"{function}: HTTP {(int)response.StatusCode}";
                AppLog.Write("cti", detail);

                // 401 and 403 count as Refused; any other non-success code is BadResponse.
                var outcome = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? CtiOutcome.Refused
                    : CtiOutcome.BadResponse;
                return (new CtiResult(outcome, detail), default);
            }

            JsonElement root;
            try
            {
                // Clone keeps the element usable independent of the parsed document.
                root = JsonDocument.Parse(text).RootElement.Clone();
            }
            catch (JsonException)
            {
                return (new CtiResult(CtiOutcome.BadResponse, $"{function}: reply isn't JSON"), default);
            }

            // The phone's envelope is { "response": "success"|"error", "body": ... }.
            // An HTTP success whose response says "error" is still a refusal.
            var phoneStatus = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("response", out var r) ? AsString(r) : "";

            // The match ignores case; only this path returns Success with the parsed root, which
            // the read methods then query.
            if (phoneStatus.Equals("success", StringComparison.OrdinalIgnoreCase))
                return (CtiResult.Success, root);

            var phoneBody = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("body", out var b) ? AsString(b) : "";

            AppLog.Write("cti", $"{function}: phone said {phoneStatus} ({phoneBody})");
            // "error" becomes Refused with the phone's body text; any other value, including a
            // missing field or a non-object reply, becomes BadResponse.
            return (phoneStatus.Equals("error", StringComparison.OrdinalIgnoreCase)
                ? new CtiResult(CtiOutcome.Refused, $"{function}: {phoneBody}")
                : new CtiResult(CtiOutcome.BadResponse, $"{function}: response '{phoneStatus}'"), root);
        }
        catch (HttpRequestException ex) when (_lastCertificateSha256 != null || ex.InnerException is AuthenticationException)
        {
            // Checked before the general case: a recorded hash or an authentication failure means
            // the TLS handshake failed. The hash can still be null, e.g. with a caller-supplied
            // handler.
            return (new CtiResult(CtiOutcome.CertificateNotTrusted, "the phone's HTTPS certificate isn't trusted", _lastCertificateSha256), default);
        }
        catch (HttpRequestException ex)
        {
            // Other request failures, such as refused connections or failed name lookups, count as
            // unreachable.
            return (new CtiResult(CtiOutcome.Unreachable, $"{function}: {ex.Message}"), default);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The timeout fired, not the caller.
            return (new CtiResult(CtiOutcome.Timeout, $"{function}: no reply within {_http.Timeout.TotalSeconds:0} s"), default);
        }
        catch (SocketException ex)
        {
            return (new CtiResult(CtiOutcome.Unreachable, $"{function}: {ex.Message}"), default);
        }
    }

    // --- Plumbing -------------------------------------------------------------------

    private SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            // Short-lived pooled connections, so a stale keep-alive socket isn't kept for long.
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(3),

            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // With no certificate there is nothing to hash or compare, so the handshake
                    // fails.
                    if (cert == null) return false;

                    // The fingerprint is SHA-256 over the certificate's DER bytes as uppercase hex
                    // without separators, the same form compared with the pin and handed back for
                    // pinning.
                    var presented = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));

                    // A pinned certificate must match exactly.
                    var pinned = _connection.PinnedCertificateSha256;
                    if (pinned != null)
                    {
                        // A matching pin is accepted even when the chain has policy errors, such
                        // as a self-signed certificate.
                        if (string.Equals(pinned, presented, StringComparison.OrdinalIgnoreCase))
                            return true;

                        // A certificate that changed is a different phone, or its own reset.
                        _lastCertificateSha256 = presented;
                        // A mismatch rejects even a certificate the system would accept.
                        return false;
                    }

                    // Without a pin, a certificate passes only when system validation reported no
                    // errors.
                    if (errors == SslPolicyErrors.None)
                        return true;

                    // Not yet pinned: the hash is recorded so the caller can show the user
                    // what is being trusted.
                    _lastCertificateSha256 = presented;
                    // SendAsync reports this rejection as CertificateNotTrusted carrying the hash.
                    return false;
                },
            },
        };
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Numbers keep their raw JSON text, so 2.50 stays "2.50"; null, objects and arrays give an
    /// empty string.
    /// </summary>
    private static string AsString(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? "",
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        _ => "",
    };

    private static string AsString(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var p) ? AsString(p) : "";

    /// <summary>
    /// An integer number or numeric string parses; otherwise "true" gives 1 and anything else 0,
    /// e.g. a missing field, false or 1.5.
    /// </summary>
    private static int AsInt(JsonElement obj, string name)
        => int.TryParse(AsString(obj, name), out var i) ? i : (AsString(obj, name) == "true" ? 1 : 0);
}

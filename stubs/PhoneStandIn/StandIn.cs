// Part of the phone stand-in (not the phone's own code): the web server and its options.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PhoneStandIn;

/// <summary>
/// Options: --port (8080), --password (admin), --https (a self-signed certificate made at start),
/// --lines (2), --accounts and --unregistered (comma-separated "sipid" or "sipid:name"; by default
/// one registered account, 201).
/// </summary>
public static class StandIn
{
    public static WebApplication Build(string[] args, out string? fingerprint)
    {
        // --https is a bare flag, which the configuration's command line reader can't take.
        var https = args.Contains("--https");
        var builder = WebApplication.CreateSlimBuilder(args.Where(a => a != "--https").ToArray());
        var config = builder.Configuration;
        var port = config.GetValue("port", 8080);
        var password = config["password"] ?? "admin";

        X509Certificate2? certificate = https ? MakeCertificate() : null;
        var sha256 = certificate is null ? null : Convert.ToHexString(SHA256.HashData(certificate.RawData));
        fingerprint = sha256;
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l =>
        {
            if (certificate is not null) l.UseHttps(certificate);
        }));
        builder.Logging.ClearProviders();

        var phone = new Phone(
            config.GetValue("lines", 2),
            Accounts(config["accounts"] ?? "201:Desk phone", registered: true)
                .Concat(Accounts(config["unregistered"] ?? "", registered: false)));
        builder.Services.AddSingleton(phone);

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            // The passcode is hidden in the log, as the real phone's log would hide it.
            var query = string.Join('&', context.Request.Query.Select(q => q.Key == "passcode" ? "passcode=***" : $"{q.Key}={q.Value}"));
            Console.WriteLine($"#{Interlocked.Increment(ref phone.Requests)} {context.Request.Method} {context.Request.Path}?{query}");
            await next();
        });

        app.MapGet("/cgi-bin/{function}", (string function, HttpRequest request) =>
        {
            if (request.Query["passcode"] != password)
                return Envelope(new Reply(false, "unauthorized"));
            var reply = function switch
            {
                "api-get_phone_status" => phone.Status(),
                "api-get_accounts" => phone.AccountList(),
                "api-get_line_status" => phone.LineList(),
                "api-make_call" => phone.MakeCall(request.Query["phonenumber"].ToString()),
                "api-phone_operation" => phone.Operation(request.Query["cmd"].ToString()),
                "api-send_key" => phone.SendKeys(request.Query["keys"].ToString().Split(':', StringSplitOptions.RemoveEmptyEntries)),
                _ => new Reply(false, "unknown function"),
            };
            return Envelope(reply);
        });

        // The stand-in's own control, not part of the phone's API: a call comes in.
        app.MapGet("/stub/ring", (string number, string? name) => Envelope(phone.Ring(number, name ?? "")));

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            Console.WriteLine($"Phone stand-in on {(https ? "https" : "http")}://127.0.0.1:{port}");
            if (sha256 is not null)
                Console.WriteLine($"Certificate SHA-256: {sha256}");
        });
        return app;
    }

    /// <summary>The phone's JSON envelope: {"response":"success"|"error","body":…}.</summary>
    private static IResult Envelope(Reply reply) =>
        Results.Json(new { response = reply.Ok ? "success" : "error", body = reply.Body });

    private static IEnumerable<Account> Accounts(string list, bool registered) =>
        list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(a => a.Split(':', 2))
            .Select(a => new Account(a[0], a.Length > 1 ? a[1] : "", registered));

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Phone stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Exported and loaded again so the key is usable by the TLS stack on Windows too.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}

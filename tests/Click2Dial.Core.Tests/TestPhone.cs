/*
 * Starts the local phone web app on a free loopback port with a fixed password, and stops it again
 * when a test ends. Tests use Connection to build PhoneConnection values for it, and State to
 * drive its calls or count its requests. WaitFor polls a read until its condition holds or time
 * runs out.
 */
using System.Net;
using System.Net.Sockets;
using Click2Dial.Core.Phone;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using PhoneStandIn;

namespace Click2Dial.Core.Tests;

/// <summary>The phone stand-in from stubs/, started on a free loopback port for one test.</summary>
public sealed class TestPhone : IAsyncDisposable
{
    public const string Password = "s3cret";
    private readonly WebApplication _app;

    private TestPhone(WebApplication app, int port, string? fingerprint) =>
        (_app, Port, Fingerprint) = (app, port, fingerprint);

    public int Port { get; }
    public string? Fingerprint { get; }
    /// <summary>
    /// This resolves the Phone object from the app's services, so tests can make calls ring on it
    /// and read its request count.
    /// </summary>
    public PhoneStandIn.Phone State => _app.Services.GetRequiredService<PhoneStandIn.Phone>();

    public static async Task<TestPhone> StartAsync(params string[] args)
    {
        var port = FreePort();
        // Test arguments come after the port and password. The fingerprint comes back non-null
        // only when the phone is served over HTTPS.
        var app = StandIn.Build(["--port", port.ToString(), "--password", Password, .. args], out var fingerprint);
        await app.StartAsync();
        return new TestPhone(app, port, fingerprint);
    }

    public PhoneConnection Connection(string password = Password, string? pin = null) =>
        new($"127.0.0.1:{Port}", Fingerprint is not null, password, pin);

    public Task StopAsync() => _app.StopAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public static int FreePort()
    {
        // Port 0 asks the system for a free port, which is read back and released at once.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Polls until the condition holds, failing after the given seconds.</summary>
    public static async Task<T> WaitFor<T>(Func<Task<T>> read, Func<T, bool> condition, int seconds = 5)
    {
        // Each pass reads, returns if the condition holds, and fails if the deadline has passed,
        // with the last value in the failure message. It then waits 50 ms. At least one read
        // always happens.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(50))
        {
            var value = await read();
            if (condition(value)) return value;
            Assert.True(DateTime.UtcNow < deadline, $"still waiting: {value}");
        }
    }
}

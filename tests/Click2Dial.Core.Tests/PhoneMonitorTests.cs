/*
 * Checks how PhoneMonitor publishes PhoneSnapshot values, both through its Updated event and its
 * Latest property. Health polls Latest for up to 3 seconds until it reaches a given health.
 * Starting gives Connecting and then Online. RefreshNow forces a poll at once. Starting with null
 * gives NotConfigured and clears Client.
 */
using System.Collections.Concurrent;
using Click2Dial.Core.Phone;

namespace Click2Dial.Core.Tests;

public class PhoneMonitorTests
{
    private static Task<PhoneSnapshot> Health(PhoneMonitor monitor, PhoneHealth health) =>
        TestPhone.WaitFor(() => Task.FromResult(monitor.Latest), s => s.Health == health, seconds: 3);

    [Fact]
    public async Task Publishes_connecting_then_online_and_a_new_call_after_refresh()
    {
        await using var phone = await TestPhone.StartAsync();
        await using var monitor = new PhoneMonitor();
        // The queue is concurrent so the monitor's event handler and the test's reads cannot race.
        var published = new ConcurrentQueue<PhoneHealth>();
        monitor.Updated += (_, s) => published.Enqueue(s.Health);

        await monitor.StartAsync(phone.Connection());
        var online = await Health(monitor, PhoneHealth.Online);
        Assert.Equal([PhoneHealth.Connecting, PhoneHealth.Online], published);
        Assert.Equal(2, online.Lines.Count);
        // The phone's default setup has a single account named "Desk phone".
        Assert.Equal("Desk phone", Assert.Single(online.Accounts).Name);

        Assert.True((await monitor.Client!.MakeCallAsync("0123")).Ok);
        monitor.RefreshNow();
        // Well inside the slow poll interval, so only the refresh can bring the call.
        var calling = await TestPhone.WaitFor(() => Task.FromResult(monitor.Latest), s => s.InCall, seconds: 2);
        Assert.Equal("0123", calling.Current!.RemoteNumber);

        await monitor.StartAsync(null);
        Assert.Equal(PhoneHealth.NotConfigured, published.Last());
        Assert.Null(monitor.Client);
    }

    [Fact]
    public async Task Wrong_password_publishes_refused_and_stops_polling()
    {
        await using var phone = await TestPhone.StartAsync();
        await using var monitor = new PhoneMonitor();

        await monitor.StartAsync(phone.Connection("wrong"));
        await Health(monitor, PhoneHealth.Refused);
        // This snapshots the request count. If it is unchanged after a forced refresh and a 300 ms
        // wait, the monitor made no further requests once it was refused.
        var requests = phone.State.Requests;
        monitor.RefreshNow();
        await Task.Delay(300);

        Assert.Equal(requests, phone.State.Requests);
    }

    [Fact]
    public async Task Stand_in_gone_publishes_offline_and_keeps_the_accounts()
    {
        await using var phone = await TestPhone.StartAsync();
        await using var monitor = new PhoneMonitor();
        await monitor.StartAsync(phone.Connection());
        await Health(monitor, PhoneHealth.Online);

        // With the server stopped, the refresh finds the phone offline. The lines are cleared but
        // the accounts from the last good read are kept.
        await phone.StopAsync();
        monitor.RefreshNow();

        var offline = await Health(monitor, PhoneHealth.Offline);
        Assert.Empty(offline.Lines);
        Assert.Single(offline.Accounts);
    }
}

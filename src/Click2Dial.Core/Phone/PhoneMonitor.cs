using Click2Dial.Core.Logging;

namespace Click2Dial.Core.Phone;

/// <summary>
/// Polls line status and SIP registration, publishing changes.
/// </summary>
/// <remarks>
/// Owns its client: created from the factory on start, disposed on stop and dispose,
/// so no connection outlives its use.
/// </remarks>
public sealed class PhoneMonitor(Func<PhoneConnection, GrpCtiClient>? clientFactory = null) : IAsyncDisposable
{
    /// <summary>Poll interval while fast polling is on.</summary>
    public static readonly TimeSpan FastInterval = TimeSpan.FromSeconds(1);
    /// <summary>Poll interval otherwise.</summary>
    public static readonly TimeSpan SlowInterval = TimeSpan.FromSeconds(5);
    /// <summary>How long before SIP registrations are read again.</summary>
    public static readonly TimeSpan AccountsInterval = TimeSpan.FromSeconds(30);
    // The longest the back-off between offline polls grows to.
    private static readonly TimeSpan MaxOfflineInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Without a factory each session gets a plain GrpCtiClient; tests can pass their own to avoid
    /// a real phone.
    /// </summary>
    private readonly Func<PhoneConnection, GrpCtiClient> _clientFactory = clientFactory
        ?? (connection => new GrpCtiClient(connection));
    private GrpCtiClient? _client;
    private CancellationTokenSource? _loopCts;
    private Task? _loop;
    /// <summary>
    /// Starts at zero so a wait runs its full interval unless RefreshNow releases it.
    /// </summary>
    private SemaphoreSlim _wake = new(0);
    public PhoneSnapshot Latest { get; private set; } = PhoneSnapshot.Initial(PhoneHealth.NotConfigured);
    /// <summary>The client in use, or null when not started.</summary>
    public GrpCtiClient? Client => _client;
    private bool _fast;
    private IReadOnlyList<SipAccount> _accounts = [];
    private DateTimeOffset _accountsAt = DateTimeOffset.MinValue;

    /// <summary>Raised, on a background thread, whenever the snapshot changes.</summary>
    public event EventHandler<PhoneSnapshot>? Updated;
    public bool Fast
    {
        get => _fast;
        set
        {
            _fast = value;
            if (value)
            {
                RefreshNow();
            }
        }
    }


    /// <summary>Start polling the given phone, replacing any previous session.</summary>
    public async Task StartAsync(PhoneConnection? connection)
    {
        await StopAsync();
        if (connection is null)
        {
            Publish(PhoneSnapshot.Initial(PhoneHealth.NotConfigured));
            return;
        }

        _client = _clientFactory(connection);
        _accounts = [];
        _accountsAt = DateTimeOffset.MinValue;
        // A fresh semaphore per session stops a refresh requested during the old session from
        // cutting the new session's first wait short.
        _wake = new SemaphoreSlim(0);
        _loopCts = new CancellationTokenSource();
        Publish(PhoneSnapshot.Initial(PhoneHealth.Connecting));
        _loop = Task.Run(() => LoopAsync(_client, _loopCts.Token));
    }

    /// <summary>Poll immediately rather than waiting out the current interval.</summary>
    public void RefreshNow()
    {
        // The count is held at one so several refresh requests collapse into a single early poll
        // rather than a burst.
        if (_wake.CurrentCount == 0)
        {
            _wake.Release();
        }
    }

    /// <summary>Stop polling and dispose the client, from any state. Safe to call anytime.</summary>
    public async Task StopAsync()
    {
        if (_loopCts is null)
        {
            return;
        }

        // Cancel first so the loop leaves its wait, then await it before disposing, so no call is
        // still using the client.
        await _loopCts.CancelAsync();
        try
        {
            if (_loop is not null)
            {
                await _loop;
            }
        }
        catch (OperationCanceledException)
        {
        }
        _loopCts.Dispose();
        _loopCts = null;
        _loop = null;
        // The client is disposed only after the loop has finished, and the next StartAsync creates
        // a new one.
        _client?.Dispose();
        _client = null;
    }

    private async Task LoopAsync(GrpCtiClient client, CancellationToken ct)
    {
        // The offline back-off doubles after each failed poll up to MaxOfflineInterval: 5, 10, 20,
        // 30, 30 seconds. Any success resets it.
        var offlineDelay = SlowInterval;
        while (!ct.IsCancellationRequested)
        {
            var lines = await client.GetLineStatusAsync(ct);
            if (lines.Ok)
            {
                offlineDelay = SlowInterval;
                // _accountsAt starts at MinValue, so registrations are read on the first
                // successful poll of each session.
                if (DateTimeOffset.Now - _accountsAt >= AccountsInterval)
                {
                    var accounts = await client.GetAccountsAsync(ct);
                    if (accounts.Ok)
                    {
                        _accounts = accounts.Value;
                        _accountsAt = DateTimeOffset.Now;
                    }
                }
                Publish(new PhoneSnapshot(PhoneHealth.Online, lines.Value, _accounts, "", DateTimeOffset.Now));
                // Fast is read on every pass, so switching it changes the next wait without
                // restarting.
                await WaitAsync(Fast ? FastInterval : SlowInterval, ct);
                continue;
            }

            // A refusal never fixes itself, so stop hammering and say so.
            switch (lines.Outcome)
            {
                case CtiOutcome.Refused:
                    AppLog.Write("monitor", "phone refused; stopping until settings change (" + lines.Detail + ")");
                    Publish(new PhoneSnapshot(PhoneHealth.Refused, [], [], lines.Detail, DateTimeOffset.Now));
                    // Returning ends the loop for good, and only another StartAsync resumes
                    // polling.
                    return;
                case CtiOutcome.CertificateNotTrusted:
                    AppLog.Write("monitor", "phone certificate not trusted; stopping");
                    Publish(new PhoneSnapshot(PhoneHealth.CertificateProblem, [], [], lines.Detail, DateTimeOffset.Now));
                    return;
            }

            // Only the first failure of an outage is recorded, not every retry.
            if (Latest.Health != PhoneHealth.Offline)
            {
                AppLog.Write("monitor", "phone offline: " + lines.Detail);
            }
            // The last known registrations are kept while offline, and the lines are cleared.
            Publish(new PhoneSnapshot(PhoneHealth.Offline, [], _accounts, lines.Detail, DateTimeOffset.Now));
            await WaitAsync(offlineDelay, ct);
            offlineDelay = TimeSpan.FromTicks(Math.Min(offlineDelay.Ticks * 2, MaxOfflineInterval.Ticks));
        }
    }

    private async Task WaitAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            // The wait ends early on a release, and its result is ignored. Cancellation simply
            // returns so the loop can see the token.
            await _wake.WaitAsync(delay, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    private void Publish(PhoneSnapshot snapshot)
    {
        // Lines and accounts are compared element by element. The timestamp is left out, so a poll
        // that changes nothing still updates Latest but raises no event.
        var changed = snapshot.Health != Latest.Health
            || !snapshot.Lines.SequenceEqual(Latest.Lines)
            || !snapshot.Accounts.SequenceEqual(Latest.Accounts)
            || snapshot.Detail != Latest.Detail;
        Latest = snapshot;
        if (changed)
        {
            Updated?.Invoke(this, snapshot);
        }
    }
    public async ValueTask DisposeAsync() => await StopAsync();
}

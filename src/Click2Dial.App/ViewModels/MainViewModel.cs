/*
 * Turns a phone snapshot into bindable state for the dialler view: a health headline with detail
 * and colour, account and line lists, a call mode, and the hold button label. Apply sets most of
 * this on each call. It rebuilds both lists from scratch and derives Mode from the snapshot.
 * Changes to Mode also refresh IsIdle, IsRinging, IsInCall and NumberPlaceholder. CleanNumber runs
 * the typed Number through a dial plan.
 */
using System.Collections.ObjectModel;
using Click2Dial.Core.Dialing;
using Click2Dial.Core.Phone;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace Click2Dial.App.ViewModels;

/// <summary>The dialler's state.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Looks a brush up by key in the application's resources; the HealthBrush initialiser calls it
    /// during construction, so the application's resources must already be loaded.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key]!;

    [ObservableProperty]
    private string _healthText = "Starting…";

    [ObservableProperty]
    private string _healthDetail = "";

    [ObservableProperty]
    private Brush _healthBrush = Res("RalnonoTextFaintBrush");

    [ObservableProperty]
    private bool _needsAttention;

    /// <summary>
    /// Without these notifications, bindings to the four derived properties would go stale whenever
    /// Mode changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle), nameof(IsRinging), nameof(IsInCall), nameof(NumberPlaceholder))]
    private CallMode _mode = CallMode.Idle;

    [ObservableProperty]
    private string _holdLabel = "Hold";

    [ObservableProperty]
    private bool _hasActiveLines;

    [ObservableProperty]
    private bool _canUsePhone;

    [ObservableProperty]
    private string _number = "";

    public bool IsIdle => Mode == CallMode.Idle;
    public bool IsRinging => Mode == CallMode.Ringing;
    public bool IsInCall => Mode == CallMode.InCall;
    public string NumberPlaceholder => IsInCall ? "Keypad sends tones" : "Enter a number";

    public ObservableCollection<AccountItem> Accounts { get; } = [];
    public ObservableCollection<LineItem> Lines { get; } = [];

    /// <summary>The snapshot's current line, set by <see cref="Apply"/>.</summary>
    public LineStatus? CurrentLine { get; private set; }

    public void Apply(PhoneSnapshot s, string phoneAddress)
    {
        // Captured before Mode is reassigned so the last step can tell which transition happened.
        var previous = Mode;

        NeedsAttention = s.Health is PhoneHealth.Refused or PhoneHealth.CertificateProblem;
        // Only Online enables the phone. In the switch below, each health value with its own arm
        // wins. Any other value reaches the call-state arms, which are checked in order: ringing,
        // then on hold, then in a call.
        CanUsePhone = s.Health == PhoneHealth.Online;

        (HealthText, HealthDetail, HealthBrush) = s.Health switch
        {
            PhoneHealth.NotConfigured => ("Not set up", "Open Settings to connect your phone.", Res("RalnonoAmberBrush")),
            PhoneHealth.Connecting => ("Connecting…", phoneAddress, Res("RalnonoTextFaintBrush")),
            PhoneHealth.Offline => ("Phone not responding", $"{phoneAddress}: still trying", Res("RalnonoRedBrush")),
            PhoneHealth.Refused => ("Phone refused the connection", "Check the password and the phone's Remote Control settings. Updates are paused.", Res("RalnonoRedBrush")),
            PhoneHealth.CertificateProblem => ("Phone certificate changed", "The phone's HTTPS certificate isn't the one you trusted. Check Settings.", Res("RalnonoRedBrush")),
            _ when s.Ringing is not null => ("Incoming call", phoneAddress, Res("RalnonoCyanBrush")),
            _ when s.Current?.Activity == LineActivity.OnHold => ("Call on hold", phoneAddress, Res("RalnonoAmberBrush")),
            _ when s.InCall => ("In a call", phoneAddress, Res("RalnonoGreenBrush")),
            _ => ("Ready", phoneAddress, Res("RalnonoGreenBrush")),
        };

        Accounts.Clear();
        // An account is skipped only when both SipId and Name are empty. A registered account with
        // SipId "201" and DisplayName "Front desk" shows "201". If the SipId equals the display
        // name, it shows "Registered" instead.
        foreach (var a in s.Accounts.Where(a => a.SipId.Length > 0 || a.Name.Length > 0))
            Accounts.Add(new AccountItem(a.DisplayName,
                a.Registered ? (a.SipId.Length > 0 && a.SipId != a.DisplayName ? a.SipId : "Registered") : "Not registered",
                a.Registered ? Res("RalnonoGreenBrush") : Res("RalnonoRedBrush")));

        Lines.Clear();
        // Lines whose activity is Other never appear, so HasActiveLines ignores them.
        foreach (var l in s.Lines.Where(l => l.Activity != LineActivity.Other))
        {
            // Activities without an arm show the phone's raw State text in the muted colour.
            var (state, brush) = l.Activity switch
            {
                LineActivity.Ringing => ("Ringing", Res("RalnonoCyanBrush")),
                LineActivity.Dialling => ("Calling", Res("RalnonoCyanBrush")),
                LineActivity.Connected => (l.Conference ? "Conference" : "In call", Res("RalnonoGreenBrush")),
                LineActivity.OnHold => ("On hold", Res("RalnonoAmberBrush")),
                LineActivity.Failed => ("Call failed", Res("RalnonoRedBrush")),
                _ => (l.State, Res("RalnonoTextMutedBrush")),
            };
            Lines.Add(new($"Line {l.Line} · {state}", l.RemoteDisplay, brush));
        }
        HasActiveLines = Lines.Count > 0;

        CurrentLine = s.Current;
        // Ringing mode applies only outside a call; a second call ringing during a call keeps
        // InCall.
        Mode = s.Ringing is not null && !s.InCall ? CallMode.Ringing
             : s.InCall ? CallMode.InCall
             : CallMode.Idle;
        HoldLabel = s.Current?.Activity == LineActivity.OnHold ? "Resume" : "Hold";

        // The box is cleared on entering or leaving a call, because in a call the keypad sends
        // tones. Moving between Idle and Ringing keeps the typed number.
        if (previous != Mode && (Mode == CallMode.InCall || previous == CallMode.InCall))
            Number = "";
    }

    /// <summary>The current number normalised by the dial plan, null if it's unusable.</summary>
    public string? CleanNumber(DialPlan plan)
        => PhoneNumber.TryNormalise(Number, plan, out var clean) ? clean : null;
}

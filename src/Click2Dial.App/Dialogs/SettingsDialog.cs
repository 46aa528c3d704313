/*
 * Shows the settings dialog, which fills its controls from a stored AppSettings and, when Save
 * passes its checks, builds a new AppSettings into Result. The constructor copies the values into
 * the controls, wires the handlers and lays out the page through Build. The test button runs a
 * connection check with whatever is typed at that moment and lists each step. For an untrusted
 * HTTPS certificate it offers a trust prompt. A trusted fingerprint is held in _pendingPin and
 * reaches the saved settings only through PinFor. A blank password box keeps the stored protected
 * password.
 */
using System.Net.Http;
using Click2Dial.App.Services;
using Click2Dial.Core.Phone;
using Click2Dial.Core.Settings;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Click2Dial.App.Dialogs;

/// <summary>
/// The whole configuration screen, in plain language.
/// </summary>
public sealed class SettingsDialog : ContentDialog
{
    /// <summary>
    /// Settings passed in. This supplies the stored password, pin, dial plan and recent calls that
    /// the dialog carries over unedited.
    /// </summary>
    private readonly AppSettings _original;
    private readonly TextBox _address = new() { Header = "Phone IP address", PlaceholderText = "e.g. 192.168.1.50" };

    private readonly ToggleSwitch _https = new()
    {
        Header = "Use HTTPS",
        OnContent = "On (recommended if the phone supports it)",
        OffContent = "Off",
    };

    private readonly TextBox _username = new() { Header = "Username" };
    private readonly PasswordBox _password = new() { Header = "Admin password" };

    private readonly StackPanel _testResults = new() { Spacing = 6 };
    private readonly Button _testButton = new() { Content = "Test connection" };
    private readonly ProgressRing _testRing = new() { Width = 18, Height = 18, IsActive = false };
    private readonly InfoBar _certBar = new()
    {
        Severity = InfoBarSeverity.Warning,
        IsClosable = false,
        Title = "Trust this phone?",
    };

    private readonly TextBlock _localIp = new() { IsTextSelectionEnabled = true, FontWeight = FontWeights.SemiBold };
    private readonly ToggleSwitch _confirm = new() { Header = "Ask before dialling a link" };
    private readonly ToggleSwitch _convert = new() { Header = "Turn +44 numbers into 0… (and +33 into 0033…)" };
    private readonly TextBox _outsideLine = new()
    {
        Header = "Outside-line prefix (if your system needs one)",
        PlaceholderText = "none",
        MaxLength = 4,
    };
    private readonly ToggleSwitch _startup = new() { Header = "Start Click2Dial when I sign in to Windows" };
    private readonly TextBlock _defaultState = new() { TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Starts as the stored fingerprint and is replaced when the user trusts a certificate. PinFor
    /// reads it for both tests and saving.
    /// </summary>
    private string? _pendingPin;

    /// <summary>
    /// Assigned only in OnSave after validation passes, so it is unset until Save succeeds.
    /// </summary>
    public AppSettings Result { get; private set; }

    public SettingsDialog(AppSettings settings)
    {
        _original = settings;
        _pendingPin = settings.PinnedCertificateSha256;

        Title = "Settings";
        PrimaryButtonText = "Save";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;

        _address.Text = settings.PhoneAddress;
        _https.IsOn = settings.UseHttps;
        _username.Text = settings.Username;
        // The stored password is never put back into the box. The placeholder only signals that
        // one exists.
        _password.PlaceholderText = settings.ProtectedPassword is null ? "" : "Saved (leave blank to keep it)";
        _confirm.IsOn = settings.ConfirmBeforeDialling;
        _convert.IsOn = settings.DialPlan.ConvertInternational;
        _outsideLine.Text = settings.DialPlan.OutsideLinePrefix;
        _startup.IsOn = settings.StartWithWindows;
        _certBar.IsOpen = false;

        // Recomputed when focus leaves the box rather than on every keystroke.
        _address.LostFocus += (_, _) => UpdateLocalIp();
        // Earlier test results describe the old address, so they are cleared as soon as the text
        // changes.
        _address.TextChanged += (_, _) => _testResults.Children.Clear();

        _testButton.Click += async (_, _) => await TestAsync();

        // Runs before the dialog closes, so OnSave can cancel closing.
        PrimaryButtonClick += OnSave;

        Content = new ScrollViewer
        {
            MaxHeight = 620,
            Padding = new Thickness(0, 0, 12, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = Build(),
        };

        UpdateLocalIp();
        UpdateDefaultState();
    }

    private StackPanel Build()
    {
        var panel = new StackPanel { Spacing = 12 };

        panel.Children.Add(Heading("Your phone"));
        panel.Children.Add(_address);
        panel.Children.Add(_https);
        panel.Children.Add(_username);
        panel.Children.Add(_password);

        var testRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        testRow.Children.Add(_testButton);
        testRow.Children.Add(_testRing);
        panel.Children.Add(testRow);
        panel.Children.Add(_testResults);

        var trustButton = new Button { Content = "Trust this certificate" };
        trustButton.Click += async (_, _) =>
        {
            // Tag holds the raw fingerprint set by TestAsync. The test reruns so that it now uses
            // this pin.
            _pendingPin = _certBar.Tag as string;
            _certBar.IsOpen = false;
            await TestAsync();
        };
        _certBar.ActionButton = trustButton;
        panel.Children.Add(_certBar);

        var localIpRow = new StackPanel { Spacing = 4 };
        localIpRow.Children.Add(Caption("This PC's IP address. Put it in the phone's Action URI Allowed IP List:"));
        var ipCopy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        ipCopy.Children.Add(_localIp);
        var copy = new HyperlinkButton { Content = "Copy", Padding = new Thickness(4, 0, 4, 0) };
        copy.Click += (_, _) =>
        {
            // Copies exactly what is displayed, which can be a placeholder message instead of an
            // address.
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(_localIp.Text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        };
        ipCopy.Children.Add(copy);
        localIpRow.Children.Add(ipCopy);
        panel.Children.Add(localIpRow);

        var helpLink = new HyperlinkButton { Content = "What do I need to set on the phone?", Padding = new Thickness(0) };
        helpLink.Click += (_, _) => HelpWindow.Show(HelpTopic.RemoteControl);
        panel.Children.Add(helpLink);

        panel.Children.Add(Heading("Dialling"));
        panel.Children.Add(_confirm);
        panel.Children.Add(_convert);
        panel.Children.Add(_outsideLine);

        panel.Children.Add(Heading("Phone links"));
        panel.Children.Add(_defaultState);
        var defaultButton = new Button { Content = "Choose Click2Dial for phone links…" };
        defaultButton.Click += (_, _) => ProtocolRegistration.OpenDefaultAppsSettings();
        panel.Children.Add(defaultButton);

        panel.Children.Add(_startup);

        return panel;
    }

    private async Task TestAsync()
    {
        _testResults.Children.Clear();
        _certBar.IsOpen = false;

        // An empty box means "keep the stored one", so the test falls back to the saved password.
        string password = _password.Password.Length > 0 ? _password.Password : _original.Password;

        if (_address.Text.Trim().Length == 0 || string.IsNullOrEmpty(password))
        {
            _testResults.Children.Add(Caption("Enter the phone's IP address and admin password first."));
            return;
        }

        // Disabled to stop overlapping tests. The finally block re-enables it even if the test
        // throws.
        _testButton.IsEnabled = false;
        _testRing.IsActive = true;
        try
        {
            var connection = new PhoneConnection(_address.Text.Trim(), _https.IsOn, password, PinFor(_address.Text.Trim(), _https.IsOn));
            var result = await ConnectionTester.RunAsync(connection);

            foreach (var step in result.Steps)
            {
                _testResults.Children.Add(StepRow(step));
            }

            // The trust bar opens only when the tester reports an untrusted certificate
            // fingerprint.
            if (result.UntrustedCertificateSha256 is { } fingerprint)
            {
                _certBar.Message = "Fingerprint (SHA-256): " + Pretty(fingerprint) +
                    ". Only trust it if this is your phone on your own network.";
                _certBar.Tag = fingerprint;
                _certBar.IsOpen = true;
            }
        }
        finally
        {
            _testButton.IsEnabled = true;
            _testRing.IsActive = false;
            UpdateLocalIp();
        }
    }

    /// <summary>
    /// Without HTTPS there is no pin. For the stored address it returns the pending pin, whether
    /// stored or newly trusted. For a different address it returns a pin only if the user trusted a
    /// new certificate in this dialog. Example: the stored address .50 has pin P, and the user
    /// types .51 without trusting anything, so _pendingPin equals P and the result is null.
    /// </summary>
    private string? PinFor(string address, bool https)
    {
        if (!https)
        {
            return null;
        }

        return address == _original.PhoneAddress || _pendingPin != _original.PinnedCertificateSha256
            ? _pendingPin
            : null;
    }

    private FrameworkElement StepRow(TestStep step)
    {
        var row = new StackPanel { Spacing = 2 };

        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Shows a tick or a cross, tinted with a green or red brush from the application
        // resources.
        line.Children.Add(new FontIcon
        {
            Glyph = step.Passed ? "\uE73E" : "\uE711",
            FontSize = 14,
            Foreground = (Brush)Application.Current.Resources[
                step.Passed ? "RalnonoGreenBrush" : "RalnonoRedBrush"],
        });
        line.Children.Add(new TextBlock { Text = step.Title, FontWeight = FontWeights.SemiBold });
        row.Children.Add(line);

        // The 22 left margin is the 14 icon width plus the 8 spacing, so the detail lines up under
        // the title.
        if (step.Detail.Length > 0)
        {
            row.Children.Add(Caption(step.Detail, new Thickness(22, 0, 0, 0)));
        }

        // A help link appears only for failed steps that name a help topic.
        if (!step.Passed && step.Help is not HelpTopic.None)
        {
            var link = new HyperlinkButton { Content = "How to fix this", Padding = new Thickness(0), Margin = new Thickness(22, 0, 0, 0) };
            link.Click += (_, _) => HelpWindow.Show(step.Help);
            row.Children.Add(link);
        }

        return row;
    }

    private void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        string address = _address.Text.Trim();

        // Needs an address plus either a newly typed password or an already stored protected one.
        if (address.Length == 0 || (_password.Password.Length == 0 && _original.ProtectedPassword is null))
        {
            // Cancelling keeps the dialog open so the user can correct the entry.
            args.Cancel = true;
            _testResults.Children.Clear();
            _testResults.Children.Add(Caption("Enter the phone's IP address and admin password."));
            return;
        }

        // Keeps only ASCII digits, '#' and '*', so "9 -" becomes "9".
        string prefix = new(_outsideLine.Text.Where(c => char.IsAsciiDigit(c) || c is '#' or '*').ToArray());

        // DialPlan is copied with "with", so dial-plan fields not edited here keep their stored
        // values. Any AppSettings property not set here takes the AppSettings default, not the
        // value in _original.
        Result = new AppSettings
        {
            PhoneAddress = address,
            UseHttps = _https.IsOn,
            PinnedCertificateSha256 = PinFor(address, _https.IsOn),
            Username = _username.Text.Trim().Length > 0 ? _username.Text.Trim() : "admin",
            ProtectedPassword = _password.Password.Length > 0
                ? SecretProtector.Protect(_password.Password)
                : _original.ProtectedPassword,
            ConfirmBeforeDialling = _confirm.IsOn,
            StartWithWindows = _startup.IsOn,
            DialPlan = _original.DialPlan with
            {
                ConvertInternational = _convert.IsOn,
                OutsideLinePrefix = prefix,
            },
            RecentCalls = _original.RecentCalls,
        };
    }

    private void UpdateLocalIp()
    {
        string address = _address.Text.Trim();
        // LocalAddressFor may return null, which is shown as "(not found)".
        _localIp.Text = address.Length == 0
            ? "(enter the phone's IP first)"
            : ConnectionTester.LocalAddressFor(address) ?? "(not found)";
    }

    private void UpdateDefaultState()
    {
        // Checked when the dialog is built.
        _defaultState.Text = ProtocolRegistration.IsDefaultForTel()
            ? "✓ Click2Dial opens phone (tel:) links on this PC."
            : "Click2Dial isn't yet the app for phone links. Choose it below, or tick \"Always\" the first time your browser asks.";
    }

    /// <summary>
    /// Section heading in upper case with a top margin of 10 to separate groups.
    /// </summary>
    private static TextBlock Heading(string text) =>
        new()
        {
            Text = text.ToUpperInvariant(),
            Style = (Style)Application.Current.Resources["RalnonoEyebrowStyle"],
            Margin = new Thickness(0, 10, 0, 0),
        };

    /// <summary>
    /// The margin defaults to zero when none is given.
    /// </summary>
    private static TextBlock Caption(string text, Thickness? margin = null) =>
        new()
        {
            Text = text,
            Style = (Style)Application.Current.Resources["RalnonoCaptionStyle"],
            FontSize = 13,
            Margin = margin ?? new Thickness(0),
        };

    /// <summary>
    /// Splits the hex string into two-character pairs joined by colons, at most 16 pairs, and
    /// always appends an ellipsis. "a1b2c3" becomes "a1:b2:c3…", and an odd trailing character is
    /// dropped.
    /// </summary>
    private static string Pretty(string hex) =>
        string.Join(":", Enumerable.Range(0, Math.Min(16, hex.Length / 2)).Select(i => hex.Substring(i * 2, 2))) + "…";
}

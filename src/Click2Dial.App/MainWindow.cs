using System;
using System.IO;
using System.Linq;
using Click2Dial.App.Dialogs;
using Click2Dial.App.Services;
using Click2Dial.App.ViewModels;
using Click2Dial.Core.Dialing;
using Click2Dial.Core.Logging;
using Click2Dial.Core.Phone;
using H.NotifyIcon.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.System;

namespace Click2Dial.App;

/// <summary>The dialler window. It lives in the tray: closing it hides it, and Exit in the tray's menu ends the app.</summary>
public sealed class MainWindow : Window
{
    private const string NotSetUp = "Click2Dial isn't connected to a phone yet. Open Settings to set it up.";

    private readonly MainViewModel _vm = new();
    private readonly TrayIconWithContextMenu _tray;
    private readonly System.Drawing.Icon? _trayIcon;
    private bool _exiting;
    private bool _dialogOpen;

    private readonly Grid _root = new();
    private readonly Ellipse _healthDot = new() { Width = 10, Height = 10 };
    private readonly TextBlock _healthText = new() { FontSize = 18, FontWeight = FontWeights.SemiBold };
    private readonly TextBlock _healthDetail = Caption("");
    private readonly Button _setUp = new() { Content = "Open Settings" };
    private readonly StackPanel _accounts = new() { Spacing = 4 };
    private readonly StackPanel _lines = new() { Spacing = 4 };
    private readonly TextBox _number = new() { FontSize = 20 };
    private readonly StackPanel _idle = new() { Spacing = 8 };
    private readonly Button _call = new() { Content = "Call", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
    private readonly StackPanel _recent = new() { Spacing = 2 };
    private readonly StackPanel _ringing = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly StackPanel _inCall = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
    private readonly Button _hold = new();
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };

    public MainWindow()
    {
        Title = "Click2Dial";
        SystemBackdrop = new MicaBackdrop { Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt };

        var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "click2dial.ico");
        // A missing icon file is tolerated and the window keeps its default icon.
        if (File.Exists(icoPath))
        {
            AppWindow.SetIcon(icoPath);
            _trayIcon = new System.Drawing.Icon(icoPath);
        }
        AppWindow.Resize(new SizeInt32(420, 760));

        _root.Children.Add(new ScrollViewer { Content = Build() });
        Content = _root;

        _vm.PropertyChanged += (_, _) => Refresh();
        _vm.Accounts.CollectionChanged += (_, _) => Rows(_accounts, _vm.Accounts.Select(a => (a.Name, a.Detail, a.Dot)));
        _vm.Lines.CollectionChanged += (_, _) => Rows(_lines, _vm.Lines.Select(l => (l.Title, l.Detail, l.Dot)));

        // Closing hides the window to the tray; only Exit really closes it.
        AppWindow.Closing += (_, e) =>
        {
            if (!_exiting)
            {
                e.Cancel = true;
                HideToTray();
            }
        };

        // Snapshots arrive on a background thread, and the view model is applied on the UI thread.
        AppState.Monitor.Updated += (_, snapshot) =>
            DispatcherQueue.TryEnqueue(() => _vm.Apply(snapshot, AppState.Settings.PhoneAddress));
        _vm.Apply(AppState.Monitor.Latest, AppState.Settings.PhoneAddress);
        Refresh();
        ShowRecent();
        _ = AppState.ReconnectAsync();

        _tray = new TrayIconWithContextMenu
        {
            Icon = _trayIcon?.Handle ?? IntPtr.Zero,
            ToolTip = "Click2Dial",
            ContextMenu = new PopupMenu
            {
                Items =
                {
                    new PopupMenuItem("Open", (_, _) => DispatcherQueue.TryEnqueue(ShowFromTray)),
                    new PopupMenuItem("Settings", (_, _) => DispatcherQueue.TryEnqueue(OpenSettings)),
                    new PopupMenuSeparator(),
                    new PopupMenuItem("Exit", (_, _) => DispatcherQueue.TryEnqueue(Exit)),
                },
            },
        };
        _tray.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
                DispatcherQueue.TryEnqueue(ShowFromTray);
        };
        _tray.Create();
    }

    /// <summary>Shows and activates the window; the phone is polled fast while it's shown.</summary>
    public void ShowFromTray()
    {
        AppWindow.Show();
        Activate();
        AppState.Monitor.Fast = true;
    }

    /// <summary>A tel: or callto: link: shows the window, asks first if the settings say so, then dials.</summary>
    public async void HandleLink(string link)
    {
        ShowFromTray();
        if (!PhoneNumber.TryNormalise(link, AppState.Settings.DialPlan, out var number))
        {
            Say($"\"{link}\" isn't a number Click2Dial can dial.");
            return;
        }

        if (AppState.Settings.ConfirmBeforeDialling)
        {
            var confirm = new ContentDialog
            {
                Title = $"Call {PhoneNumber.Format(number)}?",
                PrimaryButtonText = "Call",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary,
            };
            if (await ShowDialogAsync(confirm) != ContentDialogResult.Primary)
                return;
        }
        await PlaceCallAsync(number, "link");
    }

    private StackPanel Build()
    {
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(20, 16, 20, 20) };
        panel.Children.Add(new TextBlock { Text = "CLICK2DIAL", Style = (Style)Application.Current.Resources["RalnonoEyebrowStyle"] });

        var health = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _healthDot.VerticalAlignment = VerticalAlignment.Center;
        health.Children.Add(_healthDot);
        health.Children.Add(_healthText);
        panel.Children.Add(health);
        panel.Children.Add(_healthDetail);
        _setUp.Click += (_, _) => OpenSettings();
        panel.Children.Add(_setUp);
        panel.Children.Add(_accounts);
        panel.Children.Add(_lines);

        _number.TextChanged += (_, _) => _vm.Number = _number.Text;
        _number.KeyDown += async (_, e) =>
        {
            if (e.Key == VirtualKey.Enter && _vm.IsIdle && _vm.CanUsePhone)
            {
                e.Handled = true;
                await CallTypedAsync();
            }
        };
        panel.Children.Add(_number);

        var keypad = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (var i = 0; i < 3; i++)
            keypad.ColumnDefinitions.Add(new ColumnDefinition());
        for (var i = 0; i < 4; i++)
            keypad.RowDefinitions.Add(new RowDefinition());
        foreach (var (key, i) in "123456789*0#".Select((c, i) => (c.ToString(), i)))
        {
            var button = new Button { Content = key, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Stretch };
            button.Click += async (_, _) => await KeyAsync(key);
            Grid.SetRow(button, i / 3);
            Grid.SetColumn(button, i % 3);
            keypad.Children.Add(button);
        }
        panel.Children.Add(keypad);

        _call.HorizontalAlignment = HorizontalAlignment.Stretch;
        _call.Click += async (_, _) => await CallTypedAsync();
        _idle.Children.Add(_call);
        _idle.Children.Add(new TextBlock { Text = "RECENT CALLS", Style = (Style)Application.Current.Resources["RalnonoEyebrowStyle"] });
        _idle.Children.Add(_recent);
        panel.Children.Add(_idle);

        _ringing.Children.Add(ActionButton("Answer", c => c.PhoneOperationAsync(PhoneOperation.AcceptCall)));
        _ringing.Children.Add(ActionButton("Decline", c => c.PhoneOperationAsync(PhoneOperation.RejectCall)));
        panel.Children.Add(_ringing);

        // Hang up cancels a call that is still dialling, and ends any other.
        _inCall.Children.Add(ActionButton("Hang up", c => c.PhoneOperationAsync(
            _vm.CurrentLine?.Activity == LineActivity.Dialling ? PhoneOperation.Cancel : PhoneOperation.EndCall)));
        _hold.Click += async (_, _) => await ActAsync(c => _vm.CurrentLine is { Activity: LineActivity.OnHold } held
            ? c.ResumeLineAsync(held.Line)
            : c.PhoneOperationAsync(PhoneOperation.HoldCall));
        _inCall.Children.Add(_hold);
        panel.Children.Add(_inCall);

        panel.Children.Add(_message);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var settings = new Button { Content = "Settings" };
        settings.Click += (_, _) => OpenSettings();
        footer.Children.Add(settings);
        var help = new Button { Content = "Help" };
        help.Click += (_, _) => HelpWindow.Show();
        footer.Children.Add(help);
        panel.Children.Add(footer);

        return panel;
    }

    private void Refresh()
    {
        _healthDot.Fill = _vm.HealthBrush;
        _healthText.Text = _vm.HealthText;
        _healthDetail.Text = _vm.HealthDetail;
        _setUp.Visibility = Shown(_vm.NeedsAttention || !AppState.Settings.IsConfigured);
        _lines.Visibility = Shown(_vm.HasActiveLines);
        if (_number.Text != _vm.Number)
            _number.Text = _vm.Number;
        _number.PlaceholderText = _vm.NumberPlaceholder;
        _call.IsEnabled = _vm.CanUsePhone;
        _idle.Visibility = Shown(_vm.IsIdle);
        _ringing.Visibility = Shown(_vm.IsRinging);
        _inCall.Visibility = Shown(_vm.IsInCall);
        _hold.Content = _vm.HoldLabel;
    }

    private void ShowRecent()
    {
        _recent.Children.Clear();
        foreach (var call in AppState.Settings.RecentCalls)
        {
            var button = new HyperlinkButton { Content = PhoneNumber.Format(call.Number), Padding = new Thickness(0) };
            // The saved number is the one the phone dialled, already normalised.
            button.Click += async (_, _) => await PlaceCallAsync(call.Number, "recent");
            _recent.Children.Add(button);
        }
    }

    private async Task KeyAsync(string key)
    {
        // In a call the keypad sends tones; otherwise it types.
        if (_vm.IsInCall)
            await ActAsync(c => c.SendDtmfAsync(key));
        else
            _vm.Number += key;
    }

    private async Task CallTypedAsync()
    {
        if (_vm.CleanNumber(AppState.Settings.DialPlan) is { } number)
            await PlaceCallAsync(number, "typed");
        else
            Say($"\"{_vm.Number}\" isn't a number Click2Dial can dial.");
    }

    private async Task PlaceCallAsync(string number, string source)
    {
        if (!await ActAsync(c => c.MakeCallAsync(number)))
            return;

        var settings = AppState.Settings;
        settings.AddRecent(number, source);
        try
        {
            AppState.Save(settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("main", "couldn't save the recent calls", ex);
        }
        ShowRecent();
    }

    private Button ActionButton(string label, Func<GrpCtiClient, Task<CtiResult>> action)
    {
        var button = new Button { Content = label };
        button.Click += async (_, _) => await ActAsync(action);
        return button;
    }

    /// <summary>Runs an action on the phone, shows its outcome and asks for fresh status; true when the phone did it.</summary>
    private async Task<bool> ActAsync(Func<GrpCtiClient, Task<CtiResult>> action)
    {
        if (AppState.Monitor.Client is not { } client)
        {
            Say(NotSetUp);
            return false;
        }

        var result = await action(client);
        Say(result.Ok ? "" : result.Detail);
        AppState.Monitor.RefreshNow();
        return result.Ok;
    }

    private async void OpenSettings()
    {
        ShowFromTray();
        var dialog = new SettingsDialog(AppState.Settings);
        if (await ShowDialogAsync(dialog) != ContentDialogResult.Primary)
            return;

        AppState.Save(dialog.Result);
        StartupRegistration.Apply();
        Refresh();
        ShowRecent();
        await AppState.ReconnectAsync();
    }

    private void HideToTray()
    {
        AppWindow.Hide();
        AppState.Monitor.Fast = false;
    }

    private async void Exit()
    {
        _exiting = true;
        _tray.Dispose();
        _trayIcon?.Dispose();
        await AppState.Monitor.StopAsync();
        Application.Current.Exit();
    }

    /// <summary>
    /// Only one dialog can be open in a window at a time, so a second ask while one is open shows
    /// nothing. A dialog needs the window's XamlRoot, which exists once the content has loaded.
    /// </summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        if (_dialogOpen)
            return ContentDialogResult.None;
        _dialogOpen = true;
        try
        {
            if (!_root.IsLoaded)
            {
                var loaded = new TaskCompletionSource();
                _root.Loaded += (_, _) => loaded.TrySetResult();
                await loaded.Task;
            }
            dialog.XamlRoot = _root.XamlRoot;
            return await dialog.ShowAsync();
        }
        finally
        {
            _dialogOpen = false;
        }
    }

    private void Say(string text) => _message.Text = text;

    private static void Rows(StackPanel panel, IEnumerable<(string Title, string Detail, Brush Dot)> rows)
    {
        panel.Children.Clear();
        foreach (var (title, detail, dot) in rows)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = dot, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
            row.Children.Add(Caption(detail));
            panel.Children.Add(row);
        }
    }

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    private static TextBlock Caption(string text) =>
        new() { Text = text, Style = (Style)Application.Current.Resources["RalnonoCaptionStyle"], VerticalAlignment = VerticalAlignment.Center };
}

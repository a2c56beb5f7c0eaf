/*
 * Keeps a compact control window in sync with a core service and sends it connect and stop
 * commands. A one-second timer calls RefreshStatusAsync, which fetches a status object and an
 * account object and redraws the channel list, rates, power button and account button from them.
 * Connect, stop and refresh share the connecting, disconnecting and stopFailed flags and the
 * connectionRevision counter, and any result captured under an older revision is dropped. Account,
 * support, about, confirm and suggestion layers sit over the main scroll area, and Escape closes
 * the innermost one. Start must be called before polling begins, and closing the window only hides
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using App2;
using StringTable = global::App.Resources.StringTable;

namespace Belsatra;

public partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Every request, stop and update check goes through this client.
    /// </summary>
    readonly CoreClient core;
    /// <summary>
    /// Not started here, so nothing polls until Start is called.
    /// </summary>
    readonly DispatcherTimer pollTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Cancelled only in Dispose; refreshes link their own timeout to it, and connect, stop and
    /// reset requests use it directly.
    /// </summary>
    readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// refreshing blocks overlapping refreshes, updatingChannels makes SelectionChanged ignore
    /// changes made by code, sweepAnimating lets the rotation be started or stopped only when it
    /// should change, and suggestionShown limits the suggestion panel to once per window.
    /// </summary>
    bool refreshing, connecting, disconnecting, stopFailed, updatingChannels, sweepAnimating, suggestAfterConnect, suggestionShown;
    /// <summary>
    /// -1 means the user has picked no channel, so the index reported in status is used instead.
    /// </summary>
    int selectedChannel = -1;
    /// <summary>
    /// Each connect and each stop increments this. Async code captures it and ignores its own
    /// results once the value has moved on.
    /// </summary>
    long connectionRevision;
    /// <summary>
    /// The most recent connect, kept so StopVpn can wait for it to finish.
    /// </summary>
    Task? connectTask;
    /// <summary>
    /// ShowFailure sets this pair, and refreshes show the message instead of the status text until
    /// failureUntil passes.
    /// </summary>
    string failureMessage = StringTable.StringResource4();
    DateTimeOffset failureUntil;
    /// <summary>
    /// Both stay default JsonElement values until their first request returns.
    /// </summary>
    JsonElement status, account;
    AccountView? accountView;
    SupportView? supportView;
    /// <summary>
    /// Non-null only while the confirm overlay is open, so at most one confirmation waits at a
    /// time.
    /// </summary>
    TaskCompletionSource<bool>? pendingConfirm;
    public MainWindow(CoreClient client)
    {
        core = client;
        InitializeComponent();
        // Gives the update section the shared shutdown token and a callback that exits the app for
        // an update.
        UpdateSection.Configure(core, shutdown.Token, () => ((App)Application.Current).ExitForUpdate());
        SourceInitialized += (_, _) => WindowHelpers.ApplyDarkTitleBar(this);
        // Deferred to Loaded priority so the clamp runs after layout has applied the new size.
        SizeChanged += (_, _) =>
            Dispatcher.BeginInvoke(new Action(() => WindowHelpers.ClampWindowToScreen(this)), DispatcherPriority.Loaded);
        MaxHeight = SystemParameters.WorkArea.Height;
        // Limits are derived from the work area with floors. A 900-pixel work area gives the
        // channel list 640 and the scroll area 830. A 280-pixel one gives 60 and 210.
        ChannelList.MaxHeight = Math.Max(60, SystemParameters.WorkArea.Height - 260);
        MainScroll.MaxHeight = Math.Max(150, SystemParameters.WorkArea.Height - 70);
        // When a tick arrives while a refresh is still pending, the refreshing guard makes the new
        // call return at once.
        pollTimer.Tick += async (_, _) => await RefreshStatusAsync();
        PreviewKeyDown += Window_PreviewKeyDown;
        Closing += (_, e) =>
        {
            // Cancelling the close keeps the window object alive so Reveal can show it again.
            e.Cancel = true;
            Hide();
        };
        // The sweep animation needs IsVisible, so it stops when the window hides and resumes when
        // it is shown again.
        IsVisibleChanged += (_, _) => UpdatePowerButton();
    }

    public void Start()
    {
        pollTimer.Start();
        // Refreshes at once instead of waiting a full second for the first tick.
        _ = RefreshStatusAsync();
    }

    public void Reveal()
    {
        WindowState = WindowState.Normal;
        Show();
        Activate();
        // Started without awaiting, so showing the window never waits on the network.
        _ = FetchAccountAsync();
    }

    /// <summary>
    /// The response is not kept here. The account field is set only by RefreshStatusAsync. Every
    /// exception is swallowed, including cancellation at shutdown.
    /// </summary>
    async Task FetchAccountAsync()
    {
        try
        {
            await core.Request(StringTable.StringResource285(), StringTable.StringResource338(), cancellationToken: shutdown.Token);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs one poll cycle: status request, UI update, update-section refresh, then account
    /// request. The 4-second timeout covers all of them together.
    /// </summary>
    async Task RefreshStatusAsync()
    {
        if (refreshing)
            return;
        refreshing = true;
        // If a connect or stop starts while the status request is pending, the revision moves and
        // this stale status is discarded.
        long revision = connectionRevision;
        try
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);
            cancel.CancelAfter(TimeSpan.FromSeconds(4));
            var state = await core.Request(StringTable.StringResource275(), StringTable.StringResource308(), cancellationToken: cancel.Token);
            if (revision != connectionRevision)
                return;
            status = state;
            MaybeShowSuggestion();
            // While a connect, stop or failed stop is in progress, those paths own the status
            // text, so it is left alone.
            if (!connecting && !disconnecting && !stopFailed)
            {
                StatusText.Text = DateTimeOffset.UtcNow < failureUntil ? failureMessage : JsonValues.Text(status, StringTable.StringResource327());
                StatusText.Visibility = StatusText.Text.Length > 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            // Set so the selection changes below are not taken as user choices that would start a
            // connect.
            updatingChannels = true;
            var names = JsonValues.Items(JsonValues.Field(status, StringTable.StringResource328())).Select(value => value.GetString() ?? StringTable.StringResource4()).ToArray();
            // The list is rebuilt only when the names change, so the selection isn't reset every
            // second. A rebuild also drops the user's choice.
            if (!ChannelList.Items.Cast<ChannelItem>().Select(channel => channel.Name).SequenceEqual(names))
            {
                ChannelList.ItemsSource = names.Select(name => new ChannelItem(name)).ToArray();
                selectedChannel = -1;
            }
            // A row is active only if its index equals the numeric status index and all three
            // status flags are true. With index 2 and all flags set, the third row lights up.
            for (int index = 0; index < ChannelList.Items.Count; index++)
                ((ChannelItem)ChannelList.Items[index]).SetActive(index == JsonValues.Number(status, StringTable.StringResource18()) && JsonValues.Flag(status, StringTable.StringResource111()) && JsonValues.Flag(status, StringTable.StringResource112()) && JsonValues.Flag(status, StringTable.StringResource36()));
            ChannelList.Visibility = JsonValues.Flag(status, StringTable.StringResource324())
                ? Visibility.Visible
                : Visibility.Collapsed;
            // The user's choice is kept while it is still in range. If the list shrinks from 4
            // names to 2 while selectedChannel is 3, the status index is used instead.
            ChannelList.SelectedIndex = selectedChannel >= 0 && selectedChannel < names.Length
                ? selectedChannel
                : (int)JsonValues.Number(status, StringTable.StringResource18());
            updatingChannels = false;
            // A count of zero or less shows the placeholder text instead of a number.
            ConnectionCountText.Text = JsonValues.Number(status, StringTable.StringResource329()) > 0
                ? JsonValues.Number(status, StringTable.StringResource329()).ToString()
                : StringTable.StringResource330();
            DownloadRateText.Text = Presentation.Rate(JsonValues.Number(status, StringTable.StringResource331()));
            UploadRateText.Text = Presentation.Rate(JsonValues.Number(status, StringTable.StringResource332()));
            ExtraRateText.Text = JsonValues.Number(status, StringTable.StringResource333()) > 0
                ? Presentation.Rate(JsonValues.Number(status, StringTable.StringResource333()))
                : StringTable.StringResource330();
            UpdatePowerButton();

            await UpdateSection.Refresh(cancel.Token);
            // While an update installs, the account request and the account-button update are
            // skipped for this cycle.
            if (UpdateSection.Installing)
                return;
            account = await core.Request(StringTable.StringResource275(), StringTable.StringResource276(), cancellationToken: cancel.Token);
            UpdateSection.SetSignedIn(JsonValues.Flag(account, StringTable.StringResource109()));
            ((App)Application.Current).PresentUpdate(HasUpdate);
            UpdatePowerButton();
            // The optional numeric field is passed only if it is a JSON number, otherwise null.
            // This uses local time, while AccessExpired uses UTC.
            AccountButton.Content = Presentation.Subscription(
                JsonValues.Flag(account, StringTable.StringResource109()),
                JsonValues.Flag(account, StringTable.StringResource18()),
                JsonValues.Field(account, StringTable.StringResource17()).ValueKind == JsonValueKind.Number ? JsonValues.Number(account, StringTable.StringResource17()) : null,
                DateTimeOffset.Now);
            AutomationProperties.SetName(AccountButton, StringTable.StringResource334() + AccountButton.Content?.ToString());
            AutomationProperties.SetHelpText(AccountButton, AccountButton.Content.ToString()!);
        }
        catch (OperationCanceledException)
        {
            // Once shutdown has been cancelled nothing is reported. Any other cancellation,
            // usually the 4-second timeout, is shown as a failure.
            if (!shutdown.IsCancellationRequested)
                ShowFailure(StringTable.StringResource335());
        }
        catch (Exception error)
        {
            ShowFailure(StringTable.StringResource336() + error.Message);
        }
        finally
        {
            // Cleared in finally so a failed cycle doesn't block every later tick.
            refreshing = false;
        }
    }

    /// <summary>
    /// Computed from the latest account snapshot on each read, so it changes only after a refresh
    /// or account fetch stores new data.
    /// </summary>
    bool AccessExpired => Presentation.AccessExpired(JsonValues.Flag(account, StringTable.StringResource109()), JsonValues.Text(account, StringTable.StringResource110()).Length > 0, JsonValues.Flag(account, StringTable.StringResource18()), JsonValues.Field(account, StringTable.StringResource17()).ValueKind == JsonValueKind.Number ? JsonValues.Number(account, StringTable.StringResource17()) : null, DateTimeOffset.UtcNow);

    /// <summary>
    /// Checked in priority order: a stop in progress, a failed stop, a local connect, then status.
    /// An off flag means Expired or Off. Two more flags both true mean Connected. Anything else,
    /// such as on but not yet up, counts as Connecting.
    /// </summary>
    PowerState CurrentPower =>
        disconnecting ? PowerState.Disconnecting :
        stopFailed ? PowerState.StopFailed :
        connecting ? PowerState.Connecting :
        !JsonValues.Flag(status, StringTable.StringResource111()) ? (AccessExpired ? PowerState.Expired : PowerState.Off) :
        JsonValues.Flag(status, StringTable.StringResource112()) && JsonValues.Flag(status, StringTable.StringResource36()) ? PowerState.Connected :
        PowerState.Connecting;

    /// <summary>
    /// Matches the early return in ToggleConnection, so the tray offers the action only when a
    /// toggle would act.
    /// </summary>
    public bool CanToggleConnection => !disconnecting && CurrentPower != PowerState.Expired;
    /// <summary>
    /// Connected is handled by the default arm.
    /// </summary>
    public string TrayActionText => CurrentPower switch
    {
        PowerState.Expired => StringTable.StringResource113(),
        PowerState.Off => StringTable.StringResource114(),
        PowerState.Connecting => StringTable.StringResource115(),
        PowerState.Disconnecting => StringTable.StringResource116(),
        PowerState.StopFailed => StringTable.StringResource117(),
        _ => StringTable.StringResource118()
    };

    void UpdatePowerButton()
    {
        var state = CurrentPower;
        PowerCaption.Text = Presentation.Caption(state);
        ExpiredHintButton.Visibility = AccessExpired
            ? Visibility.Visible
            : Visibility.Collapsed;
        PowerButton.Opacity = state == PowerState.Expired ? 0.45 : 1;
        // In the Off state the button is enabled only while status flag 119 is set, the same flag
        // ConnectAsync requires before it sends a command.
        PowerButton.IsEnabled = !disconnecting && state != PowerState.Expired && (JsonValues.Flag(status, StringTable.StringResource119()) || state != PowerState.Off);
        // Disconnecting, StopFailed and Connected all share the last name.
        AutomationProperties.SetName(PowerButton, state == PowerState.Expired ? StringTable.StringResource120() : state == PowerState.Off ? StringTable.StringResource114() : state == PowerState.Connecting ? StringTable.StringResource115() : StringTable.StringResource118());
        string accent = state switch
        {
            PowerState.Connected => StringTable.StringResource121(),
            PowerState.Connecting => StringTable.StringResource122(),
            PowerState.Disconnecting or PowerState.StopFailed => StringTable.StringResource123(),
            _ => StringTable.StringResource124()
        };
        // Applying the template first makes sure the named parts exist before FindName runs,
        // including before the first layout pass.
        PowerButton.ApplyTemplate();
        // Each part is optional, and a part that is missing or isn't a Shape is skipped.
        if (PowerButton.Template.FindName(StringTable.StringResource125(), PowerButton) is System.Windows.Shapes.Shape ring)
            ring.Stroke = (Brush)new BrushConverter().ConvertFromString(accent)!;
        if (PowerButton.Template.FindName(StringTable.StringResource126(), PowerButton) is System.Windows.Shapes.Shape marker)
        {
            // The Off state has its own marker colour, and the other states reuse the accent
            // colour.
            marker.Stroke = (Brush)new BrushConverter().ConvertFromString(state == PowerState.Off ? StringTable.StringResource127() : accent)!;
            marker.Opacity = state == PowerState.Connecting ? .35 : 1;
        }
        if (PowerButton.Template.FindName(StringTable.StringResource128(), PowerButton) is System.Windows.Shapes.Shape sweep && sweep.RenderTransform is RotateTransform rotation)
        {
            // A frozen transform, such as one shared from a resource, can't be animated, so a
            // clone replaces it on the shape.
            if (rotation.IsFrozen)
            {
                rotation = rotation.Clone();
                sweep.RenderTransform = rotation;
            }
            // Spins only while Connecting, visible, and with Windows client-area animations turned
            // on.
            bool animate = state == PowerState.Connecting && IsVisible && SystemParameters.ClientAreaAnimation;
            sweep.Visibility = animate ? Visibility.Visible : Visibility.Collapsed;
            // The animation is started or removed only when the wanted state changes, so a running
            // spin isn't restarted every second. Passing null clears it.
            if (animate != sweepAnimating)
            {
                sweepAnimating = animate;
                rotation.BeginAnimation(RotateTransform.AngleProperty, animate ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.5)) { RepeatBehavior = RepeatBehavior.Forever } : null);
            }
        }
    }
    async void PowerButton_Click(object sender, RoutedEventArgs e) => await ToggleConnection();

    /// <summary>
    /// A stop is sent when a connect is in progress, the status flag is on, or an earlier stop
    /// failed, so a click during a connect cancels it. Otherwise a connect starts.
    /// </summary>
    public async Task ToggleConnection()
    {
        if (disconnecting || CurrentPower == PowerState.Expired)
            return;
        if (connecting || JsonValues.Flag(status, StringTable.StringResource111()) || stopFailed)
        {
            await StopVpn();
            return;
        }
        // Stored before awaiting so a StopVpn that starts meanwhile can wait for this connect to
        // settle.
        connectTask = ConnectAsync();
        await connectTask;
    }

    async Task ConnectAsync()
    {
        // Repeats the button's guard for the other entry points: channel selection, double-click
        // and tray.
        if (connecting || disconnecting || AccessExpired || !JsonValues.Flag(status, StringTable.StringResource119()))
            return;
        // A later stop or connect increments the counter again, and that silences this attempt's
        // error and cleanup.
        long revision = ++connectionRevision;
        // The suggestion is offered only after a connect from the off state, not after switching
        // channels while already on.
        suggestAfterConnect = !JsonValues.Flag(status, StringTable.StringResource111());
        connecting = true;
        stopFailed = false;
        UpdatePowerButton();
        try
        {
            // With the channel list in use, the command is the prefix plus a channel index. That
            // is selectedChannel if set, otherwise the status index, clamped at zero, so a status
            // index of -1 sends 0.
            string command = JsonValues.Flag(status, StringTable.StringResource324())
                ? StringTable.StringResource326() + Math.Max(0L, selectedChannel >= 0 ? selectedChannel : JsonValues.Number(status, StringTable.StringResource18())).ToString()
                : StringTable.StringResource325();
            await core.Request(StringTable.StringResource285(), command, cancellationToken: shutdown.Token);
        }
        catch (Exception error)
        {
            // Only a current attempt reports its error. A stale one was overridden by a stop or a
            // newer connect.
            if (revision == connectionRevision)
            {
                suggestAfterConnect = false;
                ShowFailure(error.Message);
            }
        }
        finally
        {
            // A stale attempt leaves the flags to the operation that replaced it. The refresh may
            // return at once if a poll is already running.
            if (revision == connectionRevision)
            {
                connecting = false;
                UpdatePowerButton();
                await RefreshStatusAsync();
            }
        }
    }

    /// <summary>
    /// Returns true when the stop completed without an exception.
    /// </summary>
    public async Task<bool> StopVpn()
    {
        suggestAfterConnect = false;
        // Incrementing the revision here makes any pending connect and refresh discard what they
        // get back.
        connectionRevision++; connecting = false; disconnecting = true; stopFailed = false; UpdatePowerButton();
        try
        {
            // Emergency stop first, then the stop request. The code then waits for a pending
            // connect and stops once more, so a connect finishing after the first stop is torn
            // down too.
            await core.EmergencyStop();
            await core.Request(StringTable.StringResource285(), StringTable.StringResource337(), cancellationToken: shutdown.Token);
            if (connectTask != null)
                await connectTask;
            await core.EmergencyStop();
            // Builds a copy of status with the connection flags false and the counters zero, so
            // the UI shows disconnected at once instead of waiting for the next poll.
            if (status.ValueKind == JsonValueKind.Object)
            {
                var state = System.Text.Json.Nodes.JsonNode.Parse(status.GetRawText())!;
                foreach (string name in new[] { StringTable.StringResource111(), StringTable.StringResource112(), StringTable.StringResource36() })
                    state[name] = false;
                foreach (string name in new[] { StringTable.StringResource329(), StringTable.StringResource331(), StringTable.StringResource332(), StringTable.StringResource333() })
                    state[name] = 0;
                status = JsonSerializer.SerializeToElement(state);
            }
            ConnectionCountText.Text = StringTable.StringResource330(); DownloadRateText.Text = UploadRateText.Text = StringTable.StringResource173(); ExtraRateText.Text = StringTable.StringResource330();
        }
        catch (Exception error)
        {
            // Kept true so the power state reads StopFailed and the next toggle tries the stop
            // again.
            stopFailed = true;
            ShowFailure(StringTable.StringResource311() + error.Message);
        }
        finally
        {
            disconnecting = false;
            UpdatePowerButton();
            // The refresh clears stale data, but while stopFailed is set it leaves the failure
            // text in place.
            await RefreshStatusAsync();
        }
        return !stopFailed;
    }

    void MaybeShowSuggestion()
    {
        // Waits until the window is active and status reports a full connection. The flag clears
        // on the first qualifying pass, so each connect gets one chance.
        if (!suggestAfterConnect || !IsActive || !JsonValues.Flag(status, StringTable.StringResource111()) || !JsonValues.Flag(status, StringTable.StringResource112()) || !JsonValues.Flag(status, StringTable.StringResource36()))
            return;
        suggestAfterConnect = false;
        if (suggestionShown || SystemSetup.SuggestionHandled)
            return;
        // Each option is offered and pre-checked only if it isn't already on. If both are on, no
        // panel appears.
        bool enable = !SystemSetup.Enabled;
        bool protect = !JsonValues.Flag(status, StringTable.StringResource129());
        if (!enable && !protect)
            return;
        EnableCheckBox.Visibility = enable ? Visibility.Visible : Visibility.Collapsed;
        ProtectCheckBox.Visibility = protect ? Visibility.Visible : Visibility.Collapsed;
        EnableCheckBox.IsChecked = enable;
        ProtectCheckBox.IsChecked = protect;
        suggestionShown = true;
        SuggestionPanel.Visibility = Visibility.Visible;
        SuggestionPanel.BringIntoView();
        // Focus goes to dismiss, so pressing Enter or Space doesn't apply changes by accident.
        SuggestionDismissButton.Focus();
    }
    void SuggestionDismiss_Click(object sender, RoutedEventArgs e) => HideSuggestion();
    /// <summary>
    /// Every way of closing the panel records the suggestion as handled, so it isn't offered again.
    /// </summary>
    void HideSuggestion()
    {
        SuggestionPanel.Visibility = Visibility.Collapsed;
        try
        {
            SystemSetup.MarkSuggestionHandled();
        }
        catch (Exception error)
        {
            ShowFailure(error.Message);
        }
    }
    async void SuggestionApply_Click(object sender, RoutedEventArgs e)
    {
        // The checkboxes are read before HideSuggestion runs. Each option then applies and reports
        // failure on its own.
        bool enable = EnableCheckBox.IsChecked.GetValueOrDefault();
        bool protect = ProtectCheckBox.IsChecked.GetValueOrDefault();
        HideSuggestion();
        if (enable)
        {
            try { SystemSetup.SetEnabled(true); }
            catch (Exception error) { ShowFailure(StringTable.StringResource321() + error.Message); }
        }
        if (!protect)
            return;
        try { await core.Request(StringTable.StringResource285(), StringTable.StringResource322(), cancellationToken: shutdown.Token); }
        catch (Exception error) { ShowFailure(StringTable.StringResource323() + error.Message); }
    }
    /// <summary>
    /// Ignores selection changes made by code, changes while the list is unused, clearing, and
    /// reselecting the stored channel. Any other choice sends a connect for the new channel, even
    /// while already connected.
    /// </summary>
    async void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (updatingChannels || !JsonValues.Flag(status, StringTable.StringResource324()) || ChannelList.SelectedIndex < 0 ||
            ChannelList.SelectedIndex == selectedChannel)
            return;
        selectedChannel = ChannelList.SelectedIndex;
        connectTask = ConnectAsync();
        await connectTask;
    }
    async void ChannelList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking the channel already in use while on does nothing. Any other row
        // reconnects.
        if (JsonValues.Flag(status, StringTable.StringResource111()) && selectedChannel == JsonValues.Number(status, StringTable.StringResource18()))
            return;
        connectTask = ConnectAsync();
        await connectTask;
    }
    void AccountButton_Click(object sender, RoutedEventArgs e) => OpenAccount(StringTable.StringResource3());
    void ExpiredHint_Click(object sender, RoutedEventArgs e) => OpenAccount(StringTable.StringResource15());
    /// <summary>
    /// While an account view is open, only the plans destination has an effect, by switching it to
    /// plans. Otherwise it is left as is.
    /// </summary>
    void OpenAccount(string destination)
    {
        if (accountView != null)
        {
            if (destination == StringTable.StringResource15())
                accountView.ShowPlans();
            return;
        }
        // The view gets callbacks to close itself, open support and ask for confirmation through
        // this window's overlay.
        accountView = new AccountView(core, destination, CloseContent, OpenSupport, Confirm);
        ShowContent(accountView);
    }
    void ShowContent(FrameworkElement content)
    {
        MainScroll.Visibility = Visibility.Collapsed;
        ContentHost.Content = content;
        // Widens to 500 for hosted content, never beyond the work area.
        Width = Math.Min(500, SystemParameters.WorkArea.Width);
        Reveal();
    }
    void CloseContent()
    {
        // A pending confirmation resolves as false first, so its awaiter continues instead of
        // waiting forever.
        CompleteConfirm(false);
        supportView?.Dispose();
        supportView = null;
        accountView?.Dispose();
        accountView = null;
        ContentHost.Content = null;
        MainScroll.Visibility = Visibility.Visible;
        // Returns to the normal width of 400, capped by the work area.
        Width = Math.Min(400, SystemParameters.WorkArea.Width);
        SettingsButton.Focus();
    }
    void CloseSupport()
    {
        supportView?.Dispose();
        supportView = null;
        // Support opened from the account view goes back to it. Otherwise all hosted content
        // closes.
        if (accountView == null)
        {
            CloseContent();
            return;
        }
        ShowContent(accountView);
    }
    void ConfirmCancel_Click(object sender, RoutedEventArgs e) => CompleteConfirm(false);
    void ConfirmAccept_Click(object sender, RoutedEventArgs e) => CompleteConfirm(true);
    /// <summary>
    /// The item is disabled while its action runs, so repeat clicks are ignored, and errors appear
    /// in the status line.
    /// </summary>
    MenuItem CreateMenuItem(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header, Icon = IconCatalog.GetIcon(header) };
        item.Click += async (_, _) =>
        {
            item.IsEnabled = false;
            try
            {
                await action();
            }
            catch (Exception error)
            {
                ShowFailure(error.Message);
            }
            finally
            {
                item.IsEnabled = true;
            }
        };
        return item;
    }
    void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click, so the check marks show the current setting and
        // status.
        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem(StringTable.StringResource95(), StopVpn));
        menu.Items.Add(new Separator());
        var enabledItem = new MenuItem
        {
            Header = StringTable.StringResource131(),
            Icon = IconCatalog.GetIcon(StringTable.StringResource131()),
            IsCheckable = true,
            IsChecked = SystemSetup.Enabled
        };
        // One handler serves both Checked and Unchecked and passes the new IsChecked value.
        RoutedEventHandler onEnabledToggled = (_, _) =>
        {
            try { SystemSetup.SetEnabled(enabledItem.IsChecked); }
            catch (Exception error) { ShowFailure(error.Message); }
        };
        enabledItem.Checked += onEnabledToggled;
        enabledItem.Unchecked += onEnabledToggled;
        menu.Items.Add(enabledItem);
        var protectItem = new MenuItem
        {
            Header = StringTable.StringResource132(),
            Icon = IconCatalog.GetIcon(StringTable.StringResource132()),
            IsCheckable = true,
            IsChecked = JsonValues.Flag(status, StringTable.StringResource129())
        };
        // Sends the prefix plus one of two suffixes chosen by the new check state. The item stays
        // disabled until the request finishes.
        RoutedEventHandler onProtectToggled = async (_, _) =>
        {
            protectItem.IsEnabled = false;
            try
            {
                await core.Request(StringTable.StringResource285(), StringTable.StringResource382() + (protectItem.IsChecked ? StringTable.StringResource383() : StringTable.StringResource173()));
            }
            catch (Exception error)
            {
                ShowFailure(error.Message);
            }
            finally
            {
                protectItem.IsEnabled = true;
            }
        };
        protectItem.Checked += onProtectToggled;
        protectItem.Unchecked += onProtectToggled;
        menu.Items.Add(protectItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem(StringTable.StringResource133(), () =>
        {
            AccountButton_Click(this, new RoutedEventArgs());
            return Task.CompletedTask;
        }));
        menu.Items.Add(CreateMenuItem(StringTable.StringResource92(), () =>
        {
            OpenSupport();
            return Task.CompletedTask;
        }));
        menu.Items.Add(CreateMenuItem(StringTable.StringResource134(), UpdateSection.Check));
        var automaticItem = new MenuItem
        {
            Header = StringTable.StringResource135(),
            Icon = IconCatalog.GetIcon(StringTable.StringResource135()),
            IsCheckable = true,
            IsChecked = JsonValues.Flag(UpdateSection.State, StringTable.StringResource136()),
            IsEnabled = UpdateSection.CanSetAutomatic,
            ToolTip = StringTable.StringResource137()
        };
        // Uses Click, not Checked or Unchecked, so setting IsChecked at creation doesn't send a
        // request.
        automaticItem.Click += async (_, _) => await UpdateSection.SetAutomatic(automaticItem.IsChecked);
        menu.Items.Add(automaticItem);
        menu.Items.Add(CreateMenuItem(StringTable.StringResource138(), ExportLogAsync));
        menu.Items.Add(CreateMenuItem(StringTable.StringResource139(), ResetAsync));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem(StringTable.StringResource93(), ShowAbout));
        menu.Items.Add(CreateMenuItem(StringTable.StringResource96(), () => ((App)Application.Current).Quit()));
        SettingsButton.ContextMenu = menu;
        menu.PlacementTarget = SettingsButton;
        menu.IsOpen = true;
    }
    async Task ExportLogAsync()
    {
        // The default name is a prefix, the local time in a fixed format and a suffix.
        var dialog = new SaveFileDialog
        {
            FileName = StringTable.StringResource384() + DateTime.Now.ToString(StringTable.StringResource385()) + StringTable.StringResource386(),
            Filter = StringTable.StringResource387()
        };
        if (dialog.ShowDialog(this).GetValueOrDefault())
            await core.Request(StringTable.StringResource285(), StringTable.StringResource388() + Uri.EscapeDataString(dialog.FileName));
    }
    async Task ResetAsync()
    {
        // Sends the reset only if the user accepts. If another confirmation is already open,
        // Confirm returns false and nothing is sent.
        if (await Confirm(StringTable.StringResource389(), StringTable.StringResource390(), StringTable.StringResource391()))
            await core.Request(StringTable.StringResource285(), StringTable.StringResource392(), cancellationToken: shutdown.Token);
    }
    public void OpenSettings()
    {
        CloseContent();
        Reveal();
        // Deferred to Loaded priority so the menu opens after the revealed window has laid out.
        Dispatcher.BeginInvoke(new Action(() => SettingsButton_Click(this, new RoutedEventArgs())), DispatcherPriority.Loaded);
    }
    public void OpenSupport()
    {
        // Refused while a confirmation waits, so support can't hide the overlay's owner view.
        if (pendingConfirm != null)
            return;
        supportView ??= new SupportView(core, CloseSupport);
        ShowContent(supportView);
    }
    /// <summary>
    /// Build metadata after '+' is removed, so "1.4.2+abc" becomes "1.4.2". Without the attribute,
    /// the first three parts of the assembly version are used.
    /// </summary>
    internal static string? Version
    {
        get
        {
            var assembly = typeof(MainWindow).Assembly;
            string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
            return version ?? assembly.GetName().Version?.ToString(3);
        }
    }
    public Task ShowAbout()
    {
        CloseContent();
        AboutVersionText.Text = StringTable.StringResource140() + Version;
        if (AboutIcon.Source == null)
        {
            // The icon loads once, only if the file exists, using its widest frame.
            string icon = Path.Combine(AppContext.BaseDirectory, StringTable.StringResource141());
            if (File.Exists(icon))
                AboutIcon.Source = new IconBitmapDecoder(new Uri(icon), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames.MaxBy(frame => frame.PixelWidth);
        }
        // Reveal is called only when needed, since it also starts an account fetch.
        if (!IsVisible || WindowState == WindowState.Minimized)
            Reveal();
        AboutOverlay.Visibility = Visibility.Visible;
        // Deferred until layout so the overlay can scroll into view and take focus.
        Dispatcher.BeginInvoke(new Action(() => { AboutOverlay.BringIntoView(); AboutOkButton.Focus(); }), DispatcherPriority.Loaded);
        return Task.CompletedTask;
    }
    void AboutOk_Click(object sender, RoutedEventArgs e) => HideAbout();
    void HideAbout() { AboutOverlay.Visibility = Visibility.Collapsed; SettingsButton.Focus(); }
    public bool HasUpdate => UpdateSection.HasOffer;
    public void OpenUpdate()
    {
        CloseContent();
        Reveal();
        UpdateSection.Check();
    }
    public void ShowFailure(string message)
    {
        failureMessage = message;
        // Refreshes show this message for the next 10 seconds before going back to status text.
        failureUntil = DateTimeOffset.UtcNow.AddSeconds(10);
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Only one confirmation at a time, and a second request resolves false at once. Continuations
    /// run asynchronously, so awaiters don't run inside CompleteConfirm.
    /// </summary>
    Task<bool> Confirm(string title, string message, string action)
    {
        if (pendingConfirm != null)
            return Task.FromResult(false);
        pendingConfirm = new(TaskCreationOptions.RunContinuationsAsynchronously);
        ConfirmText.Text = title;
        ConfirmDetailText.Text = message;
        ConfirmCancelButton.Content = StringTable.StringResource130();
        ConfirmAcceptButton.Content = action;
        ConfirmOverlay.Visibility = Visibility.Visible;
        // Both areas are disabled so only the overlay buttons take input.
        MainScroll.IsEnabled = ContentHost.IsEnabled = false;
        ConfirmCancelButton.Focus();
        return pendingConfirm.Task;
    }
    void CompleteConfirm(bool confirmed)
    {
        // The field is cleared before the result is set, so a continuation can open a new
        // confirmation. It is also harmless with none pending, as CloseContent relies on.
        var request = pendingConfirm;
        pendingConfirm = null;
        ConfirmOverlay.Visibility = Visibility.Collapsed;
        MainScroll.IsEnabled = ContentHost.IsEnabled = true;
        request?.TrySetResult(confirmed);
    }
    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
            return;
        // Each Escape closes only the innermost open layer: confirmation, support, account, about,
        // then suggestion. With none open, the window hides.
        if (pendingConfirm != null)
            CompleteConfirm(false);
        else if (supportView != null)
            CloseSupport();
        else if (accountView != null)
            CloseContent();
        else if (AboutOverlay.Visibility == Visibility.Visible)
            HideAbout();
        else if (SuggestionPanel.Visibility == Visibility.Visible)
            HideSuggestion();
        else
            Hide();
        e.Handled = true;
    }

    public void Dispose()
    {
        pollTimer.Stop();
        // Cancelling first stops pending requests. CloseContent then resolves any confirmation as
        // false and disposes the views before the token source is released.
        shutdown.Cancel();
        CloseContent();
        shutdown.Dispose();
    }
}

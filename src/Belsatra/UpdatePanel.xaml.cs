/*
 * A WPF user control that shows the state of an update process, held as a JSON document fetched
 * through CoreClient, and lets the user send commands about it. Refresh pulls state passively,
 * while Run sends one command at a time, tracked by Work; both hand the returned JSON to Apply,
 * which stores it and repaints. Paint derives every label, button and progress value from State,
 * Work, Notice and the local flags, so any change to those must be followed by Paint. Configure
 * must be called before Refresh or any command, since Client and OnInstalling start unset.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using App.Resources;

namespace Belsatra;

public partial class UpdatePanel : UserControl
{
    /// <summary>
    /// Which command is in flight; only Idle lets Run, Refresh or SetAutomatic start anything new.
    /// </summary>
    private enum OperationKind
    {
        Idle,
        Checking,
        AcceptingOffer,
        Restarting,
        SettingAutomatic
    }

    private CoreClient Client = null!;
    private CancellationToken Cancel;
    private Action OnInstalling = null!;
    /// <summary>
    /// Error text from a failed command; while its length is nonzero Paint shows it in place of the
    /// status detail, and OfferClick turns into a check.
    /// </summary>
    private string Notice = StringTable.StringResource4();
    private OperationKind Work = OperationKind.Idle;
    private bool SignedIn;
    /// <summary>
    /// Set by Reveal or by a failed command so the panel stays visible even with no offer;
    /// RestartClick clears it outside the phase it restarts in.
    /// </summary>
    private bool Updates;
    /// <summary>
    /// Keeps OnInstalling from being queued more than once; nothing in this class resets it.
    /// </summary>
    private bool InstallReported;
    /// <summary>
    /// The value the user just picked, shown by the checkbox while the request runs instead of the
    /// older value in State.
    /// </summary>
    private bool? PendingAutomatic;
    /// <summary>
    /// Incremented by each Run so a Refresh that began earlier can tell its result is stale.
    /// </summary>
    private int Generation;

    public JsonElement State { get; private set; }

    /// <summary>
    /// An offer exists only when signed in and the first numeric field of State exceeds the second.
    /// </summary>
    public bool HasOffer => SignedIn && JsonValues.Number(State, StringTable.StringResource234()) > JsonValues.Number(State, StringTable.StringResource235());
    public bool Installing => Phase == StringTable.StringResource236();
    public bool CanSetAutomatic => Work == OperationKind.Idle && !Installing;

    /// <summary>
    /// True while a command runs, or while State is in the phase RestartClick acts on or the phase
    /// Installing tests for.
    /// </summary>
    private bool Busy => Work != OperationKind.Idle || Phase == StringTable.StringResource237() || Phase == StringTable.StringResource236();

    private string Phase => JsonValues.Text(State, StringTable.StringResource238());
    private bool Paused => JsonValues.Flag(State, StringTable.StringResource239());

    public UpdatePanel() => InitializeComponent();

    public void Configure(CoreClient client, CancellationToken token, Action onInstalling)
    {
        Client = client;
        Cancel = token;
        OnInstalling = onInstalling;
    }

    /// <summary>
    /// Skips entirely while a command runs. The generation snapshot taken before the await means a
    /// command started meanwhile wins: its Run increments Generation and this older result is
    /// dropped.
    /// </summary>
    public async Task Refresh(CancellationToken token)
    {
        if (Work != OperationKind.Idle)
        {
            return;
        }
        var generation = Generation;
        var state = await Client.Request(StringTable.StringResource275(), StringTable.StringResource352(), null, token, null).ConfigureAwait(true);
        if (generation == Generation && !Cancel.IsCancellationRequested)
        {
            Apply(state);
        }
    }

    public void SetSignedIn(bool value)
    {
        SignedIn = value;
        Paint();
    }

    /// <summary>
    /// Reveals the panel even when nothing can run; if busy, the check is skipped and a completed
    /// task returned.
    /// </summary>
    public Task Check()
    {
        Reveal();
        return Busy ? Task.CompletedTask : Run(OperationKind.Checking, StringTable.StringResource240(), null);
    }

    /// <summary>
    /// PendingAutomatic is cleared in finally whether the request succeeded, failed or never
    /// started, so the checkbox falls back to State.
    /// </summary>
    public async Task SetAutomatic(bool enabled)
    {
        if (!CanSetAutomatic)
        {
            return;
        }
        PendingAutomatic = enabled;
        try
        {
            await Run(OperationKind.SettingAutomatic, StringTable.StringResource355(), new { enabled }).ConfigureAwait(true);
        }
        finally
        {
            PendingAutomatic = null;
            if (!Cancel.IsCancellationRequested)
            {
                Paint();
            }
        }
    }

    private void Reveal()
    {
        Updates = true;
        Paint();
        // Queued at Loaded priority so scrolling happens after layout has taken in the panel
        // becoming visible.
        Dispatcher.BeginInvoke(new Action(ScrollIntoView), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Clears any previous notice before sending, so a retry starts clean. Cancellation of the
    /// panel's own token is swallowed silently; any other exception becomes the Notice and forces
    /// the panel visible. Work returns to Idle in finally so later commands can start even after an
    /// error.
    /// </summary>
    private async Task Run(OperationKind work, string command, object? body = null)
    {
        if (Work != OperationKind.Idle || Cancel.IsCancellationRequested)
        {
            return;
        }
        Work = work;
        Generation++;
        Notice = StringTable.StringResource4();
        Paint();
        try
        {
            var state = await Client.Request(StringTable.StringResource285(), command, body, Cancel, null).ConfigureAwait(true);
            if (!Cancel.IsCancellationRequested)
            {
                Apply(state);
            }
        }
        catch (OperationCanceledException) when (Cancel.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            Updates = true;
            Notice = Presentation.Error(error.Message);
        }
        finally
        {
            Work = OperationKind.Idle;
            if (!Cancel.IsCancellationRequested)
            {
                Paint();
            }
        }
    }

    /// <summary>
    /// OnInstalling is queued at Background priority rather than called directly, so it runs after
    /// this repaint and the current call stack finish.
    /// </summary>
    private void Apply(JsonElement state)
    {
        State = state;
        Paint();
        if (!Installing || InstallReported)
        {
            return;
        }
        InstallReported = true;
        Dispatcher.BeginInvoke(OnInstalling, DispatcherPriority.Background);
    }

    private async void OfferClick(object sender, RoutedEventArgs args)
    {
        // The offer is accepted only in the same state Paint marks as toggle (offer phase, not
        // paused, no notice) and when nothing is busy; otherwise the button acts as a check.
        if (Busy || Phase != StringTable.StringResource245() || Paused || Notice.Length > 0)
        {
            await Check().ConfigureAwait(true);
            return;
        }
        // Sends the first number HasOffer compares, read from the State the user was looking at.
        await Run(OperationKind.AcceptingOffer, StringTable.StringResource353(), new { expected = JsonValues.Number(State, StringTable.StringResource234()) }).ConfigureAwait(true);
    }

    private async void RestartClick(object sender, RoutedEventArgs args)
    {
        if (Phase == StringTable.StringResource237())
        {
            await Run(OperationKind.Restarting, StringTable.StringResource354(), null).ConfigureAwait(true);
            return;
        }
        // Outside the restart phase the button dismisses: clearing Updates and Notice lets Paint
        // collapse the panel if no offer or phase keeps it visible.
        Updates = false;
        Notice = StringTable.StringResource4();
        Paint();
    }

    private async void ToggleAutomatic(object sender, RoutedEventArgs args) => await SetAutomatic(AutomaticCheckBox.IsChecked == true).ConfigureAwait(true);

    private void Paint()
    {
        // Visibility is decided first and the rest is skipped when collapsed, so hidden controls
        // keep stale values until the next visible paint.
        Visibility = Updates || HasOffer || Phase == StringTable.StringResource237() || Phase == StringTable.StringResource236() ? Visibility.Visible : Visibility.Collapsed;
        if (Visibility == Visibility.Collapsed)
        {
            return;
        }
        // A running check overrides Phase, so the check label and indeterminate progress show
        // before any response arrives.
        var step = Work == OperationKind.Checking ? StringTable.StringResource241() : Phase;
        var version = JsonValues.Text(State, StringTable.StringResource224());
        // Clamped so, for example, a reported 130 shows as 100 and -5 as 0.
        var progress = Math.Clamp(JsonValues.Number(State, StringTable.StringResource242()), 0L, 100L);
        // An explicit Notice wins; otherwise one phase takes its error text from a field of State.
        var notice = Notice.Length > 0 ? Notice : step == StringTable.StringResource243() ? Presentation.Error(JsonValues.Text(State, StringTable.StringResource244())) : StringTable.StringResource4();
        // toggle marks the state where the offer can be taken and the automatic checkbox is shown.
        var toggle = step == StringTable.StringResource245() && !Paused && notice.Length == 0;
        var label = step == StringTable.StringResource241() ? StringTable.StringResource247() :
            step == StringTable.StringResource245() ? (JsonValues.Flag(State, StringTable.StringResource248()) ? StringTable.StringResource250() : StringTable.StringResource249()) + StringTable.StringResource52() + version :
            step == StringTable.StringResource237() ? $"{StringTable.StringResource251()}{version}{StringTable.StringResource52()}{progress}{StringTable.StringResource252()}" :
            step == StringTable.StringResource236() ? StringTable.StringResource253() :
            step == StringTable.StringResource246() ? StringTable.StringResource254() :
            step == StringTable.StringResource35() ? StringTable.StringResource255() :
            StringTable.StringResource256();
        var detail = step == StringTable.StringResource245() ? JsonValues.Text(State, StringTable.StringResource257()) :
            step == StringTable.StringResource237() ? StringTable.StringResource258() :
            step == StringTable.StringResource236() ? StringTable.StringResource259() :
            step == StringTable.StringResource35() || step == StringTable.StringResource246() ? StringTable.StringResource140() + JsonValues.Text(State, StringTable.StringResource260()) : StringTable.StringResource4();
        if (toggle)
        {
            detail = (detail + StringTable.StringResource261()).TrimStart();
        }
        // Pause overrides the text only when idle, and a notice overrides both afterwards, so an
        // error is never hidden by the pause text.
        if (Paused && !Busy)
        {
            label = StringTable.StringResource262();
            detail = StringTable.StringResource263();
        }
        if (notice.Length > 0)
        {
            detail = notice;
            label = StringTable.StringResource264();
        }
        // Only a changed label raises the live-region event, so screen readers are not re-notified
        // on every repaint.
        if (StatusText.Text != label)
        {
            StatusText.Text = label;
            UIElementAutomationPeer.FromElement(StatusText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        DetailText.Text = detail;
        DetailText.Visibility = Visible(detail.Length > 0);
        InstallProgress.Value = progress;
        InstallProgress.IsIndeterminate = step == StringTable.StringResource241() || step == StringTable.StringResource236();
        InstallProgress.Visibility = Visible(step == StringTable.StringResource241() || step == StringTable.StringResource237() || step == StringTable.StringResource236());
        AutomaticCheckBox.IsChecked = PendingAutomatic ?? JsonValues.Flag(State, StringTable.StringResource136());
        AutomaticCheckBox.Visibility = Visible(toggle);
        AutomaticCheckBox.IsEnabled = !Busy;
        OfferButton.Content = toggle ? StringTable.StringResource267() : notice.Length > 0 ? StringTable.StringResource266() : StringTable.StringResource265();
        OfferButton.Visibility = Visible(!Busy && (toggle || Updates || notice.Length > 0));
        RestartButton.Content = step == StringTable.StringResource237() ? StringTable.StringResource268() : StringTable.StringResource233();
        // Restart stays disabled while any command runs, including during a passive Busy phase
        // only when Work is not Idle.
        RestartButton.IsEnabled = Work == OperationKind.Idle;
        // && binds tighter than ||, so the restart phase alone shows the button, while otherwise
        // it needs Updates, idle and no toggle.
        RestartButton.Visibility = Visible(step == StringTable.StringResource237() || Updates && !Busy && !toggle);
        ButtonPanel.Visibility = Visible(OfferButton.Visibility == Visibility.Visible || RestartButton.Visibility == Visibility.Visible);
    }

    private static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;

    private void ScrollIntoView() => base.BringIntoView();
}

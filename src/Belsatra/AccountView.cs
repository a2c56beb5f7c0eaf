/*
 * Builds a WPF account panel that asks a CoreClient for account status and renders one page at a
 * time into a scrolling StackPanel: an account summary with devices, plans, device limit, PIN
 * activation, support, email and code sign-in, or device linking. Page switches cancel in-flight
 * requests by replacing a token source linked to disposeCancellation. They also increment
 * pageGeneration, and each async method compares a saved generation before touching the UI, so
 * late results for an old page are dropped. Action, navigation and device-remove buttons run
 * through RunAsync, which sets a busy state and reports exceptions in the message line. A
 * DispatcherTimer polls status every three seconds and reloads the home page when the account
 * changes. Dispose stops the timer and cancels both token sources.
 */
using System.Diagnostics;
using System.Net.Mail;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static App.Resources.StringTable;
using Path = System.Windows.Shapes.Path;

namespace Belsatra;

/// <summary>
/// Implements IDisposable because the Unloaded handler only stops the timer; cancelling pending
/// requests and device-link polling happens only through Dispose.
/// </summary>
public sealed class AccountView : UserControl, IDisposable
{
    /// <summary>
    /// Every request the view makes goes through this client. The first argument looks like a
    /// method and the second a path, followed by a body, a token and extra headers.
    /// </summary>
    private readonly CoreClient client;
    /// <summary>
    /// Shared body of the scroll area. Page methods clear it and refill it through Info, Action and
    /// Input, so anything added here disappears on the next page change.
    /// </summary>
    private readonly StackPanel content = new()
    {
        Margin = new Thickness(24, 14, 24, 20)
    };
    private readonly TextBlock title = new()
    {
        Text = StringResource1(),
        FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Created by the shared static factory so other views can build an identical message line.
    /// </summary>
    private readonly TextBlock message = MessageLine();
    private readonly TextBlock busyText = new()
    {
        Text = StringResource2(),
        Margin = new Thickness(26, 8, 26, 0),
        Visibility = Visibility.Collapsed
    };
    private readonly Button refresh;
    private readonly Button deleteAccount;
    private readonly Button back;
    /// <summary>
    /// Replaced by LoadPageAsync and StartDeviceLinkAsync. Because it is linked to
    /// disposeCancellation, Dispose cancels it too. Action methods read its Token when they start,
    /// so a later page switch cancels their request.
    /// </summary>
    private CancellationTokenSource pollCancellation = new();
    /// <summary>
    /// Cancelled only in Dispose and never replaced. Once it is cancelled, polling stops and errors
    /// are no longer shown.
    /// </summary>
    private readonly CancellationTokenSource disposeCancellation = new();
    /// <summary>
    /// Started in the Loaded handler and stopped on Unloaded and Dispose. Its three-second interval
    /// is longer than the two-second timeout PollAsync puts on each request.
    /// </summary>
    private readonly DispatcherTimer pollTimer = new()
    {
        Interval = TimeSpan.FromSeconds(3)
    };
    /// <summary>
    /// Last status response. PollAsync compares new polls against it, and the delete and remove
    /// methods compare its id before and after confirmation.
    /// </summary>
    private JsonElement account;
    /// <summary>
    /// Stays default (not a JSON object) until the first details response arrives. Deletion and
    /// account changes reset it so the error path in LoadPageAsync stops falling back to an old
    /// summary.
    /// </summary>
    private JsonElement details;
    /// <summary>
    /// Incremented whenever page content is replaced. Async methods save it before awaiting and
    /// return when it has moved on.
    /// </summary>
    private long pageGeneration;
    /// <summary>
    /// Incremented by each RunAsync and by each LoadPageAsync, so only the newest action may clear
    /// the busy state or show its error.
    /// </summary>
    private long actionGeneration;
    private string currentPage = StringResource3();
    /// <summary>
    /// Plan id chosen on the plans page. It survives reloads of that page and is reset when
    /// PollAsync sees a different account.
    /// </summary>
    private string selectedPlan = StringResource4();
    /// <summary>
    /// Set only through SetBusy. While it is true, RunAsync ignores clicks and PollAsync skips its
    /// tick.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Guards against overlapping polls, because a slow poll that reloads a page can still be
    /// running when the next tick fires.
    /// </summary>
    private bool polling;
    private readonly Action openSupport;
    /// <summary>
    /// Awaited before a deletion or device removal with a title, a message and a button label. A
    /// false result aborts the operation.
    /// </summary>
    private readonly Func<string, string, string, Task<bool>> confirm;
    /// <summary>
    /// Loaded can fire again when the control is re-attached; this flag loads the initial page only
    /// on the first Loaded.
    /// </summary>
    private bool loaded;

    /// <summary>
    /// Builds the navigation bar, footer, busy line, message line and scroll area. The close
    /// callback runs only when back is pressed on the home page, and initialPage loads on the first
    /// Loaded event.
    /// </summary>
    public AccountView(CoreClient client, string initialPage, Action close, Action openSupport,
        Func<string, string, string, Task<bool>> confirm)
    {
        this.client = client;
        this.openSupport = openSupport;
        this.confirm = confirm;
        // Caps the height at 620 or the work area minus 72, whichever is smaller. For example, a
        // 768-pixel work area gives 696, so 620 applies; a 600-pixel area gives 528.
        MaxHeight = Math.Min(620, SystemParameters.WorkArea.Height - 72);

        var root = new DockPanel();
        // Three columns: back and refresh size to their icons, and the title takes the middle.
        var navigation = new Grid { Height = 40, Margin = new Thickness(16, 0, 16, 0) };
        navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navigation.ColumnDefinitions.Add(new ColumnDefinition());
        navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        back = Button(StringResource5(), StringResource6());
        back.Click += async (_, _) =>
        {
            // On the home page back closes the host; on any other page it returns home.
            if (currentPage == StringResource3())
            {
                close();
                return;
            }
            await LoadPageAsync(StringResource3());
        };
        refresh = Button(StringResource7(), StringResource8());
        // Reloads whatever page is current. LoadPageAsync disables refresh until its own load
        // finishes.
        refresh.Click += async (_, _) => await LoadPageAsync(currentPage);
        navigation.Children.Add(back);
        Grid.SetColumn(title, 1);
        navigation.Children.Add(title);
        Grid.SetColumn(refresh, 2);
        navigation.Children.Add(refresh);
        DockPanel.SetDock(navigation, Dock.Top);
        root.Children.Add(navigation);

        // LastChildFill is off so the delete button docks to the right edge instead of stretching
        // across the footer.
        var footer = new DockPanel { Margin = new Thickness(26, 12, 26, 12), LastChildFill = false };
        var supportButton = NavigationButton(StringResource9(), () => LoadPageAsync(StringResource86()));
        DockPanel.SetDock(supportButton, Dock.Left);
        footer.Children.Add(supportButton);
        // Its visibility is recomputed from each status response in LoadPageAsync.
        deleteAccount = NavigationButton(StringResource10(), DeleteAccountAsync);
        DockPanel.SetDock(deleteAccount, Dock.Right);
        footer.Children.Add(deleteAccount);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // Docking order matters: the footer takes the bottom, then the busy and message lines
        // stack under the navigation, and the ScrollViewer added last fills the remaining space.
        DockPanel.SetDock(busyText, Dock.Top);
        root.Children.Add(busyText);
        DockPanel.SetDock(message, Dock.Top);
        root.Children.Add(message);
        root.Children.Add(new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;

        Loaded += async (_, _) =>
        {
            if (!loaded)
            {
                loaded = true;
                await LoadPageAsync(initialPage);
            }
            // Checked again after the first load is awaited, because the control may have been
            // unloaded or disposed meanwhile; in that case the timer stays stopped.
            if (IsLoaded && !disposeCancellation.IsCancellationRequested)
                pollTimer.Start();
        };
        Unloaded += (_, _) => pollTimer.Stop();
        // Fires on the UI thread. PollAsync skips overlapping ticks on its own.
        pollTimer.Tick += async (_, _) => await PollAsync();
    }

    /// <summary>
    /// Stops the timer first so no new poll starts. Cancelling disposeCancellation also cancels any
    /// linked sources, including pollCancellation and PollAsync timeouts.
    /// </summary>
    public void Dispose()
    {
        pollTimer.Stop();
        disposeCancellation.Cancel();
        pollCancellation.Cancel();
    }

    internal static Brush Muted => (Brush)Application.Current.Resources[StringResource11()];
    private static Brush Accent => (Brush)Application.Current.Resources[StringResource12()];
    /// <summary>
    /// Creates a new brush on each access.
    /// </summary>
    private static Brush Green => new SolidColorBrush(Color.FromRgb(133, 199, 157));

    /// <summary>
    /// The line under the navigation bar where a view shows a failed request's message.
    /// </summary>
    internal static TextBlock MessageLine() => new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(255, 154, 124)),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(24, 8, 24, 0),
        Visibility = Visibility.Collapsed
    };

    /// <summary>
    /// Makes an icon button from geometry path markup; invalid markup makes Geometry.Parse throw.
    /// The tooltip doubles as the automation name for screen readers.
    /// </summary>
    internal static Button Button(string path, string tooltip)
    {
        var button = new Button
        {
            Background = Brushes.Transparent,
            Width = 28,
            Height = 32,
            Padding = new Thickness(4),
            ToolTip = tooltip,
            Content = new Path
            {
                Data = Geometry.Parse(path),
                Stroke = Muted,
                StrokeThickness = 1.5,
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform
            }
        };
        AutomationProperties.SetName(button, tooltip);
        return button;
    }

    /// <summary>
    /// Appends a text line to the page. A null color falls back to the control's own Foreground.
    /// </summary>
    private void Info(string text, int size = 14, Brush? color = null, bool bold = false)
    {
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = color ?? Foreground,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, 0, 0, 12)
        });
    }

    /// <summary>
    /// Appends a button to the page whose click goes through RunAsync. A primary button gets white
    /// text on solid blue; others use the accent color on a transparent background.
    /// </summary>
    private Button Action(string label, Func<Task> action, bool primary = false)
    {
        var button = new Button
        {
            Content = label,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 10),
            MinHeight = 36,
            Foreground = primary ? Brushes.White : Accent,
            Background = primary ? new SolidColorBrush(Color.FromRgb(49, 98, 176)) : Brushes.Transparent
        };
        button.Click += async (_, _) => await RunAsync(button, action);
        content.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Like Action but not added to content, so the caller places it outside the page and it
    /// survives content clears.
    /// </summary>
    private Button NavigationButton(string label, Func<Task> action)
    {
        var button = new Button
        {
            Content = label,
            Background = Brushes.Transparent,
            Foreground = Accent,
            Padding = new Thickness(0, 7, 0, 7)
        };
        button.Click += async (_, _) => await RunAsync(button, action);
        return button;
    }

    /// <summary>
    /// Runs a button's task under the busy state. Clicks are ignored while another action is busy,
    /// and any message already shown is cleared first.
    /// </summary>
    private async Task RunAsync(Button button, Func<Task> action)
    {
        if (busy) return;
        // If the action loads a page, LoadPageAsync increments actionGeneration and resets busy
        // itself. This call then no longer matches and leaves the new page's state alone.
        long operation = ++actionGeneration;
        SetBusy(true);
        ShowMessage(StringResource4());
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Errors are shown only while the view is alive and this is still the newest action.
            // Validation failures thrown by submit methods arrive here as their message.
            if (!disposeCancellation.IsCancellationRequested && operation == actionGeneration)
                ShowMessage(exception.Message);
        }
        finally
        {
            if (operation == actionGeneration) SetBusy(false);
        }
    }

    /// <summary>
    /// Text of length 0 collapses the line so it takes no space.
    /// </summary>
    private void ShowMessage(string text)
    {
        message.Text = text;
        message.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Walks the visual tree from the root Content. Buttons created after this call keep their own
    /// enabled state.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        busyText.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        if (Content is DependencyObject root) SetAvailability(root, value);
    }

    /// <summary>
    /// Recursively disables or enables every Button in the visual tree except back, which stays
    /// usable so a long action can be left.
    /// </summary>
    private void SetAvailability(DependencyObject root, bool blocked)
    {
        if (root is Button button && button != back) button.IsEnabled = !blocked;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            SetAvailability(VisualTreeHelper.GetChild(root, index), blocked);
    }

    /// <summary>
    /// Swaps the back icon and its label: on the home page it acts as close, elsewhere as return
    /// home.
    /// </summary>
    private void UpdateNavigation()
    {
        bool isHome = currentPage == StringResource3();
        ((Path)back.Content).Data = Geometry.Parse(isHome ? StringResource5() : StringResource13());
        string destinationText = isHome ? StringResource6() : StringResource14();
        back.ToolTip = destinationText;
        AutomationProperties.SetName(back, destinationText);
    }

    /// <summary>
    /// Adds a caption and a text box limited to maximum characters. The box focuses itself when
    /// loaded; each form here adds only one.
    /// </summary>
    private TextBox Input(string label, int maximum = 200)
    {
        content.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 0, 0, 6) });
        var box = new TextBox
        {
            MaxLength = maximum,
            FontSize = 14,
            MinHeight = 36,
            Margin = new Thickness(0, 0, 0, 14)
        };
        AutomationProperties.SetName(box, label);
        box.Loaded += (_, _) => box.Focus();
        content.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Central page loader. It cancels earlier requests, resets the busy state and message, sets
    /// the title, fetches status, and then either draws a page that needs no details or fetches
    /// details and draws the summary, plans or device-limit page.
    /// </summary>
    private async Task LoadPageAsync(string page)
    {
        // The old source is cancelled before disposal so pending requests and device-link polls
        // stop. The new source stays linked to disposeCancellation.
        pollCancellation.Cancel();
        pollCancellation.Dispose();
        pollCancellation = CancellationTokenSource.CreateLinkedTokenSource(disposeCancellation.Token);
        CancellationToken cancellation = pollCancellation.Token;
        long generation = ++pageGeneration;
        currentPage = page;
        // Takes ownership of the busy state from any running action, so the new page starts with
        // enabled buttons.
        actionGeneration++;
        SetBusy(false);
        UpdateNavigation();
        content.Children.Clear();
        ShowMessage(StringResource4());
        // Unknown page names, including the home page, get the default title.
        if (page == StringResource15())
            title.Text = StringResource29();
        else if (page == StringResource88())
            title.Text = StringResource274();
        else if (page == StringResource87() || page == StringResource89())
            title.Text = StringResource78();
        else if (page == StringResource86())
            title.Text = StringResource9();
        else
            title.Text = StringResource1();
        // Re-enabled in finally only by the newest load, so an older load finishing late cannot
        // enable refresh during a newer one.
        refresh.IsEnabled = false;
        try
        {
            // Every page starts with a fresh status request. Its flag decides whether the delete
            // button shows and whether signed-in pages are allowed.
            account = await client.Request(StringResource275(), StringResource276(), null, cancellation, null);
            deleteAccount.Visibility = JsonValues.Flag(account, StringResource109()) ? Visibility.Visible : Visibility.Collapsed;
            if (generation != pageGeneration) return;
            // The support page is drawn whether or not the flag is set.
            if (page == StringResource86())
            {
                ShowSupport();
                return;
            }
            // Without the flag, any page other than support falls back to the email sign-in form.
            if (!JsonValues.Flag(account, StringResource109()))
            {
                ShowEmailForm();
                return;
            }
            if (page == StringResource89())
            {
                ShowPinForm();
                return;
            }
            // This page draws static text and a support button and needs no details request.
            if (page == StringResource88())
            {
                Info(StringResource277(), 18, bold: true);
                Info(StringResource278(), 14, Muted);
                Action(StringResource279(), () => LoadPageAsync(StringResource86()), true);
                return;
            }
            // A placeholder shown while details load; the Clear below removes it.
            Info(StringResource280(), 14, Muted);
            // A second await, so the generation is checked again before details is overwritten.
            var result = await client.Request(StringResource275(), StringResource281(), null, cancellation, null);
            if (generation != pageGeneration) return;
            details = result;
            content.Children.Clear();
            if (page == StringResource15())
                ShowPlansPage();
            else if (page == StringResource87())
                ShowDeviceLimit();
            else
                ShowAccount();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Only the newest load reports. If earlier details exist, the message gets a prefix,
            // and on the home page the summary is redrawn from those details; otherwise a fallback
            // note replaces the page.
            if (generation == pageGeneration)
            {
                ShowMessage(details.ValueKind == JsonValueKind.Object
                    ? StringResource282() + exception.Message
                    : exception.Message);
                content.Children.Clear();
                if (details.ValueKind == JsonValueKind.Object && page == StringResource3())
                    ShowAccount();
                else
                    Info(StringResource283(), 14, Muted);
            }
        }
        finally
        {
            if (generation == pageGeneration) refresh.IsEnabled = true;
        }
    }

    /// <summary>
    /// Background status check. It skips the tick while a poll or action is running or after
    /// Dispose, and it swallows every error, including its own two-second timeout, so the next tick
    /// simply tries again.
    /// </summary>
    private async Task PollAsync()
    {
        if (polling || busy || disposeCancellation.IsCancellationRequested)
            return;
        polling = true;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(disposeCancellation.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            var status = await client.Request(StringResource275(), StringResource276(), null, timeout.Token, null);
            // A different account id or a changed flag discards details and the plan choice, and
            // jumps home from any page.
            if (JsonValues.Text(status, StringResource110()) != JsonValues.Text(account, StringResource110())
                || JsonValues.Flag(status, StringResource109()) != JsonValues.Flag(account, StringResource109()))
            {
                details = default;
                selectedPlan = StringResource4();
                await LoadPageAsync(StringResource3());
            }
            else if (JsonValues.Number(status, StringResource304()) != JsonValues.Number(account, StringResource304())
                && currentPage == StringResource3())
            {
                // A change in this number reloads only when the home page is showing, so other
                // pages are not interrupted.
                await LoadPageAsync(StringResource3());
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            polling = false;
        }
    }

    /// <summary>
    /// Public entry that opens the plans page and discards the task; LoadPageAsync catches and
    /// shows its own request failures.
    /// </summary>
    public void ShowPlans()
    {
        _ = LoadPageAsync(StringResource15());
    }

    /// <summary>
    /// Draws the summary from details: subscription state and expiry, a purchase button, a note,
    /// then the device list with removal buttons when needed.
    /// </summary>
    private void ShowAccount()
    {
        var subscription = JsonValues.Field(details, StringResource16());
        long expires = JsonValues.Number(subscription, StringResource17());
        // Active requires the flag, plus an expiry of 0 (no end) or a Unix time still in the
        // future. For example, expires 1,700,000,000 with now 1,700,000,100 is inactive even with
        // the flag set.
        bool active = JsonValues.Flag(subscription, StringResource18())
            && (expires == 0 || expires > DateTimeOffset.Now.ToUnixTimeSeconds());
        Info(active ? StringResource20() : StringResource19(), 18, active ? Green : Muted, true);
        // A nonzero expiry is shown as local time using the format StringResource23 and culture
        // StringResource24; an expiry of 0 picks fixed texts instead.
        Info(expires != 0
            ? (active ? StringResource22() : StringResource21())
              + DateTimeOffset.FromUnixTimeSeconds(expires).ToLocalTime()
                  .ToString(StringResource23(), System.Globalization.CultureInfo.GetCultureInfo(StringResource24()))
            : (active ? StringResource26() : StringResource25()), 15);
        // The remaining-time line appears only for a positive expiry on an active subscription.
        if (expires > 0 && active) Info(StringResource27()
            + Presentation.Subscription(true, true, expires, DateTimeOffset.Now), 14, Muted);
        // A primary purchase button appears when there is an expiry or the subscription is
        // inactive; otherwise a plain plans button.
        if (expires != 0 || !active)
            Action(Presentation.PurchaseTitle(JsonValues.Text(subscription, StringResource28())),
                () => LoadPageAsync(StringResource15()), true);
        else
            Action(StringResource29(), () => LoadPageAsync(StringResource15()));
        Info(JsonValues.Text(subscription, StringResource30()), 14, Muted);
        content.Children.Add(new Separator());
        // Materialized because the list is counted for the header and iterated again below.
        var devices = JsonValues.Items(JsonValues.Field(details, StringResource31())).ToArray();
        Info(StringResource32() + devices.Length + StringResource33()
            + JsonValues.Number(subscription, StringResource34()), 18, bold: true);
        // Blocked when any device has both flags. Then every other device that has neither flag
        // gets a remove button.
        bool blocked = devices.Any(item => JsonValues.Flag(item, StringResource35()) && JsonValues.Flag(item, StringResource36()));
        foreach (var device in devices)
        {
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 12) };
            bool current = JsonValues.Flag(device, StringResource35());
            bool frozen = JsonValues.Flag(device, StringResource36());
            if (blocked && !current && !frozen)
            {
                var remove = Button(StringResource37(), StringResource38() + JsonValues.Text(device, StringResource39()));
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                // Runs through RunAsync so the confirmation and request happen under the busy
                // state.
                remove.Click += async (_, _) => await RunAsync(remove, () => RemoveDeviceAsync(device));
            }
            var text = new StackPanel();
            // Unnamed devices show StringResource40 instead.
            text.Children.Add(new TextBlock
            {
                Text = JsonValues.Text(device, StringResource39()).Length > 0
                    ? JsonValues.Text(device, StringResource39()) : StringResource40(),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold
            });
            if (current || frozen)
            {
                // Frozen and current gives StringResource43, frozen alone StringResource42, and
                // current alone StringResource41.
                string label = frozen
                    ? (current ? StringResource43() : StringResource42())
                    : StringResource41();
                text.Children.Add(new TextBlock
                {
                    Text = label,
                    Foreground = current ? Green : Muted,
                    Margin = new Thickness(0, 4, 0, 0)
                });
            }
            row.Children.Add(text);
            content.Children.Add(row);
        }
        Action(StringResource44(), () => LoadPageAsync(StringResource87()));
    }

    /// <summary>
    /// Saves the account id before the confirmation dialog. It aborts if the user declines, the
    /// view is disposed, or a poll switched the account meanwhile. The device id is URI-escaped
    /// into the request path.
    /// </summary>
    private async Task RemoveDeviceAsync(JsonElement device)
    {
        string accountId = JsonValues.Text(account, StringResource110());
        if (!await confirm(StringResource359(),
                StringResource360() + JsonValues.Text(device, StringResource39()) + StringResource361(),
                StringResource362())
            || disposeCancellation.IsCancellationRequested
            || JsonValues.Text(account, StringResource110()) != accountId)
            return;
        await client.Request(StringResource363(),
            StringResource364() + Uri.EscapeDataString(JsonValues.Text(device, StringResource46())),
            null, pollCancellation.Token, null);
        // Returns home only if the account did not change while the request ran.
        if (JsonValues.Text(account, StringResource110()) == accountId)
            await LoadPageAsync(StringResource3());
    }

    /// <summary>
    /// Draws the plans as radio buttons. The selection falls back in order: keep selectedPlan if
    /// listed, then the plan with id StringResource271 and a 30-day period, then any 30-day plan,
    /// then the first plan.
    /// </summary>
    private void ShowPlansPage()
    {
        var plans = JsonValues.Items(JsonValues.Field(details, StringResource15())).ToArray();
        if (plans.Length == 0)
        {
            Info(StringResource45(), 18, bold: true);
            return;
        }
        // For example, with plans A (period 7) and B (period 30) and no match for the current
        // choice or the special id, the second rule applies and selects B.
        if (!plans.Any(plan => JsonValues.Text(plan, StringResource46()) == selectedPlan))
            selectedPlan = JsonValues.Text(plans.FirstOrDefault(plan =>
                JsonValues.Text(plan, StringResource46()) == StringResource271()
                && JsonValues.Number(plan, StringResource49()) == 30), StringResource46());
        if (selectedPlan.Length == 0)
            selectedPlan = JsonValues.Text(plans.FirstOrDefault(plan =>
                JsonValues.Number(plan, StringResource49()) == 30), StringResource46());
        if (selectedPlan.Length == 0)
            selectedPlan = JsonValues.Text(plans[0], StringResource46());
        Info(StringResource47(), 18, bold: true);
        foreach (var plan in plans)
        {
            var panel = new StackPanel();
            // Prices arrive in hundredths, so 499 becomes 4.99.
            decimal price = JsonValues.Number(plan, StringResource48()) / 100m;
            long period = JsonValues.Number(plan, StringResource49());
            // A period of 7 uses its own text; any other period is the number plus a suffix.
            string periodText = period != 7
                ? period + StringResource50()
                : StringResource51();
            panel.Children.Add(new TextBlock { Text =
                JsonValues.Text(plan, StringResource39()) + StringResource52()
                    + price.ToString(StringResource53()) + StringResource54() + periodText,
                FontSize = 17, FontWeight = FontWeights.SemiBold });
            panel.Children.Add(new TextBlock
            {
                Text = StringResource22() + JsonValues.Number(plan, StringResource34()) + StringResource55(),
                Foreground = Muted,
                Margin = new Thickness(0, 6, 0, 0)
            });
            // Plans share one group name, so checking one unchecks the rest.
            var choice = new RadioButton
            {
                Content = panel,
                GroupName = StringResource56(),
                IsChecked = selectedPlan == JsonValues.Text(plan, StringResource46()),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(10),
                Margin = new Thickness(0, 8, 0, 8)
            };
            // Copied into a local for each plan so each handler records its own plan id.
            string planValue = JsonValues.Text(plan, StringResource46());
            choice.Checked += (_, _) => selectedPlan = planValue;
            AutomationProperties.SetName(choice, JsonValues.Text(plan, StringResource39())
                + StringResource57() + price.ToString(StringResource53()) + StringResource58()
                + period + StringResource50());
            content.Children.Add(choice);
        }
        Action(StringResource59(), () => LoadPageAsync(StringResource88()), true);
    }

    /// <summary>
    /// Sign-in form shown when the status flag is missing. The folder button is offered only when
    /// the StringResource65 flag is not set.
    /// </summary>
    private void ShowEmailForm()
    {
        Info(StringResource60(), 18, bold: true);
        Info(StringResource61(), 14, Muted);
        var emailBox = Input(StringResource62(), 200);
        Action(StringResource63(), () => SubmitEmailAsync(emailBox), true);
        Action(StringResource64(), StartDeviceLinkAsync);
        if (!JsonValues.Flag(account, StringResource65()))
            Action(StringResource66(), ChooseFolderAsync);
    }

    private async Task SubmitEmailAsync(TextBox emailBox)
    {
        string email = emailBox.Text.Trim().ToLowerInvariant();
        if (!MailAddress.TryCreate(email, out var address) || address.Address != email)
            throw new InvalidOperationException(StringResource365());
        // Saved before the request; the code entry page is drawn only if no page change happened
        // meanwhile.
        long generation = pageGeneration;
        var response = await client.Request(StringResource285(), StringResource366(),
            new { email }, pollCancellation.Token, null);
        if (generation == pageGeneration)
            ShowCodeEntry(email, JsonValues.Text(response, StringResource367()));
    }

    /// <summary>
    /// Cancelling the folder dialog returns without any request. Otherwise the chosen path is sent
    /// and the home page reloads.
    /// </summary>
    private async Task ChooseFolderAsync()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = StringResource368(),
            Multiselect = false
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        await client.Request(StringResource285(), StringResource369(),
            new { folder = dialog.FolderName }, pollCancellation.Token, null);
        await LoadPageAsync(StringResource3());
    }

    /// <summary>
    /// Switches to the code entry page without a new status request. Incrementing pageGeneration
    /// makes callbacks for the previous page stop. An empty challenge throws, which RunAsync shows
    /// as a message.
    /// </summary>
    private void ShowCodeEntry(string email, string challenge)
    {
        if (challenge.Length == 0)
            throw new InvalidOperationException(StringResource67());
        currentPage = StringResource68();
        pageGeneration++;
        UpdateNavigation();
        content.Children.Clear();
        Info(StringResource69(), 18, bold: true);
        Info(StringResource70() + email + StringResource71(), 14, Muted);
        var codeBox = Input(StringResource69(), 6);
        Action(StringResource72(), () => SubmitCodeAsync(codeBox, challenge), true);
        Action(StringResource73(), () => ResendCodeAsync(email));
        Action(StringResource74(), () => LoadPageAsync(StringResource3()));
    }

    /// <summary>
    /// Requires exactly six ASCII digits. It sends the challenge, the code, the machine name and a
    /// platform value, and clears the box only after the request succeeds.
    /// </summary>
    private async Task SubmitCodeAsync(TextBox codeBox, string challenge)
    {
        if (codeBox.Text.Length != 6 || !codeBox.Text.All(char.IsAsciiDigit))
            throw new InvalidOperationException(StringResource370());
        long generation = pageGeneration;
        await client.Request(StringResource285(), StringResource371(),
            new { challenge, code = codeBox.Text, name = Environment.MachineName, platform = StringResource287() },
            pollCancellation.Token, null);
        codeBox.Clear();
        if (generation == pageGeneration)
            await LoadPageAsync(StringResource3());
    }

    /// <summary>
    /// Sends the same email request again and redraws the code page with the new challenge,
    /// replacing the old input box.
    /// </summary>
    private async Task ResendCodeAsync(string email)
    {
        long generation = pageGeneration;
        var response = await client.Request(StringResource285(), StringResource366(),
            new { email }, pollCancellation.Token, null);
        if (generation == pageGeneration)
            ShowCodeEntry(email, JsonValues.Text(response, StringResource367()));
    }

    /// <summary>
    /// Replaces the token source as LoadPageAsync does but leaves actionGeneration alone, so
    /// RunAsync clears the busy state when this returns. Polling then continues in the background
    /// until success, expiry or a page change.
    /// </summary>
    private async Task StartDeviceLinkAsync()
    {
        pollCancellation.Cancel();
        pollCancellation.Dispose();
        pollCancellation = CancellationTokenSource.CreateLinkedTokenSource(disposeCancellation.Token);
        currentPage = StringResource284();
        UpdateNavigation();
        long generation = ++pageGeneration;
        CancellationToken cancellation = pollCancellation.Token;
        var response = await client.Request(StringResource285(), StringResource286(),
            new { name = Environment.MachineName, platform = StringResource287() }, cancellation, null);
        if (generation != pageGeneration) return;
        string id = JsonValues.Text(response, StringResource46());
        string secret = JsonValues.Text(response, StringResource288());
        string code = JsonValues.Text(response, StringResource289());
        // The response needs an id, a secret, and a six-digit ASCII code before anything is shown.
        if (id.Length == 0 || secret.Length == 0 || code.Length != 6 || !code.All(char.IsAsciiDigit))
            throw new InvalidOperationException(StringResource290());
        content.Children.Clear();
        Info(StringResource291(), 18, bold: true);
        Info(StringResource292(), 14, Muted);
        Info(code, 32, bold: true);
        var detail = new TextBlock { Foreground = Muted };
        content.Children.Add(detail);
        // The resend button calls this method again. Its new token source cancels the previous
        // poll, and its new generation ends that loop.
        Action(StringResource73(), StartDeviceLinkAsync, true);
        Action(StringResource60(), () => LoadPageAsync(StringResource3()));
        // The server's lifetime is clamped to 1 to 300 seconds, so 600 becomes 300 and 0 becomes
        // 1.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddSeconds(
            Math.Clamp(JsonValues.Number(response, StringResource293()), 1, 300));
        _ = PollDeviceLinkAsync(id, secret, generation, deadline, detail, cancellation);
    }

    /// <summary>
    /// Polls link status about every two seconds until the deadline, sending the secret as a
    /// header. With a 300-second deadline this makes at most about 150 requests. Success loads the
    /// home page; the failure status throws and is shown as a message.
    /// </summary>
    private async Task PollDeviceLinkAsync(string id, string secret, long generation,
        DateTimeOffset deadline, TextBlock detail, CancellationToken cancellation)
    {
        try
        {
            while (generation == pageGeneration && DateTimeOffset.UtcNow < deadline)
            {
                // The countdown truncates to whole seconds, and Math.Max stops it from going below
                // 0 once the deadline has passed.
                detail.Text = StringResource294()
                    + Math.Max(0, (int)(deadline - DateTimeOffset.UtcNow).TotalSeconds).ToString()
                    + StringResource295();
                await Task.Delay(2000, cancellation);
                var result = await client.Request(StringResource275(),
                    StringResource296() + Uri.EscapeDataString(id), null, cancellation,
                    new Dictionary<string, string> { [StringResource297()] = secret });
                if (generation != pageGeneration) return;
                string status = JsonValues.Text(result, StringResource298());
                // The status is read from the StringResource298 field, and from StringResource299
                // when the first is empty.
                if (status.Length == 0) status = JsonValues.Text(result, StringResource299());
                if (status == StringResource300())
                {
                    await LoadPageAsync(StringResource3());
                    return;
                }
                if (status == StringResource301())
                    throw new InvalidOperationException(StringResource302());
            }
            // Reached only when the deadline passes without a final status; it replaces the
            // countdown with the expiry text.
            if (generation == pageGeneration) detail.Text = StringResource303();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (generation == pageGeneration) ShowMessage(exception.Message);
        }
    }

    /// <summary>
    /// A positive limit with at least that many devices shows the full message. For example, a
    /// limit of 3 with 3 devices is full. A limit of 0 skips the check and offers the PIN page and
    /// an external link.
    /// </summary>
    private void ShowDeviceLimit()
    {
        long limit = JsonValues.Number(JsonValues.Field(details, StringResource16()), StringResource34());
        if (limit > 0 && JsonValues.Items(JsonValues.Field(details, StringResource31())).Count() >= limit)
        {
            Info(StringResource75(), 18, bold: true);
            Info(StringResource76(), 14, Muted);
            Action(StringResource77(), () => LoadPageAsync(StringResource3()), true);
            return;
        }
        Info(StringResource78(), 18, bold: true);
        Info(StringResource79(), 14, Muted);
        Action(StringResource80(), () => LoadPageAsync(StringResource89()), true);
        Action(StringResource81(), () =>
        {
            // UseShellExecute opens the target with its default handler.
            Process.Start(new ProcessStartInfo(StringResource272()) { UseShellExecute = true });
            return Task.CompletedTask;
        });
    }

    private void ShowPinForm()
    {
        Info(StringResource44(), 18, bold: true);
        var pinBox = Input(StringResource82(), 6);
        Action(StringResource59(), () => SubmitPinAsync(pinBox), true);
    }

    /// <summary>
    /// Requires six ASCII digits. The response must carry status StringResource374 and a non-empty
    /// token before a confirmation screen is shown.
    /// </summary>
    private async Task SubmitPinAsync(TextBox pinBox)
    {
        if (pinBox.Text.Length != 6 || !pinBox.Text.All(char.IsAsciiDigit))
            throw new InvalidOperationException(StringResource372());
        long generation = pageGeneration;
        var activation = await client.Request(StringResource285(), StringResource373(),
            new { pin = pinBox.Text }, pollCancellation.Token, null);
        if (generation != pageGeneration) return;
        if (JsonValues.Text(activation, StringResource299()) != StringResource374()
            || JsonValues.Text(activation, StringResource375()).Length == 0)
            throw new InvalidOperationException(StringResource376());
        // The PIN text is copied before the content is cleared, so the confirm button sends the
        // value that was checked.
        string pin = pinBox.Text;
        content.Children.Clear();
        Info(JsonValues.Text(activation, StringResource39()), 18, bold: true);
        Info(JsonValues.Text(activation, StringResource377()), 14, Muted);
        Info(StringResource378(), 14, Muted);
        Action(StringResource379(), () => ActivateAsync(pin, activation), true);
        // Returns to an empty PIN form.
        Action(StringResource380(), () => LoadPageAsync(StringResource89()));
    }

    /// <summary>
    /// Sends the PIN with the token from the earlier response, then returns home if the page has
    /// not changed.
    /// </summary>
    private async Task ActivateAsync(string pin, JsonElement activation)
    {
        long generation = pageGeneration;
        await client.Request(StringResource285(), StringResource381(),
            new { pin, token = JsonValues.Text(activation, StringResource375()) },
            pollCancellation.Token, null);
        if (generation == pageGeneration)
            await LoadPageAsync(StringResource3());
    }

    /// <summary>
    /// Both buttons finish at once; the first hands control to the host's support callback.
    /// </summary>
    private void ShowSupport()
    {
        Info(StringResource9(), 18, bold: true);
        Info(StringResource83(), 14, Muted);
        Action(StringResource84(), () =>
        {
            openSupport();
            return Task.CompletedTask;
        });
        Action(StringResource85(), () =>
        {
            Process.Start(new ProcessStartInfo(StringResource273()) { UseShellExecute = true });
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Follows the same confirmation and account-id checks as device removal, but uses
    /// disposeCancellation, so a page switch does not cancel the delete request. Resetting details
    /// keeps the next load from reusing the old summary.
    /// </summary>
    private async Task DeleteAccountAsync()
    {
        string accountId = JsonValues.Text(account, StringResource110());
        if (!await confirm(StringResource356(), StringResource357(), StringResource10())
            || disposeCancellation.IsCancellationRequested
            || JsonValues.Text(account, StringResource110()) != accountId)
            return;
        await client.Request(StringResource285(), StringResource358(), null, disposeCancellation.Token, null);
        details = default;
        await LoadPageAsync(StringResource3());
    }
}

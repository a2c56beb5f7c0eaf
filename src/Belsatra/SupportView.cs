/*
 * Builds a support chat panel with a top bar (a back button that calls the given close action, and
 * a centred title), a composer at the bottom, a busy line, a message line and a scrolling
 * conversation that fills the rest. When loaded, it focuses the input, starts a five-second timer
 * and loads the conversation through the core client; each timer tick loads it again, and Unloaded
 * stops the timer. Sending posts the trimmed text with the app version, clears the input and
 * reloads. All requests share one cancellation token that Dispose cancels, and every failure goes
 * through ReportFailure to the message line.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static App.Resources.StringTable;

namespace Belsatra;

/// <summary>
/// The in-app conversation with support, held by the core.
/// </summary>
public sealed class SupportView : UserControl, IDisposable
{
    private readonly CoreClient client;
    private readonly StackPanel conversation = new()
    {
        Margin = new Thickness(24, 8, 24, 8)
    };
    private readonly ScrollViewer scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };
    private readonly TextBlock message = AccountView.MessageLine();
    private readonly TextBlock busyText = new()
    {
        Margin = new Thickness(26, 8, 26, 0),
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// MaxLength stops typing at 2000 characters, and AcceptsReturn lets Enter add a line break to
    /// the message, so the only way to send is the button.
    /// </summary>
    private readonly TextBox input = new()
    {
        MaxLength = 2000,
        FontSize = 14,
        MinHeight = 60,
        TextWrapping = TextWrapping.Wrap,
        AcceptsReturn = true,
        Margin = new Thickness(0, 0, 0, 8)
    };
    private readonly Button send = new()
    {
        Content = StringResource226(),
        MinHeight = 36,
        Foreground = Brushes.White,
        Background = new SolidColorBrush(Color.FromRgb(49, 98, 176))
    };
    /// <summary>
    /// Passed to every request; once cancelled, LoadAsync returns at once, Loaded no longer starts
    /// the timer and failures are no longer shown.
    /// </summary>
    private readonly CancellationTokenSource disposeCancellation = new();
    private readonly DispatcherTimer refreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(5)
    };
    /// <summary>
    /// Prevents overlapping loads, for example when a tick fires while the previous load or a
    /// send's reload is still waiting for the core.
    /// </summary>
    private bool loading;
    /// <summary>
    /// Raw JSON of the last drawn message list, which Show compares with each new result.
    /// </summary>
    private string shown = StringResource4();

    public SupportView(CoreClient client, Action close)
    {
        this.client = client;
        // The height is capped at 620, or less on a small screen: a work area 600 high gives 528.
        MaxHeight = Math.Min(620, SystemParameters.WorkArea.Height - 72);

        var root = new DockPanel();
        var navigation = new Grid { Height = 40, Margin = new Thickness(16, 0, 16, 0) };
        navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The star column takes the width the back button leaves, so the title is centred in that
        // space.
        navigation.ColumnDefinitions.Add(new ColumnDefinition());
        var back = AccountView.Button(StringResource212(), StringResource213());
        back.Click += (_, _) => close();
        navigation.Children.Add(back);
        var title = new TextBlock
        {
            Text = StringResource214(),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(title, 1);
        navigation.Children.Add(title);
        DockPanel.SetDock(navigation, Dock.Top);
        root.Children.Add(navigation);

        var composer = new StackPanel { Margin = new Thickness(24, 8, 24, 20) };
        composer.Children.Add(new TextBlock
        {
            Text = StringResource225(),
            FontSize = 12,
            Foreground = AccountView.Muted,
            Margin = new Thickness(0, 0, 0, 6)
        });
        AutomationProperties.SetName(input, StringResource225());
        composer.Children.Add(input);
        send.Click += async (_, _) => await SendAsync();
        composer.Children.Add(send);
        DockPanel.SetDock(composer, Dock.Bottom);
        root.Children.Add(composer);
        // Docked to the top after the navigation bar, so the busy line and then the message line
        // sit between the bar and the conversation.
        DockPanel.SetDock(busyText, Dock.Top);
        root.Children.Add(busyText);
        DockPanel.SetDock(message, Dock.Top);
        root.Children.Add(message);
        scroll.Content = conversation;
        // Added last and not docked, so it fills the space the docked parts leave.
        root.Children.Add(scroll);
        Content = root;

        // As in AccountView, the conversation is refreshed on a timer only while the view is
        // loaded and not disposed.
        Loaded += async (_, _) =>
        {
            input.Focus();
            if (!disposeCancellation.IsCancellationRequested)
                refreshTimer.Start();
            // The busy text covers only the first load; timer ticks reload without it.
            busyText.Text = StringResource228();
            busyText.Visibility = Visibility.Visible;
            await LoadAsync();
            busyText.Visibility = Visibility.Collapsed;
        };
        Unloaded += (_, _) => refreshTimer.Stop();
        refreshTimer.Tick += async (_, _) => await LoadAsync();
    }

    public void Dispose()
    {
        refreshTimer.Stop();
        disposeCancellation.Cancel();
    }

    private void ShowMessage(string text)
    {
        message.Text = text;
        // Empty text collapses the line, so it takes no space.
        message.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task LoadAsync()
    {
        // A reload that arrives while a load is running is dropped; a message sent at that moment
        // appears on the next tick, at most five seconds later.
        if (loading || disposeCancellation.IsCancellationRequested) return;
        loading = true;
        await ReportFailure(async () =>
        {
            Show(await client.Request(StringResource275(), StringResource215(), null, disposeCancellation.Token, null));
            // Runs only after a successful request, so it replaces an earlier error shown on the
            // line.
            ShowMessage(StringResource4());
        });
        // ReportFailure catches every exception, so the flag is always cleared.
        loading = false;
    }

    /// <summary>
    /// A failed request shows its message on the message line, as in AccountView; nothing is
    /// shown once the view is disposed.
    /// </summary>
    private async Task ReportFailure(Func<Task> action)
    {
        // Cancellation from Dispose ends up here and is dropped rather than shown as an error.
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (!disposeCancellation.IsCancellationRequested) ShowMessage(exception.Message);
        }
    }

    private void Show(JsonElement result)
    {
        // The list is rebuilt only when the conversation changed, so a refresh keeps the reader's
        // scroll position.
        var items = JsonValues.Items(JsonValues.Field(result, StringResource216())).ToArray();
        // The whole list is joined into one string, so a change in count, order or any field of
        // any message triggers a rebuild.
        string raw = string.Join(StringResource57(), items.Select(item => item.GetRawText()));
        // The child count check makes sure the first result is drawn even if it matches the
        // starting value; an empty list still leaves one child, the placeholder, so later equal
        // results skip the rebuild.
        if (raw == shown && conversation.Children.Count > 0) return;
        shown = raw;
        conversation.Children.Clear();
        if (items.Length == 0)
            conversation.Children.Add(new TextBlock
            {
                Text = StringResource223(),
                TextWrapping = TextWrapping.Wrap,
                Foreground = AccountView.Muted
            });
        foreach (var item in items)
        {
            // Own messages go on the right in blue, the others on the left in grey.
            bool own = JsonValues.Flag(item, StringResource218());
            var bubble = new StackPanel
            {
                HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                MaxWidth = 340,
                Margin = new Thickness(0, 6, 0, 6)
            };
            // The time arrives in Unix seconds and is converted to local time, then formatted with
            // the culture named by the table rather than the user's, so the header always has the
            // same format.
            bubble.Children.Add(new TextBlock
            {
                Text = (own ? StringResource221() : StringResource222())
                    + DateTimeOffset.FromUnixTimeSeconds(JsonValues.Number(item, StringResource219())).ToLocalTime()
                        .ToString(StringResource220(), System.Globalization.CultureInfo.GetCultureInfo(StringResource24())),
                FontSize = 11,
                Foreground = AccountView.Muted,
                HorizontalAlignment = bubble.HorizontalAlignment
            });
            bubble.Children.Add(new Border
            {
                Background = own ? new SolidColorBrush(Color.FromRgb(49, 98, 176)) : new SolidColorBrush(Color.FromRgb(58, 62, 70)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 2, 0, 0),
                Child = new TextBlock
                {
                    Text = JsonValues.Text(item, StringResource217()),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.White
                }
            });
            conversation.Children.Add(bubble);
        }
        // After a rebuild, the newest message is scrolled into view.
        scroll.ScrollToEnd();
    }

    private async Task SendAsync()
    {
        // Trimming means text made only of whitespace gets the hint and sends nothing.
        string text = input.Text.Trim();
        if (text.Length == 0)
        {
            ShowMessage(StringResource227());
            return;
        }
        // Disabled while the request runs, so a second click cannot send the same text twice.
        send.IsEnabled = false;
        ShowMessage(StringResource4());
        busyText.Text = StringResource229();
        busyText.Visibility = Visibility.Visible;
        await ReportFailure(async () =>
        {
            // The version is the one the About box shows.
            await client.Request(StringResource285(), StringResource215(),
                new Dictionary<string, string> { [StringResource217()] = text, [StringResource224()] = MainWindow.Version ?? StringResource4() },
                disposeCancellation.Token, null);
            // The input is cleared only after the core accepts the message; on failure the text
            // stays so it can be sent again.
            input.Clear();
            await LoadAsync();
        });
        // Reached after both success and failure, because ReportFailure catches every exception.
        send.IsEnabled = true;
        busyText.Visibility = Visibility.Collapsed;
    }
}

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using App2;
using Color = System.Windows.Media.Color;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using MenuItem = System.Windows.Controls.MenuItem;
using StringTable = App.Resources.StringTable;

namespace Belsatra;

public class App : Application
{
    private Mutex? installationMutex;
    private EventWaitHandle? restoreSignal;
    private Forms.NotifyIcon? trayIcon;
    private ContextMenu? trayMenu;
    private CoreClient? core;
    private MainWindow? mainWindow;
    private Process? coreHost;
    private bool exiting;
    private Drawing.Icon? normalIcon;
    private Drawing.Icon? updateIcon;
    private bool initializedComponent;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string sid = WindowsIdentity.GetCurrent().User?.Value ?? StringTable.StringResource4();
        installationMutex = new Mutex(true, StringTable.StringResource305() + sid, out bool primary);
        restoreSignal = new EventWaitHandle(false, EventResetMode.AutoReset, StringTable.StringResource306() + sid);
        if (!primary)
        {
            WindowHelpers.CloseOtherInstances(); restoreSignal.Set(); Shutdown();
            return;
        }
        _ = Task.Run(Restore);
        core = new();
        mainWindow = new(core); MainWindow = mainWindow;
        try { SystemSetup.ApplyFirstRun(); } catch { mainWindow.ShowFailure(StringTable.StringResource307()); }
        string iconPath = Path.Combine(AppContext.BaseDirectory, StringTable.StringResource141());
        WindowHelpers.RefreshIfFileChanged(iconPath); normalIcon = File.Exists(iconPath) ? new(iconPath) : (Drawing.Icon)Drawing.SystemIcons.Application.Clone();
        updateIcon = WindowHelpers.CreateBadgedIcon(normalIcon);
        trayIcon = new() { Text = StringTable.StringResource97(), Icon = normalIcon, Visible = true };
        trayIcon.MouseClick += TrayIcon_MouseClick;
        mainWindow.Show();
        try
        {
            using CancellationTokenSource ready = new(TimeSpan.FromSeconds(1));
            await core.Request(StringTable.StringResource275(), StringTable.StringResource308(), null, ready.Token);
        }
        catch
        {
            try
            {
                coreHost = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, StringTable.StringResource309())) { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false, CreateNoWindow = true });
            }
            catch
            {
                mainWindow.ShowFailure(StringTable.StringResource310());
            }
        }
        mainWindow.Start();
    }
    private void Restore()
    {
        while (!exiting)
        {
            restoreSignal!.WaitOne();
            if (!exiting) Dispatcher.BeginInvoke(Reveal);
        }
    }
    private void Reveal() => mainWindow?.Reveal();
    private void TrayIcon_MouseClick(object? sender, Forms.MouseEventArgs e)
    {
        if (e.Button == Forms.MouseButtons.Left) Dispatcher.BeginInvoke(Reveal);
        if (e.Button == Forms.MouseButtons.Right) Dispatcher.BeginInvoke(ShowTrayMenu);
    }
    private void ShowTrayMenu()
    {
        if (mainWindow is null || exiting) return; if (trayMenu is not null) trayMenu.IsOpen = false;
        trayMenu = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        MenuItem tunnel = Item(mainWindow.TrayActionText, mainWindow.ToggleConnection); tunnel.IsEnabled = mainWindow.CanToggleConnection;
        trayMenu.Items.Add(tunnel);
        trayMenu.Items.Add(new Separator());
        trayMenu.Items.Add(Item(StringTable.StringResource90(), async () => { mainWindow.Reveal(); }));
        trayMenu.Items.Add(Item(StringTable.StringResource91(), async () => mainWindow.OpenSettings()));
        trayMenu.Items.Add(Item(StringTable.StringResource92(), async () => mainWindow.OpenSupport()));
        trayMenu.Items.Add(Item(StringTable.StringResource93(), mainWindow.ShowAbout));
        if (mainWindow.HasUpdate) trayMenu.Items.Add(Item(StringTable.StringResource94(), async () => mainWindow.OpenUpdate()));
        trayMenu.Items.Add(Item(StringTable.StringResource95(), async () =>
        {
            await Stop();
        }));
        trayMenu.Items.Add(new Separator());
        trayMenu.Items.Add(Item(StringTable.StringResource96(), Quit));
        trayMenu.IsOpen = true;
    }
    private MenuItem Item(string title, Func<Task> action)
    {
        MenuItem item = new() { Header = title, Icon = IconCatalog.GetIcon(title) };
        item.Click += async (_, _) =>
        {
            trayMenu!.IsOpen = false;
            try { await action(); }
            catch (Exception x) { mainWindow!.ShowFailure(x.Message); mainWindow.Reveal(); }
        };
        return item;
    }
    public async Task<bool> Stop()
    {
        try
        {
            if (mainWindow is not null) return await mainWindow.StopVpn();
            if (core is not null) await core.EmergencyStop();
            return true;
        }
        catch (Exception x)
        {
            mainWindow?.ShowFailure(StringTable.StringResource311() + x.Message);
            mainWindow?.Reveal();
            return false;
        }
    }
    public void PresentUpdate(bool available)
    {
        if (trayIcon is null) return;
        trayIcon.Text = available ? StringTable.StringResource98() : StringTable.StringResource97();
        trayIcon.Icon = available ? updateIcon : normalIcon;
    }
    public async Task Quit()
    {
        if (exiting) return;
        bool stopped = await Stop(); if (!stopped) return;
        exiting = true;
        restoreSignal?.Set();
        mainWindow?.Dispose(); trayIcon?.Dispose(); core?.Dispose();
        try
        {
            if (coreHost is not null && !coreHost.HasExited) coreHost.Kill();
        }
        catch (InvalidOperationException) { }
        Shutdown();
    }
    public void ExitForUpdate()
    {
        if (exiting) return;
        exiting = true;
        restoreSignal?.Set();
        mainWindow?.Dispose();
        trayIcon?.Dispose();
        core?.Dispose();
        try
        {
            if (coreHost is not null && !coreHost.HasExited) coreHost.Kill();
        }
        catch (InvalidOperationException) { }
        Shutdown();
    }
    protected override void OnExit(ExitEventArgs e)
    {
        exiting = true;
        restoreSignal?.Set();
        trayIcon?.Dispose();
        updateIcon?.Dispose(); normalIcon?.Dispose();
        installationMutex?.Dispose();
        base.OnExit(e);
    }
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
    [System.Diagnostics.DebuggerNonUserCode()]
    public void InitializeComponent()
    {
        if (initializedComponent)
        {
            return;
        }
        initializedComponent = true;
        System.Uri resourceLocater = new System.Uri(StringTable.StringResource99(), System.UriKind.Relative);
        System.Windows.Application.LoadComponent(this, resourceLocater);
    }
    [System.STAThreadAttribute()]
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.15.0")]
    public static void Main()
    {
        App app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
public sealed class ChannelItem : INotifyPropertyChanged
{
    private readonly string name;
    private Brush indicator = new SolidColorBrush(Color.FromRgb(70, 70, 70));
    private bool active;
    public event PropertyChangedEventHandler? PropertyChanged;
    public ChannelItem(string name) { this.name = name; }
    public string Name => name;
    public Brush Indicator { get => indicator; private set => indicator = value; }
    public void SetActive(bool value)
    {
        if (active == value) return;
        active = value;
        Indicator = new SolidColorBrush(value ? Color.FromRgb(51, 184, 92) : Color.FromRgb(70, 70, 70));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.StringResource100()));
    }
}

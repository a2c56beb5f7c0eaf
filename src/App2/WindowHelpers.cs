using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Drawing = System.Drawing;

namespace App2;

/// <summary>
/// Calls into the shell, DWM and the process list that the windows and the tray icon need.
/// </summary>
internal static class WindowHelpers
{
    private const string StateKey = @"Software\Belsatra";
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Asks every other running process of this executable to close its main window; the first
    /// instance only hides it, and the restore signal shows it again.
    /// </summary>
    public static void CloseOtherInstances()
    {
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName(current.ProcessName))
        {
            using (process)
            {
                if (process.Id != current.Id) process.CloseMainWindow();
            }
        }
    }

    /// <summary>
    /// The icon file's last write time is kept under SystemSetup's key; when it differs from the
    /// previous start, the shell is told to refresh its icon cache.
    /// </summary>
    public static void RefreshIfFileChanged(string path)
    {
        if (!File.Exists(path)) return;
        string written = File.GetLastWriteTimeUtc(path).Ticks.ToString();
        using var state = Registry.CurrentUser.CreateSubKey(StateKey);
        if (state.GetValue("IconWriteTime") as string == written) return;
        SHChangeNotify(SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
        state.SetValue("IconWriteTime", written);
    }

    /// <summary>
    /// A copy of the icon with a filled dot in its top right corner; the caller owns it.
    /// </summary>
    public static Drawing.Icon CreateBadgedIcon(Drawing.Icon icon)
    {
        using var bitmap = icon.ToBitmap();
        using (var graphics = Drawing.Graphics.FromImage(bitmap))
        {
            int size = Math.Max(4, bitmap.Width * 3 / 8);
            graphics.SmoothingMode = Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.FillEllipse(Drawing.Brushes.OrangeRed, bitmap.Width - size, 0, size, size);
        }
        IntPtr handle = bitmap.GetHicon();
        try
        {
            using var badged = Drawing.Icon.FromHandle(handle);
            return (Drawing.Icon)badged.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    public static void ApplyDarkTitleBar(Window window)
    {
        int enabled = 1;
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref enabled, sizeof(int));
    }

    /// <summary>
    /// Moves the window back inside the work area where it extends past it.
    /// </summary>
    public static void ClampWindowToScreen(Window window)
    {
        Rect area = SystemParameters.WorkArea;
        if (window.Left + window.ActualWidth > area.Right) window.Left = area.Right - window.ActualWidth;
        if (window.Top + window.ActualHeight > area.Bottom) window.Top = area.Bottom - window.ActualHeight;
        if (window.Left < area.Left) window.Left = area.Left;
        if (window.Top < area.Top) window.Top = area.Top;
    }
}

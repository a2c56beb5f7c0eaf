/*
 * Turns logon startup on or off through a per-user Run value and keeps one-time flags in a
 * separate per-user key. SetEnabled writes the decision flag that ApplyFirstRun checks, so the
 * first-run logic acts only once.
 */
using System.IO;
using Microsoft.Win32;

namespace App2;

internal static class SystemSetup
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StateKey = @"Software\Belsatra";
    /// <summary>
    /// A missing key or a non-string value reads as disabled.
    /// </summary>
    public static bool Enabled { get { using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue("Belsatra") is string; } }
    /// <summary>
    /// Runs only until a decision is recorded; an existing Belsatra data folder counts as a prior
    /// install, which keeps startup off unless it is already enabled.
    /// </summary>
    public static void ApplyFirstRun() { using var state = Registry.CurrentUser.CreateSubKey(StateKey); if (state.GetValue("StartupDecisionMade") != null) return; bool priorInstall = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belsatra")); SetEnabled(Enabled || !priorInstall); }
    /// <summary>
    /// Only a DWORD equal to 1 counts as handled.
    /// </summary>
    public static bool SuggestionHandled { get { using var state = Registry.CurrentUser.OpenSubKey(StateKey); object value = state?.GetValue("StartupSuggestionHandled"); return value is int done && done == 1; } }
    public static void MarkSuggestionHandled() { using var state = Registry.CurrentUser.CreateSubKey(StateKey); state.SetValue("StartupSuggestionHandled", 1); }
    /// <summary>
    /// Quoting keeps a path with spaces as one command, and deleting an absent value does not
    /// throw. Both branches set the decision flag.
    /// </summary>
    public static void SetEnabled(bool enabled) { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) { if (enabled) key.SetValue("Belsatra", '"' + Environment.ProcessPath + '"'); else key.DeleteValue("Belsatra", false); } using var state = Registry.CurrentUser.CreateSubKey(StateKey); state.SetValue("StartupDecisionMade", 1); }
}

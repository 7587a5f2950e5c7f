/*
 * Keeps the app's launch-at-sign-in entry in the current user's Run registry key in step with a
 * setting, while deferring to a value of the same name in the machine-wide Run key. Both Apply and
 * IsEnabled check IsMachineWide, so when that value exists Apply removes the per-user value and
 * IsEnabled reports true. Registry failures are swallowed and give false or no change.
 */
using Microsoft.Win32;

namespace BravaNo.Settings;

/// <summary>
/// Registers / unregisters BravaNo to launch at user sign-in, via the
/// per-user Run registry key (no admin rights needed). No third-party library.
/// </summary>
public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BravaNo";

    /// <summary>True when a machine-wide policy already launches the app at startup.</summary>
    public static bool IsMachineWide()
    {
        try
        {
            // The key is opened read-only, and a missing key gives null, so the null-conditional
            // turns that case into false.
            using var key = Registry.LocalMachine.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(ValueName) != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Enables or disables startup. If a machine-wide entry exists, it already launches the app
    /// for every user at sign-in, so the per-user entry is never created.
    /// </summary>
    public static void Apply(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // If the per-user Run key can't be opened, nothing is written or removed.
            if (key is null)
            {
                return;
            }

            // A second per-user entry would launch two copies, so remove ours whenever the app
            // is already starting at sign-in for everyone.
            if (IsMachineWide())
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
                return;
            }

            if (enabled)
            {
                var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(exe))
                {
                    // The path is wrapped in quotes so that a path containing spaces is read as
                    // one program path when the entry is launched.
                    key.SetValue(ValueName, $"\"{exe}\"");
                }
            }
            else
            {
                // Because throwOnMissingValue is false, disabling an entry that is already absent
                // does nothing.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // Startup registration is non-critical; never crash the app over it.
        }
    }

    public static bool IsEnabled()
    {
        // A machine-wide policy launches the app at startup no matter what the per-user key holds.
        if (IsMachineWide())
        {
            return true;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(ValueName) != null;
        }
        catch
        {
            return false;
        }
    }
}

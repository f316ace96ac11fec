using Microsoft.Win32;

namespace DORDEDOR.Startup;

/// <summary>
/// The app's registrations with Windows, all under HKCU: the <c>dordedor://</c> URL scheme that
/// brings the browser's checkout return back to the app, and the launch at login.
/// </summary>
public static class StartupManager
{
    private const string SchemeKey = @"Software\Classes\dordedor";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "DORDEDOR";

    /// <summary>
    /// Points <c>dordedor://</c> at this executable. Written at every launch, so the scheme
    /// follows the app when it moves.
    /// </summary>
    public static void RegisterUrlScheme()
    {
        try
        {
            using var scheme = Registry.CurrentUser.CreateSubKey(SchemeKey);
            scheme.SetValue("", "URL:DORDEDOR");
            scheme.SetValue("URL Protocol", "");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[StartupManager] URL scheme registration failed: {ex.Message}");
        }
    }

    /// <summary>True when Windows starts the app at login.</summary>
    public static bool IsLaunchAtLoginEnabled()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            return run?.GetValue(RunValue) is not null;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[StartupManager] reading launch at login failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Turns the launch at login on or off. The login launch passes <c>--background</c>, so the
    /// app starts in the tray only.
    /// </summary>
    public static void SetLaunchAtLogin(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
                run.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --background");
            else
                run.DeleteValue(RunValue, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[StartupManager] setting launch at login failed: {ex.Message}");
        }
    }
}

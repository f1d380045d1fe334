using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DORDAREN.Windows.Services;

/// <summary>The per-user Run entry that starts DORDAREN at login. Off Windows nothing is done.</summary>
public static class WindowsStartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, StringBuilder? name);

    /// <summary>
    /// A packaged process answers the length query with the insufficient-buffer code.
    /// </summary>
    public static bool IsPackaged
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            uint length = 0;
            return GetCurrentPackageFullName(ref length, null) == 122;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue("DORDAREN", $"\"{Environment.ProcessPath}\" --startup");
        else key.DeleteValue("DORDAREN", throwOnMissingValue: false);
    }
}

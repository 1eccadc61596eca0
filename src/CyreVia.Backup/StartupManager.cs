using System.Runtime.Versioning;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyreVia.Backup;

/// <summary>Starts this program with Windows through the current user's Run key.</summary>
[SupportedOSPlatform("windows")]
public static class StartupManager
{
    public const string StartupArgument = "--startup";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "CyreVia Backup";

    /// <summary>
    /// Writes the quoted executable path with --startup, or deletes the value. Deleting a value
    /// that is not there is not an error.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" {StartupArgument}");
        }
        else
        {
            key.DeleteValue(ValueName, false);
        }
    }
}

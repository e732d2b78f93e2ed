using System;
using System.IO;
using Microsoft.Win32;

namespace OBMETO.MachineMonitor;

/// <summary>
/// Registers the obmeto-monitor link scheme for the current user only, so no elevation is needed.
/// </summary>
internal static class ProtocolRegistration
{
    private const string Scheme = "obmeto-monitor";

    public static void EnsureRegistered()
    {
        try
        {
            var exe = Environment.ProcessPath;
            // Without a resolvable executable path there is nothing valid to point the command at,
            // so registration is skipped.
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe)) return;

            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            if (key == null) return;

            key.SetValue("", "URL:OBMETO Machine Monitor");
            // The empty "URL Protocol" value is what marks this key as a URL scheme handler in
            // Windows.
            key.SetValue("URL Protocol", "");
            using var icon = key.CreateSubKey("DefaultIcon");
            icon?.SetValue("", $"\"{exe}\",0");
            using var cmd = key.CreateSubKey(@"shell\open\command");
            // The executable receives the full link as its first argument; both are quoted so
            // paths with spaces survive.
            cmd?.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch
        {
            // Protocol registration is optional
        }
    }
}

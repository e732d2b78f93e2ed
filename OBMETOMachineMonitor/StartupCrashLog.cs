/*
 * Appends timestamped entries to a log file under the user's local application data, creating the
 * folder on every write. Info and Error both go through Write. Write builds one header line and,
 * for errors, adds the full exception text followed by a separator.
 */
using System;
using System.IO;
using System.Text;

namespace OBMETO.MachineMonitor;

/// <summary>Writes startup/navigation events and errors to a log under LocalAppData.</summary>
internal static class StartupCrashLog
{
    private static readonly object Gate = new();

    public static string LogPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBMETO", "MachineMonitor", "startup.log");

    public static void Info(string phase, string? detail = null) => Write("INFO", phase, detail, null);

    /// <summary>
    /// The header carries only the innermost exception's message; the full chain with stack traces
    /// follows below it.
    /// </summary>
    public static void Error(string phase, Exception ex) => Write("ERROR", phase, ex.GetBaseException().Message, ex);

    private static void Write(string level, string phase, string? detail, Exception? ex)
    {
        try
        {
            var dir = Path.GetDirectoryName(LogPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var line = new StringBuilder();
            line.Append(DateTimeOffset.Now.ToString("o")).Append(" [").Append(level).Append("] ").Append(phase);
            if (!string.IsNullOrWhiteSpace(detail))
                line.Append(" — ").Append(detail.Replace('\r', ' ').Replace('\n', ' '));
            line.AppendLine();
            if (ex != null)
            {
                line.AppendLine(ex.ToString());
                line.AppendLine("---");
            }
            // The lock serializes appends from threads in this process; any I/O failure is
            // swallowed, so Write never throws to its callers.
            lock (Gate)
                File.AppendAllText(LogPath, line.ToString());
        }
        catch
        {
            /* best effort */
        }
    }
}

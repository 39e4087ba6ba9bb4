/*
 * Records diagnostic lines whatever the configured log level. Each message is scrubbed, stamped
 * with an ISO 8601 time and the process id, and appended to a fixed file under local application
 * data. It is then echoed to the regular Logger as a warning and to the trace listeners.
 */
using System;
using System.Diagnostics;
using System.IO;
using DraraNex.Bridge;

namespace DraraNex.Utils;

/// <summary>
/// An append only log that is always written, whatever the log settings.
/// </summary>
/// <remarks>
/// Each line is stamped with the process id and goes to a fixed place in
/// the user's profile, so a fresh install leaves evidence without any
/// configuration.  It is secrets-scrubbed like every other output, and if
/// the file cannot be written the failure is ignored, because logging must
/// never break the command.
/// </remarks>
internal static class DevBuildLog
{
    /// <summary>
    /// The file this log is written to.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraraNex", "production", "production.log");

    public static void Write(string message)
    {
        message = LogScrub.Line(message);
        string line = $"{DateTimeOffset.Now:O} pid={Environment.ProcessId} {message}";

        // Always, and regardless of the user's own logging settings: that is the whole point.
        try
        {
            // The folder is created first because File.AppendAllText does not create missing
            // directories, so on a fresh profile the append would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, line + Environment.NewLine);
        }
        catch
        {
            // No disk, read only profile, locked file -- none of these may take
            // the command down.
        }

        // This echo still passes the Logger's level filter, so with logging off only the file and
        // trace copies remain.
        Logger.Warning("[production build] " + message);
        Trace.WriteLine("[DraraNex production build] " + message);
    }
}

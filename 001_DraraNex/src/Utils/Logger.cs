/*
 * Writes leveled, scrubbed log lines to one timestamped file per process in the plugin config
 * folder. It also shows the settings and the latest lines in a Revit task dialog. The public level
 * methods pass through Log, which drops messages below the configured level, into Write. Write
 * formats the line and, under a shared lock, runs Initialize lazily before appending. Initialize
 * picks the file name and prunes older files once, and a failure there disables file logging for
 * the rest of the process. Writes swallow their own exceptions so logging cannot fail a caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using DraraNex.Bridge;

namespace DraraNex.Utils;

/// <summary>
/// Simple logger that writes to log_TIMESTAMP.txt in the plugin's config folder.
/// Keeps only the last 5 logs. Controlled by config file.
/// </summary>
public static class Logger
{
    /// <summary>
    /// Serializes Initialize and every append, so the file name is chosen once and concurrent lines
    /// are written one after another.
    /// </summary>
    private static readonly object _lock = new();
    private static string _logFilePath;
    private static bool _initialized = false;

    /// <summary>
    /// Must be called while holding _lock, because the check and the set of _initialized are not
    /// atomic on their own.
    /// </summary>
    private static void Initialize()
    {
        if (_initialized)
            return;

        try
        {
            // Use centralized config
            string folder = PluginConfig.ConfigFolder;
            Directory.CreateDirectory(folder);

            // Create timestamped log filename
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            // The yyyy-MM-dd_HH-mm-ss pattern makes these names sort chronologically as plain
            // strings, which CleanupOldLogs relies on.
            string fileName = $"log_{timestamp}.txt";
            _logFilePath = Path.Combine(folder, fileName);

            // Cleanup old logs (keep last 5)
            CleanupOldLogs(folder, 5);

            _initialized = true;
        }
        catch
        {
            // Can't initialize logging - disable it
            _initialized = true;
            // Marking the logger initialized with a null path makes every later write return at
            // once instead of retrying the folder on each call.
            _logFilePath = null;
        }
    }

    private static void CleanupOldLogs(string folder, int keepCount)
    {
        try
        {
            // With descending name order the newest file comes first, and Skip passes over the
            // first keepCount files. For example, eight files with keepCount 5 delete the three
            // oldest. Each delete fails on its own without stopping the loop.
            var logFiles = Directory.GetFiles(folder, "log_*.txt")
                .OrderByDescending(f => f)
                .Skip(keepCount);

            foreach (var file in logFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Logs a debug message (only written if debug is enabled in config)
    /// </summary>
    public static void Debug(string message)
    {
        Log(PluginConfig.LogLevel.Debug, message);
    }

    /// <summary>
    /// Logs an info message
    /// </summary>
    public static void Info(string message)
    {
        Log(PluginConfig.LogLevel.Info, message);
    }

    /// <summary>
    /// Logs a warning message
    /// </summary>
    public static void Warning(string message)
    {
        Log(PluginConfig.LogLevel.Warning, message);
    }

    /// <summary>
    /// Logs an error message
    /// </summary>
    public static void Error(string message)
    {
        Log(PluginConfig.LogLevel.Error, message);
    }

    /// <summary>
    /// Logs an error with exception details
    /// </summary>
    public static void Error(string message, Exception ex)
    {
        if (ex != null)
        {
            Log(PluginConfig.LogLevel.Error, $"{message}: {ex.Message}");
            // The stack trace goes out at Debug, so at Info or Warning level only the line
            // carrying ex.Message reaches the file.
            Log(PluginConfig.LogLevel.Debug, $"Stack trace: {ex.StackTrace}");
        }
        else
        {
            Log(PluginConfig.LogLevel.Error, message);
        }
    }

    private static void Log(PluginConfig.LogLevel level, string message)
    {
        // Filtering happens here, before any formatting. WarningAtEveryLevel skips this check by
        // calling Write directly.
        if (!PluginConfig.IsLogEnabled(level))
            return;

        Write(level, message);
    }

    /// <summary>
    /// Writes a warning whatever the configured log level.
    /// </summary>
    public static void WarningAtEveryLevel(string message)
    {
        Write(PluginConfig.LogLevel.Warning, message);
    }

    private static void Write(PluginConfig.LogLevel level, string message)
    {
        try
        {
            // Upper-casing and padding to seven characters aligns the columns: Info becomes "INFO
            // " and Warning stays "WARNING", giving lines like "[14:03:22.517] [INFO   ] text".
            string levelStr = level.ToString().ToUpper().PadRight(7);
            string time = DateTime.Now.ToString("HH:mm:ss.fff");
            message = LogScrub.Line(message);
            string line = $"[{time}] [{levelStr}] {message}";

            lock (_lock)
            {
                Initialize();

                // A null path means Initialize failed earlier, and the line is dropped silently.
                if (string.IsNullOrEmpty(_logFilePath))
                    return;

                File.AppendAllText(_logFilePath, line + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the log file path if available
    /// </summary>
    public static string GetLogFilePath()
    {
        lock (_lock)
        {
            // Asking for the path fixes the file name and prunes old logs even if nothing has been
            // logged yet. It returns null when initialization failed.
            Initialize();
            return _logFilePath;
        }
    }

    /// <summary>
    /// Shows settings and recent logs in a TaskDialog (always shows, regardless of log level)
    /// </summary>
    public static void ShowRecentLogs()
    {
        // Reloading makes the summary reflect edits made to the config file since startup.
        PluginConfig.Reload(); // Get latest settings

        var dialog = new TaskDialog("DraraNex Settings & Logs")
        {
            MainInstruction = "Plugin Configuration",
            MainContent = GetSettingsSummary(),
            FooterText = $"Config: {PluginConfig.ConfigFilePath}"
        };

        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
            "Open Config File", "Edit settings in text editor");
        dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2,
            "Open Log Folder", "View log files");

        // Show blocks until the dialog closes. Its result picks the follow-up action, and closing
        // the dialog any other way does nothing further.
        var result = dialog.Show();

        // Handle actions
        if (result == TaskDialogResult.CommandLink1)
        {
            OpenConfigFile();
        }
        else if (result == TaskDialogResult.CommandLink2)
        {
            OpenLogFolder();
        }
    }

    private static string GetSettingsSummary()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Current Settings:");
        sb.AppendLine($"  • Log Level: {PluginConfig.CurrentLogLevel}");
        sb.AppendLine($"  • Use Current View: {PluginConfig.UseCurrentViewSettings}");

        // Display style and hiding are listed only when the plugin's own settings apply instead of
        // the active view's.
        if (!PluginConfig.UseCurrentViewSettings)
        {
            sb.AppendLine($"  • Display Style: {PluginConfig.GetDisplayStyleName(PluginConfig.CurrentDisplayStyle)}");
            sb.AppendLine($"  • Hide Environment: {PluginConfig.HideEnvironmentObjects}");
        }
        else
        {
            sb.AppendLine($"  • (Display style/hiding controlled by Revit view)");
        }

        sb.AppendLine();

        // The tail is shown only when logging is on and a file exists. _logFilePath stays null
        // until this process has written a line or asked for the path.
        if (PluginConfig.CurrentLogLevel != PluginConfig.LogLevel.None &&
            !string.IsNullOrEmpty(_logFilePath) &&
            File.Exists(_logFilePath))
        {
            sb.AppendLine("Recent Log Entries:");
            try
            {
                var lines = File.ReadAllLines(_logFilePath);
                // Skip keeps at most the last ten lines. With 25 lines it skips 15, and with 4
                // lines Math.Max clamps the skip to 0 so all four show.
                foreach (var line in lines.Skip(Math.Max(0, lines.Length - 10)))
                {
                    sb.AppendLine(line);
                }
            }
            catch
            {
                sb.AppendLine("  (Unable to read log file)");
            }
        }
        else
        {
            sb.AppendLine("Logging is disabled. Set LogLevel=Debug in config to enable.");
        }

        return sb.ToString();
    }

    private static void OpenConfigFile()
    {
        try
        {
            // A missing config file triggers a reload first. Any failure here, including starting
            // the editor, is shown in a dialog instead of being thrown into Revit.
            if (!File.Exists(PluginConfig.ConfigFilePath))
            {
                PluginConfig.Reload();
            }
            Process.Start("notepad.exe", PluginConfig.ConfigFilePath);
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", $"Could not open config file: {ex.Message}");
        }
    }

    private static void OpenLogFolder()
    {
        try
        {
            // The log folder is the config folder. When it is missing, nothing is started and the
            // user is told to enable logging.
            if (Directory.Exists(PluginConfig.ConfigFolder))
            {
                Process.Start("explorer.exe", PluginConfig.ConfigFolder);
            }
            else
            {
                TaskDialog.Show("Info", "Log folder does not exist yet. Enable logging first.");
            }
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Error", $"Could not open folder: {ex.Message}");
        }
    }
}

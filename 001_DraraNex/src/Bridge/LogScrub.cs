/*
 * Masks personal data in log lines: the current user's known folders, any drive:\Users\name
 * folder, URL query strings, secret-named parameters and token-shaped strings. The current user's
 * folders are read once, on first use of the one-argument Line, and sorted longest first. That
 * order makes a deeper folder such as local app data get replaced before the profile folder that
 * contains it. Each step in Line works on the previous step's output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraraNex.Bridge;

public static class LogScrub
{
    public const string TokenMark = "<token>";
    public const string QueryMark = "<query>";
    public const string ValueMark = "<redacted>";
    public const string ProfileMark = "%USERPROFILE%";

    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Keep the URL's host and path; the query goes.

    static readonly Regex UrlQuery = new(
        @"\b((?:https?|wss?)://[^\s?#""'<>]+)\?[^\s#""'<>]+",
        Options);

    /// <summary>
    /// Keeps the parameter name and masks its value up to the next whitespace, '&amp;', quote or
    /// angle bracket; names match in any case.
    /// </summary>
    static readonly Regex SecretParameter = new(
        @"\b(X-Amz-[A-Za-z0-9-]+|X-Goog-[A-Za-z0-9-]+|sig|signature|token|access_token|id_token|refresh_token)=[^\s&""'<>]+",
        Options);

    // JWTs, and any three dot-separated runs of 16 or more token characters.

    static readonly Regex Token = new(
        @"\beyJ[A-Za-z0-9_-]*\.[A-Za-z0-9_-]+(?:\.[A-Za-z0-9_-]*)?|\b[A-Za-z0-9_-]{16,}\.[A-Za-z0-9_-]{16,}\.[A-Za-z0-9_-]{16,}",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Also catches other users' profile folders. The drive letter and "Users" match in any case,
    /// and only the folder name after Users is replaced.
    /// </summary>
    static readonly Regex UsersFolder = new(
        @"\b[A-Z]:[\\/]+Users[\\/]+[^\\/\r\n""'<>|*?;,]+",
        Options);

    static readonly Lazy<IReadOnlyList<(string Path, string Mark)>> ThisUser = new(() => Folders(
        (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "%LOCALAPPDATA%"),
        (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "%APPDATA%"),
        (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "%DOCUMENTS%"),
        (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ProfileMark)));

    public static string Line(string text) => Line(text, ThisUser.Value);

    /// <summary>
    /// Null input comes back as an empty string. Known folders are replaced first so they get their
    /// specific mark rather than the generic profile one.
    /// </summary>
    public static string Line(string text, IReadOnlyList<(string Path, string Mark)> userFolders)
    {
        if (String.IsNullOrEmpty(text))
            return text ?? String.Empty;

        string line = text;

        foreach ((string path, string mark) in userFolders)
        {
            // Both separator spellings.

            line = ReplaceFolder(line, path, mark);
            line = ReplaceFolder(line, path.Replace('\\', '/'), mark);
        }

        line = UsersFolder.Replace(line, ProfileMark);
        line = UrlQuery.Replace(line, "$1?" + QueryMark);
        line = SecretParameter.Replace(line, "$1=" + ValueMark);
        line = Token.Replace(line, TokenMark);
        return line;
    }

    /// <summary>
    /// Trims trailing separators and drops paths shorter than three characters after trimming, so a
    /// bare "C:\" can't mask every path on the drive.
    /// </summary>
    public static IReadOnlyList<(string Path, string Mark)> Folders(
        params (string Path, string Mark)[] folders) =>
            folders
                .Where(f => !String.IsNullOrWhiteSpace(f.Path) && f.Path.TrimEnd('\\', '/').Length >= 3)
                .Select(f => (Path: f.Path.TrimEnd('\\', '/'), f.Mark))
                .OrderByDescending(f => f.Path.Length)
                .ToArray();

    // Only where the path isn't continued by a longer name: a sibling folder
    // that shares this prefix is left alone.

    static string ReplaceFolder(string line, string path, string mark)
    {
        int at = line.IndexOf(path, StringComparison.OrdinalIgnoreCase);

        while (at >= 0)
        {
            int after = at + path.Length;

            // Example with path C:\Users\x: "C:\Users\xy" continues the name and is left alone,
            // while "C:\Users\x\log" becomes "%USERPROFILE%\log".
            bool continues = after < line.Length
                && (char.IsLetterOrDigit(line[after]) || line[after] is '-' or '.' or '_');

            if (continues)
            {
                at = line.IndexOf(path, at + 1, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                line = line[..at] + mark + line[after..];
                // The search resumes after the inserted mark, so the mark itself is never scanned.
                at = line.IndexOf(path, at + mark.Length, StringComparison.OrdinalIgnoreCase);
            }
        }

        return line;
    }
}

/*
 * Builds the version details that Append adds to the web app's start URL as query parameters v,
 * os, hv and rt. PluginVersion, HostVersion and Runtime turn raw inputs into strings or null.
 * Append checks each value again with the matching Is* method and leaves out any value that is
 * null or fails, so bad input drops a parameter instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraNex.Bridge;

public static class EmbedParameters
{
    public const string Os = "win";
    public const int MaxPluginVersionLength = 32;
    public const int MaxHostVersionLength = 24;
    public const string DevelopmentSuffix = "";

    public static string PluginVersion(Version assemblyVersion, bool developmentBuild)
    {
        if (assemblyVersion is null || assemblyVersion.Build < 0)
            return null;

        string version = assemblyVersion.ToString(3) + (developmentBuild ? DevelopmentSuffix : String.Empty);
        return IsPluginVersion(version) ? version : null;
    }

    /// <summary>
    /// Prefers the trimmed sub-version and falls back to the trimmed main version; the result is
    /// null when neither passes IsHostVersion.
    /// </summary>
    public static string HostVersion(string subVersionNumber, string versionNumber)
    {
        string subVersion = subVersionNumber?.Trim();

        if (IsHostVersion(subVersion))
            return subVersion;

        string version = versionNumber?.Trim();
        return IsHostVersion(version) ? version : null;
    }

    /// <summary>
    /// Any major version other than 8 or 10, or a null version, gives null.
    /// </summary>
    public static string Runtime(Version runtimeVersion) => runtimeVersion?.Major switch
    {
        8 => "net8",
        10 => "net10",
        _ => null,
    };

    static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';

    static bool IsAsciiLetterOrDigit(char c) =>
        c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z';

    /// <summary>
    /// Accepts three non-empty digit runs, optionally followed by '-' and a non-empty suffix of
    /// letters, digits, dots and dashes. "1.4.2" and "1.4.2-beta.1" pass; "1.4" and "1.4.2-" fail.
    /// </summary>
    public static bool IsPluginVersion(string value)
    {
        if (String.IsNullOrEmpty(value) || value.Length > MaxPluginVersionLength)
            return false;

        // Only the first dash splits the core from the suffix; later dashes stay in the suffix.
        int separator = value.IndexOf('-');
        string core = separator < 0 ? value : value[..separator];
        string[] parts = core.Split('.');

        if (parts.Length != 3 || parts.Any(part => part.Length == 0 || !part.All(IsAsciiDigit)))
            return false;

        if (separator < 0)
            return true;

        string suffix = value[(separator + 1)..];
        return suffix.Length > 0
            && suffix.All(c => IsAsciiLetterOrDigit(c) || c is '.' or '-');
    }

    // Revit's version names, such as "2026" or "2027.2": up to 24 letters,
    // digits, dots, spaces, dashes or underscores.

    public static bool IsHostVersion(string value) =>
        !String.IsNullOrWhiteSpace(value)
            && value.Length <= MaxHostVersionLength
            && value.All(c => IsAsciiLetterOrDigit(c) || c is '.' or ' ' or '-' or '_');

    public static bool IsRuntime(string value) => value is "net8" or "net10";

    // Every parameter we set is added; none the URL already names is
    // replaced, and none is removed.

    public static string Append(
        string startUrl, string pluginVersion, string hostVersion, string runtime)
    {
        // The fragment stays at the end of the URL.

        int hash = startUrl.IndexOf('#');
        string suffix = hash < 0 ? String.Empty : startUrl[hash..];
        string beforeHash = hash < 0 ? startUrl : startUrl[..hash];

        int questionMark = beforeHash.IndexOf('?');
        string query = questionMark < 0 ? String.Empty : beforeHash[(questionMark + 1)..];
        // Names are compared case-sensitively; a pair without '=' counts wholly as a name.
        var named = new HashSet<string>(StringComparer.Ordinal);

        foreach (string pair in query.Split('&'))
        {
            int equals = pair.IndexOf('=');
            named.Add(equals < 0 ? pair : pair[..equals]);
        }

        var added = new List<string>();

        void Add(string name, string value, bool fits)
        {
            if (value is not null && fits && !named.Contains(name))
                added.Add(name + "=" + Uri.EscapeDataString(value));
        }

        Add("v", pluginVersion, IsPluginVersion(pluginVersion));
        Add("os", Os, true);
        Add("hv", hostVersion, IsHostVersion(hostVersion));
        Add("rt", runtime, IsRuntime(runtime));

        // With nothing to add, the URL comes back exactly as given.
        if (added.Count == 0)
            return startUrl;

        // Preserve the bare `?embed=revit` shape: append `&v=...` only when a
        // query already exists; a fragment-only URL (or one with no query)
        // gains a `?`.
        string separator = questionMark < 0
            ? "?"
            : query.Length == 0 || query.EndsWith("&", StringComparison.Ordinal)
                ? String.Empty
                : "&";

        return beforeHash + separator + String.Join("&", added) + suffix;
    }
}

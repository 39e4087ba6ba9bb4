/*
 * Holds the web app's start URL and the origins it may navigate within, and sorts navigation
 * targets into kinds. Decide tries trust first, then payment origins, then download links, and
 * refuses the rest; the middle two are the kinds IsSystemBrowserUrl accepts. Every origin
 * comparison uses the normalized string from TryGetOrigin: lowercase scheme and host, plus a port
 * only when it isn't the scheme's default. A null StartUrl makes Decide refuse every URL, and
 * Describe then reports Error.
 */
using static DraraNex.Bridge.WebAppOrigin.NavigationKind;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraNex.Bridge;

public sealed class WebAppOrigin
{
    /// <summary>
    /// Private, so instances come only from the static properties.
    /// </summary>
    WebAppOrigin(
        string startUrl,
        IReadOnlyList<string> allowedOrigins,
        string source,
        string error,
        string virtualHostName = null,
        string virtualHostFolder = null)
    {
        StartUrl = startUrl;
        AllowedOrigins = allowedOrigins;
        Source = source;
        Error = error;
        VirtualHostName = virtualHostName;
        VirtualHostFolder = virtualHostFolder;
    }

    public string StartUrl { get; }

    public IReadOnlyList<string> AllowedOrigins { get; }

    public string Source { get; }

    public string Error { get; }

    public string VirtualHostName { get; }

    public string VirtualHostFolder { get; }

    public static WebAppOrigin Release { get; } = new(
        ReleaseUrl,
        [ReleaseOrigin],
        "release",
        error: null);

    // Payment pages open in the system browser, never in the app's view.
    public static readonly IReadOnlyList<string> ExternalPaymentOrigins =
    [
        "https://checkout.stripe.com",
        "https://billing.stripe.com",
        "https://invoice.stripe.com",
        "https://pay.stripe.com",
    ];

    public bool IsTrusted(string uri) =>
        StartUrl is not null
            && TryGetOrigin(uri, out string origin)
            && AllowedOrigins.Contains(origin, StringComparer.Ordinal);

    public static bool TryGetOrigin(string value, out string origin)
    {
        origin = string.Empty;

        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri uri))
        {
            return false;
        }

        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
            return false;

        if (uri.UserInfo.Length > 0 || uri.Host.Length == 0)
            return false;

        origin = uri.Scheme + "://" + uri.Host.ToLowerInvariant()
            + (uri.IsDefaultPort ? string.Empty : ":" + uri.Port.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return true;
    }

    /// <summary>
    /// Spaces, quotes, angle brackets, braces, backslashes and non-ASCII characters fall outside
    /// this set, so URLs containing them never qualify as payment or download links.
    /// </summary>
    static bool IsPlainUrlCharacter(char c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
            or '-' or '.' or '_' or '~'
            or ':' or '/' or '?' or '#' or '[' or ']' or '@'
            or '!' or '&' or '(' or ')' or '*' or '+' or ',' or ';' or '='
            or '%';

    /// <summary>
    /// No '%' here, so percent-encoded download paths are refused.
    /// </summary>
    static bool IsPlainPathCharacter(char c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9'
            or '-' or '.' or '_' or '~' or '/';

    public static readonly IReadOnlyList<string> DownloadPagePaths =
    [
        "/plugins",
        "/plugins/",
        "/de/plugins",
        "/de/plugins/",
    ];

    public NavigationKind Decide(string uri)
    {
        if (IsTrusted(uri))
            return Trusted;

        if (StartUrl is not null && IsExternalPaymentUrl(uri))
            return ExternalPayment;

        if (StartUrl is not null && IsDownloadUrl(uri))
            return ExternalDownload;

        return Refused;
    }

    public const int MaxExternalUrlLength = 8192;

    /// <summary>
    /// Any path on a listed origin qualifies once the raw string passes the length and character
    /// checks.
    /// </summary>
    public static bool IsExternalPaymentUrl(string uri)
    {
        if (string.IsNullOrEmpty(uri)
            || uri.Length > MaxExternalUrlLength
            || !uri.All(IsPlainUrlCharacter))
        {
            return false;
        }

        if (!TryGetOrigin(uri, out string origin))
            return false;

        return ExternalPaymentOrigins.Contains(origin, StringComparer.Ordinal);
    }

    public static bool IsDownloadUrl(string uri)
    {
        if (string.IsNullOrEmpty(uri)
            || uri.Length > MaxExternalUrlLength
            || !uri.All(IsPlainUrlCharacter))
        {
            return false;
        }

        if (!TryGetOrigin(uri, out string origin))
            return false;

        if (!string.Equals(origin, DownloadOrigin, StringComparison.Ordinal))
            return false;

        // The raw text must begin with the origin itself. Spellings the parser normalizes, such as
        // an explicit :443, are therefore refused even though their origin matches.
        if (!uri.StartsWith(DownloadOrigin + "/", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed))
            return false;

        int end = uri.IndexOfAny(['?', '#']);
        // The raw path ends at the first '?' or '#': "/downloads/a.msi?x=1" gives
        // "/downloads/a.msi".
        string path = uri[DownloadOrigin.Length..(end < 0 ? uri.Length : end)];

        // The path must be plain and exactly the one Uri parses.
        if (!path.All(IsPlainPathCharacter)
            || !string.Equals(path, parsed.AbsolutePath, StringComparison.Ordinal))
        {
            // Example: "/downloads/../admin" parses to "/admin", so it is refused.
            return false;
        }

        // Matching is case-sensitive: "/Downloads/a.msi" and "/downloads" without its trailing
        // slash are refused.
        return path.StartsWith(DownloadFolder, StringComparison.Ordinal)
            || DownloadPagePaths.Contains(path, StringComparer.Ordinal);
    }

    public static bool IsSystemBrowserUrl(string uri) =>
        IsExternalPaymentUrl(uri) || IsDownloadUrl(uri);

    /// <summary>
    /// Same URL and origin as Release, under another source label.
    /// </summary>
    public static WebAppOrigin Channel { get; } = new(
        ChannelUrl,
        [ChannelOrigin],
        "production build",
        error: null);

    public static WebAppOrigin ForThisBuild(Func<string, string> environment) => Channel;

    /// <summary>
    /// The virtual host part appears only when both name and folder are set, which neither static
    /// instance does.
    /// </summary>
    public string Describe() =>
        StartUrl is null
            ? $"source={Source} REFUSED: {Error} (no page is loaded)"
            : $"source={Source} url={StartUrl} allowedOrigins=[{string.Join(", ", AllowedOrigins)}]"
                + (VirtualHostName is not null && VirtualHostFolder is not null
                    ? $" virtualHost={VirtualHostName} -> {VirtualHostFolder}"
                    : string.Empty);

    public const string ReleaseUrl = "https://app.webapp.example/?embed=revit";
    public const string ReleaseOrigin = "https://app.webapp.example";
    public const string DownloadOrigin = "https://webapp.example";
    public const string DownloadFolder = "/downloads/";
    public const string ChannelUrl = ReleaseUrl;
    public const string ChannelOrigin = ReleaseOrigin;

    public enum NavigationKind { Trusted, ExternalPayment, ExternalDownload, Refused }
}

/*
 * Chooses the server base URL that uploads go to. ResolveBaseUrl trims trailing slashes from a
 * configured value and asks ProblemWith whether it is usable. When it is not, it falls back to the
 * production constant and returns a warning ready to be logged. Endpoint then joins a resolved
 * base and a function name with a single slash.
 */
using System;

namespace DraraNex.Utils;

/// <summary>
/// The address of the Ludwig server this build talks to.
/// </summary>
/// <remarks>
/// An address the plugin cannot act on is refused outright and the
/// production server is used instead.
/// </remarks>
public static class ApiServer
{
    /// <summary>The server a production install uses, and the fallback for anything unusable.</summary>
    public const string ProductionBaseUrl = "https://functions.example";

    /// <summary>
    /// Decides the server base URL from a configured value, returning a
    /// warning for the value to log when it cannot be used — so a bad
    /// setting never moves uploads to an unintended destination.
    /// </summary>
    public static string ResolveBaseUrl(string configured, out string warning)
    {
        warning = null;
        if (string.IsNullOrWhiteSpace(configured))
            return ProductionBaseUrl;

        var candidate = configured.TrimEnd('/');

        string problem = ProblemWith(candidate);
        if (problem != null)
        {
            warning = $"ApiBaseUrl '{configured}' {problem}; uploading to {ProductionBaseUrl} instead.";
            return ProductionBaseUrl;
        }
        return candidate;
    }

    private static string ProblemWith(string baseUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return "is not an http(s) URL";

        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            return "uses plain http to another machine, which would send the sign-in token unencrypted";

        // The base URL has function names appended after a '/', so a
        // query string or fragment would swallow them.
        if (baseUrl.Contains('?') || baseUrl.Contains('#'))
            return "has a query or fragment, so no function name can follow it";

        return null;
    }

    /// <returns>The endpoint URL for a function name (e.g. "writeAPIv2").</returns>
    public static string Endpoint(string baseUrl, string function) => baseUrl + "/" + function;
}

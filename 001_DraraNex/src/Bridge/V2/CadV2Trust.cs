/*
 * Builds the set of public P-256 signing keys a build trusts, each as a CadV2TrustSet carrying the
 * keys, a source label for diagnostics and an optional note on what was left out. Resolve picks
 * the path: a release build goes to Production, which walks the compiled-in ProductionKeys, while
 * a dev build takes a path from the environment, reads that file through the supplied delegate,
 * parses it with FromJwks and then drops test-* kids. FromJwks checks each member with TryKey and
 * TryCoordinates, and Channel applies the same parse to the compiled-in JWKS text, dropping test-*
 * and dev-* kids. Notes from each step are chained with Join.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DraraNex.Bridge.V2;

/// Where a build's SignedOperation trust comes from.
/// A dev build reads INTERSTITIAL_DEV_SIGNING_KEYS (the path of a jwks.json)
/// and trusts the keys that file lists, leaving out any test-* kid. A member
/// that carries private material (d) is refused, and a kid listed twice fails
/// the whole load. A signature under any unlisted kid is still refused.
///
/// A release build never reads the environment for keys: its trust is the
/// production keys compiled into the build, without any test-* or dev-* kid.
public static class CadV2Trust
{
    /// Environment variable naming the jwks.json for a dev build.
    public const string DevKeysVariable = "INTERSTITIAL_DEV_SIGNING_KEYS";

    /// The largest keys file honoured. A key set is a few hundred bytes; bound
    /// the read this file can cost.
    public const int MaxKeysFileBytes = 64 * 1024;

    // --- Compiled-in channels --------------------------------------------------

    /// The literal channels text this build ships.
    public const string ChannelJwks = "{\"keys\":[{\"kty\":\"EC\",\"crv\":\"P-256\",\"kid\":\"prod-cbdfb3da545db5e4\",\"use\":\"sig\",\"alg\":\"ES256\",\"x\":\"zz5MMcwXuhjys7Py2QWi0bR6csdjEawX98ClX0axgRA\",\"y\":\"aJ4339Ld8B6Xlvr0NUyRZJjUZTtlMR83ohN_aVgRw64\"}]}";

    /// Names the channels text in diagnostics.
    public const string ChannelSource = "production keys compiled into this build";

    /// The test-* kids. No release build and no dev build trusts one.
    public static bool IsTestKid(string kid) =>
        kid.StartsWith("test-", StringComparison.OrdinalIgnoreCase);

    /// A scratch trust domain, distinct from the test-* concept above: a dev
    /// build may trust a dev-* kid, and no release build may.
    public static bool IsDevKid(string kid) =>
        kid.StartsWith("dev-", StringComparison.OrdinalIgnoreCase);

    /// The production keys compiled into this build.
    public static readonly IReadOnlyList<(string Kid, string X, string Y)> ProductionKeys = BuildChannel.ProductionKeys;

    // --- Resolution ------------------------------------------------------------

    /// <summary>Resolve dev build trust from the named keys file; a release build gets Production().</summary>
    public static CadV2TrustSet Resolve(bool devBuild, Func<string, string?> environment, Func<string, string?> readFile)
    {
        // Release builds return before the environment or the file is consulted, so neither
        // delegate is ever called for them.
        if (!devBuild)
        {
            return Production();
        }

        var named = DevEnvironment.Read(DevKeysVariable, environment);
        if (string.IsNullOrWhiteSpace(named))
        {
            // An unset or blank variable gives an empty set with no note; the source text alone
            // records why.
            return new CadV2TrustSet(Array.Empty<CadV2TrustedKey>(), $"{DevKeysVariable} unset", null);
        }

        // The source records both the variable and the path, e.g. a path /k/jwks.json gives
        // INTERSTITIAL_DEV_SIGNING_KEYS=/k/jwks.json, and every later set from this call carries
        // it.
        var source = DevKeysVariable + "=" + named;
        string? text;
        try
        {
            // Only the listed exception types become an unreadable note; any other exception from
            // the delegate reaches the caller. With ReadKeysFile as the delegate, invalid UTF-8
            // throws DecoderFallbackException, which is an ArgumentException, and lands here.
            text = readFile(named);
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            return new CadV2TrustSet(Array.Empty<CadV2TrustedKey>(), source, $"unreadable: {error.Message}");
        }

        // A null result is how ReadKeysFile reports both a missing file and one over 65536 bytes,
        // so both share one note.
        if (text is null)
        {
            return new CadV2TrustSet(Array.Empty<CadV2TrustedKey>(), source, $"missing, or larger than {MaxKeysFileBytes} bytes");
        }

        var trusted = FromJwks(text, source);

        // IsTestKid ignores case, so a kid TEST-1 is left out as well as test-1; dev-* kids stay,
        // since a dev build may trust them.
        var testKids = trusted.Kids.Where(IsTestKid).ToArray();
        if (testKids.Length == 0)
        {
            return trusted;
        }

        // The kept keys are fetched back by kid through TryGet in their parsed order, and the new
        // note is appended to any note FromJwks already wrote.
        return new CadV2TrustSet(
            trusted.Kids.Where(k => !IsTestKid(k)).Select(k => { trusted.TryGet(k, out var key); return key; }).ToArray(),
            source,
            Join(trusted.Note, $"left out {string.Join(", ", testKids)} (test-* kids are never trusted)"));
    }

    /// A release build's set, always: the production kids compiled into this
    /// build, never from the file.
    public static CadV2TrustSet Production()
    {
        var valid = new List<CadV2TrustedKey>();
        string? note = null;
        // Each compiled-in entry is checked on its own, so a bad entry only adds to the note while
        // the others are still trusted; if none survive, the set is empty but still carries
        // ChannelSource.
        foreach (var (Kid, X, Y) in ProductionKeys)
        {
            if (IsTestKid(Kid) || IsDevKid(Kid))
            {
                note = Join(note, $"left out {Kid} (no release build trusts a test-* or dev-* kid)");
                continue;
            }

            // Coordinates must decode to 32 bytes each; the CadV2TrustedKey constructor can still
            // throw CryptographicException for a point of that size, hence the catch with the same
            // note.
            if (!TryCoordinates(X, Y, out var x, out var y))
            {
                note = Join(note, $"left out {Kid} (not a P-256 point)");
                continue;
            }

            try
            {
                valid.Add(new CadV2TrustedKey(Kid, x, y));
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                note = Join(note, $"left out {Kid} (not a P-256 point)");
            }
        }

        return new CadV2TrustSet(valid, ChannelSource, note);
    }

    /// The compiled-in channels text as a trust set, with every test-* and
    /// dev-* kid filtered out.
    public static CadV2TrustSet Channel()
    {
        return Channel(ChannelJwks);
    }

    /// Builds the channel trust set from JWKS text. Split from Channel() so
    /// unit tests can cover test-* and dev-* channel filtering without the
    /// compiled-in text.
    public static CadV2TrustSet Channel(string jwks)
    {
        var trusted = FromJwks(jwks, ChannelSource);

        // Sorting ordinally makes the note list the left-out kids in a stable order whatever their
        // place in the text.
        var nonProduction = trusted.Kids
            .Where(k => IsTestKid(k) || IsDevKid(k))
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToArray();
        if (nonProduction.Length == 0)
        {
            return trusted;
        }

        return new CadV2TrustSet(
            trusted.Kids.Where(k => !IsTestKid(k) && !IsDevKid(k)).Select(k => { trusted.TryGet(k, out var key); return key; }).ToArray(),
            ChannelSource,
            Join(trusted.Note, $"left out {string.Join(", ", nonProduction)} (no production build trusts a test-* or dev-* kid)"));
    }

    // --- The keys file, read in the host ---------------------------------------

    /// A JWK Set as a trust set. Unusable members are left out with a note; a
    /// kid listed twice yields no set at all.
    public static CadV2TrustSet FromJwks(string json, string source)
    {
        JsonDocument document;
        try
        {
            // A JWK Set needs only three levels (object, keys array, member object), so a depth
            // limit of 8 rejects deeper input, which surfaces as a JsonException and the not JSON
            // note.
            document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        }
        catch (JsonException error)
        {
            return new CadV2TrustSet(Array.Empty<CadV2TrustedKey>(), source, $"not JSON: {error.Message}");
        }

        using (document)
        {
            var root = document.RootElement;
            // The root must be an object with a keys array; a top-level array, or a keys value of
            // any other kind, gives an empty set.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("keys", out var keys) || keys.ValueKind != JsonValueKind.Array)
            {
                return new CadV2TrustSet(Array.Empty<CadV2TrustedKey>(), source, "not a JWK Set ({\"keys\": [...]})");
            }

            var trusted = new List<CadV2TrustedKey>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string? note = null;
            var index = 0;
            foreach (var jwk in keys.EnumerateArray())
            {
                // The index counts every member, usable or not, so a note points at the position
                // in the file, e.g. keys[2].
                var where = $"keys[{index++}]";
                if (!TryKey(jwk, out var kid, out var x, out var y, out var why))
                {
                    note = Join(note, $"left out {where}: {why}");
                    continue;
                }

                // Only members that pass TryKey reach this check, so a malformed entry sharing a
                // kid is skipped rather than fatal. The kid is claimed before the point is built,
                // so an off-curve entry still makes a later entry with its kid fail the whole
                // load. Comparison is ordinal, so prod-a and Prod-a count as different kids.
                if (!seen.Add(kid))
                {
                    // A duplicate kid is not a wider trust set. Stop reading rather
                    // than guess which of two entries under one name was meant.
                    return new CadV2TrustSet(Array.Empty<CadV2TrustedKey>(), source, $"kid {kid} appears more than once");
                }

                try
                {
                    trusted.Add(new CadV2TrustedKey(kid, x, y));
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // A point that is not on the curve.
                    note = Join(note, $"left out {where} ({kid}): not a P-256 point");
                }
            }

            // An empty result is still returned as a set, with the note saying so, rather than as
            // an error.
            if (trusted.Count == 0)
            {
                note = Join(note, "no usable key");
            }

            return new CadV2TrustSet(trusted, source, note);
        }
    }

    /// One member: an EC P-256 public key with a kid, optionally alg ES256 and
    /// use sig. A member carrying a private half (d) is refused.
    private static bool TryKey(JsonElement jwk, out string kid, out byte[] x, out byte[] y, out string why)
    {
        // Text gives null both for an absent member and for one that is not a JSON string, so a
        // numeric kty or kid fails the checks below.
        string? Text(string name) =>
            jwk.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;

        kid = string.Empty;
        x = Array.Empty<byte>();
        y = Array.Empty<byte>();
        why = string.Empty;
        if (jwk.ValueKind != JsonValueKind.Object)
        {
            why = "not an object";
            return false;
        }

        // Any d member refuses the key, whatever its value, even null.
        if (jwk.TryGetProperty("d", out _))
        {
            why = "it carries a private key (d)";
            return false;
        }

        if (Text("kty") != "EC" || Text("crv") != "P-256")
        {
            why = "not kty EC, crv P-256";
            return false;
        }

        var named = Text("kid");
        // The kid must be a string of 1 to 128 characters; an empty or longer kid also reports no
        // kid.
        if (named is not { Length: >= 1 and <= 128 })
        {
            why = "no kid";
            return false;
        }

        // alg and use are optional, but once present they must be exactly these strings; a present
        // non-string value reads as null and is refused.
        if (jwk.TryGetProperty("alg", out _) && Text("alg") != "ES256")
        {
            why = "alg is not ES256";
            return false;
        }

        if (jwk.TryGetProperty("use", out _) && Text("use") != "sig")
        {
            why = "use is not sig";
            return false;
        }

        if (!TryCoordinates(Text("x"), Text("y"), out x, out y))
        {
            why = "x and y must be 32 bytes of base64url each";
            return false;
        }

        kid = named;
        return true;
    }

    /// Decodes both coordinates from base64url; each must be 32 bytes.
    private static bool TryCoordinates(string? xText, string? yText, out byte[] x, out byte[] y)
    {
        y = Array.Empty<byte>();
        // Both coordinates of a P-256 point are 32 bytes; y is decoded only after x has passed.
        if (CadV2Token.TryBase64Url(xText ?? string.Empty, out x))
        {
            if (x.Length == 32
                && CadV2Token.TryBase64Url(yText ?? string.Empty, out y))
            {
                return y.Length == 32;
            }
        }

        return false;
    }

    /// Reads the jwks.json a dev build names. A missing or oversized file
    /// yields no text. The size is checked before the file is opened, so an
    /// oversized file is never read into memory.
    public static string? ReadKeysFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaxKeysFileBytes)
        {
            return null;
        }

        // The encoding throws on invalid UTF-8 rather than replacing bad bytes, so a corrupt file
        // fails the read instead of yielding altered text.
        return File.ReadAllText(path, new UTF8Encoding(false, true));
    }

    /// <summary>
    /// Chains notes with "; ", e.g. Join("a", "b") gives "a; b", and a null first note gives b
    /// alone.
    /// </summary>
    private static string Join(string? a, string b) => a is null ? b : $"{a}; {b}";
}

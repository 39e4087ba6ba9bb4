/*
 * The public P-256 keys a build trusts for signed commands, by kid, with the source they came
 * from and a note on what was left out. CadV2Trust builds it; a key that is not a point on the
 * curve throws CryptographicException from the CadV2TrustedKey constructor.
 */
using System.Security.Cryptography;

namespace DraraNex.Bridge.V2;

/// <summary>One trusted signing key: an EC P-256 public key under its kid.</summary>
public sealed class CadV2TrustedKey
{
    public CadV2TrustedKey(string kid, byte[] x, byte[] y)
    {
        Kid = kid;
        var parameters = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
        // Throws CryptographicException for a point that is not on the curve.
        Key = ECDsa.Create(parameters);
    }

    public string Kid { get; }
    public ECDsa Key { get; }
}

/// <summary>The keys a build trusts, in the order they were read.</summary>
public sealed class CadV2TrustSet
{
    private readonly Dictionary<string, CadV2TrustedKey> _byKid = new(StringComparer.Ordinal);

    public CadV2TrustSet(IReadOnlyList<CadV2TrustedKey> keys, string source, string? note)
    {
        foreach (var key in keys) _byKid[key.Kid] = key;
        Kids = keys.Select(k => k.Kid).ToArray();
        Source = source;
        Note = note;
    }

    public IReadOnlyList<string> Kids { get; }
    public string Source { get; }
    public string? Note { get; }

    public bool TryGet(string kid, out CadV2TrustedKey key) => _byKid.TryGetValue(kid, out key!);

    /// <summary>The kids and where they came from, for the log.</summary>
    public string Describe() => $"{string.Join(", ", Kids)} ({Source}{(Note is null ? "" : "; " + Note)})";
}

/// <summary>The production keys compiled into this build: the members of <see cref="CadV2Trust.ChannelJwks"/>.</summary>
public static class BuildChannel
{
    public static readonly IReadOnlyList<(string Kid, string X, string Y)> ProductionKeys =
        System.Text.Json.JsonDocument.Parse(CadV2Trust.ChannelJwks).RootElement.GetProperty("keys").EnumerateArray()
            .Select(k => (k.GetProperty("kid").GetString()!, k.GetProperty("x").GetString()!, k.GetProperty("y").GetString()!))
            .ToArray();
}

/// <summary>Reads the dev build's INTERSTITIAL_DEV_* settings through the lookup it is given.</summary>
public static class DevEnvironment
{
    public static string? Read(string name, Func<string, string?> environment) => environment(name);
}

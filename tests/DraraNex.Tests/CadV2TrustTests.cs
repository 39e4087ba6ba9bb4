using System.Security.Cryptography;
using DraraNex.Bridge.V2;
using Xunit;

namespace DraraNex.Tests;

/// <summary>Which signing keys a build trusts for the V2 bridge's signed commands.</summary>
public class CadV2TrustTests
{
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Jwk(string kid, string extra = "")
    {
        var q = ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportParameters(false).Q;
        return $"{{\"kty\":\"EC\",\"crv\":\"P-256\",\"kid\":\"{kid}\",\"x\":\"{B64(q.X!)}\",\"y\":\"{B64(q.Y!)}\"{extra}}}";
    }

    [Fact]
    public void A_release_build_trusts_only_the_compiled_in_production_keys()
    {
        var set = CadV2Trust.Resolve(false, _ => throw new InvalidOperationException("read the environment"), _ => throw new InvalidOperationException("read a file"));

        Assert.Equal(new[] { "prod-cbdfb3da545db5e4" }, set.Kids);
        Assert.True(set.TryGet("prod-cbdfb3da545db5e4", out _));
    }

    [Fact]
    public void A_dev_build_leaves_out_test_kids_private_keys_and_points_off_the_curve()
    {
        var offCurve = "{\"kty\":\"EC\",\"crv\":\"P-256\",\"kid\":\"dev-bad\",\"x\":\"" + B64(new byte[32]) + "\",\"y\":\"" + B64(new byte[32]) + "\"}";
        var jwks = "{\"keys\":[" + Jwk("dev-1") + "," + Jwk("test-1") + "," + Jwk("dev-2", ",\"d\":\"x\"") + "," + offCurve + "]}";

        var set = CadV2Trust.Resolve(true, name => name == CadV2Trust.DevKeysVariable ? "/keys.json" : null, _ => jwks);

        Assert.Equal(new[] { "dev-1" }, set.Kids);
        Assert.Contains("test-1", set.Note);
        Assert.Contains("private key", set.Note);
        Assert.Contains("not a P-256 point", set.Note);
    }

    [Fact]
    public void A_kid_listed_twice_or_a_missing_file_gives_no_trust()
    {
        var twice = CadV2Trust.FromJwks("{\"keys\":[" + Jwk("dev-1") + "," + Jwk("dev-1") + "]}", "file");
        var missing = CadV2Trust.Resolve(true, _ => "/nowhere/jwks.json", CadV2Trust.ReadKeysFile);

        Assert.Empty(twice.Kids);
        Assert.Contains("more than once", twice.Note);
        Assert.Empty(missing.Kids);
        Assert.Contains("missing", missing.Note);
    }
}

/// <summary>How the V2 wire reads envelope fields before anything is trusted.</summary>
public class CadV2TokenReadingTests
{
    [Fact]
    public void A_repeated_field_is_read_as_neither_and_a_lone_surrogate_is_not_text()
    {
        using var doc = System.Text.Json.JsonDocument.Parse("{\"v\":2,\"v\":3,\"id\":\"a\",\"p\":{\"\\ud800\":1},\"s\":[\"\\udc00\"]}");
        var root = doc.RootElement;

        Assert.False(CadV2Token.TryField(root, "v", out _));
        Assert.True(CadV2Token.TryField(root, "id", out var id) && CadV2Token.TryString(id, out var text) && text == "a");
        Assert.False(CadV2Token.IsText(root.GetProperty("p")));
        Assert.False(CadV2Token.TryString(root.GetProperty("s")[0], out _));
    }
}

using System.Security.Cryptography;
using System.Text;
using DraraNex.Bridge.V2;
using Xunit;

namespace DraraNex.Tests;

/// <summary>A signed cad.command through CadV2Parser: only a trusted key's signature over the
/// command, for this session and document and before its expiry, lets the command through.</summary>
public class CadV2SignedCommandTests
{
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly V2Host Host = new() { BridgeInstanceId = "bridge-1", SessionId = "session-1" };
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static CadV2Signing Signing()
    {
        var q = Key.ExportParameters(false).Q;
        var jwks = $"{{\"keys\":[{{\"kty\":\"EC\",\"crv\":\"P-256\",\"kid\":\"dev-1\",\"x\":\"{B64(q.X!)}\",\"y\":\"{B64(q.Y!)}\"}}]}}";
        return new CadV2Signing { Trust = CadV2Trust.FromJwks(jwks, "test"), Now = Now, LiveHost = Host };
    }

    private static string Message(string documentId = "doc-1", long? exp = null, bool tamper = false)
    {
        var header = B64(Encoding.UTF8.GetBytes(
            $"{{\"alg\":\"ES256\",\"kid\":\"dev-1\",\"bridgeInstanceId\":\"bridge-1\",\"sessionId\":\"session-1\",\"documentId\":\"{documentId}\",\"exp\":{exp ?? Now.AddMinutes(1).ToUnixTimeSeconds()}}}"));
        var command = B64(Encoding.UTF8.GetBytes(
            "{\"commandId\":\"c-1\",\"planId\":null,\"stepId\":null,\"kind\":\"query\",\"language\":\"csharp\",\"code\":\"return 1;\",\"summary\":\"count\",\"timeBudgetMs\":5000}"));
        var signature = Key.SignData(Encoding.ASCII.GetBytes(header + "." + command), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (tamper) signature[0] ^= 1;
        return $"{{\"v\":2,\"type\":\"cad.command\",\"id\":\"{Guid.NewGuid()}\",\"issuedAt\":\"{Now:yyyy-MM-ddTHH:mm:ssZ}\",\"expiresAt\":\"{Now.AddMinutes(1):yyyy-MM-ddTHH:mm:ssZ}\","
            + $"\"nonce\":\"{new string('a', 64)}\",\"host\":{{\"kind\":\"revit\",\"bridgeInstanceId\":\"bridge-1\",\"sessionId\":\"session-1\"}},"
            + $"\"document\":{{\"id\":\"doc-1\",\"revision\":\"r0000abcd-1\"}},"
            + $"\"payload\":{{\"protected\":\"{header}\",\"payload\":\"{command}\",\"signature\":\"{B64(signature)}\"}}}}";
    }

    [Fact]
    public void A_command_signed_by_a_trusted_key_is_parsed_and_names_its_signer()
    {
        var parsed = CadV2Parser.Parse(Message(), Signing());

        Assert.True(parsed.Message is not null, parsed.Code + " " + parsed.Error);
        Assert.Equal("c-1", parsed.Message!.CommandId);
        Assert.Equal("dev-1", parsed.Message.SignedBy);
    }

    [Fact]
    public void A_bad_signature_an_untrusted_build_another_document_or_an_expired_token_is_refused_naming_the_command()
    {
        var tampered = CadV2Parser.Parse(Message(tamper: true), Signing());
        Assert.Equal("UNTRUSTED_ORIGIN", tampered.Code);
        Assert.Equal("c-1", tampered.CommandId);

        Assert.Equal("UNTRUSTED_ORIGIN", CadV2Parser.Parse(Message()).Code);
        Assert.Equal("STALE_DOCUMENT", CadV2Parser.Parse(Message(documentId: "doc-2"), Signing()).Code);
        Assert.Equal("EXPIRED", CadV2Parser.Parse(Message(exp: Now.AddSeconds(-1).ToUnixTimeSeconds()), Signing()).Code);
    }
}

/*
 * Reading helpers of the v2 wire: fields read by their raw name, strings and names that must be
 * valid UTF-16 text, and base64url decoding. A signed command's payload is a JWS in the flattened
 * JSON form (RFC 7515 §7.2.2): {protected, payload, signature}. The protected header names alg
 * ES256, the kid, the bridge instance, session and document the command was signed for, an exp
 * in seconds since 1970 and optionally the policy mode; its payload is the command JSON.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraraNex.Bridge.V2;

public static class CadV2Token
{
    /// <summary>The one property of an object with this name, matched on the raw bytes so a name
    /// that is not valid text never throws; false when the element is no object or the name is
    /// missing or repeated.</summary>
    public static bool TryField(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object) return false;
        var found = 0;
        foreach (var property in element.EnumerateObject())
            if (property.NameEquals(name) && ++found == 1) value = property.Value;
        return found == 1;
    }

    /// <summary>A JSON string as .NET text; false when it is no string or holds an escaped lone
    /// surrogate.</summary>
    public static bool TryString(JsonElement element, out string? text)
    {
        text = null;
        if (element.ValueKind != JsonValueKind.String) return false;
        try { text = element.GetString(); return true; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Whether every property name and string inside the value is valid text.</summary>
    public static bool IsText(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return TryString(element, out _);
            case JsonValueKind.Array:
                return element.EnumerateArray().All(IsText);
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    try { _ = property.Name; }
                    catch (InvalidOperationException) { return false; }
                    if (!IsText(property.Value)) return false;
                }
                return true;
            default:
                return true;
        }
    }

    /// <summary>Decodes unpadded base64url (RFC 4648 §5); false for any other character or a bad length.</summary>
    public static bool TryBase64Url(string text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (text.Length % 4 == 1 || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))) return false;
        var padded = text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4);
        try { bytes = Convert.FromBase64String(padded); return true; }
        catch (FormatException) { return false; }
    }

    /// <summary>The command id and kind read from a signed command's payload before any check, to
    /// name a refusal; nulls where they cannot be read.</summary>
    public static (string? CommandId, string? Kind) Unverified(JsonElement token)
    {
        try
        {
            if (!TryField(token, "payload", out var part) || !TryString(part, out var text) || !TryBase64Url(text!, out var bytes))
                return (null, null);
            using var command = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
            string? Read(string name, Func<string, bool> valid) =>
                TryField(command.RootElement, name, out var v) && TryString(v, out var t) && valid(t!) ? t : null;
            return (Read("commandId", CadV2.CommandIdPattern.IsMatch), Read("kind", CadV2.Kinds.Contains));
        }
        catch (JsonException) { return (null, null); }
    }

    /// <summary>Checks a signed command: its shape, a trusted kid, the ES256 signature over
    /// protected + "." + payload, the host and document it was signed for, and its expiry.</summary>
    public static TokenVerdict Verify(JsonElement token, CadV2Signing signing, V2Host host, string documentId)
    {
        static TokenVerdict No(string code, string message) => new(false, code, message, "", null, null);
        if (token.ValueKind != JsonValueKind.Object || token.EnumerateObject().Count() != 3
            || !TryField(token, "protected", out var p) || !TryString(p, out var protectedText)
            || !TryField(token, "payload", out var c) || !TryString(c, out var payloadText)
            || !TryField(token, "signature", out var g) || !TryString(g, out var signatureText)
            || !TryBase64Url(protectedText!, out var headerBytes) || !TryBase64Url(payloadText!, out var commandBytes)
            || !TryBase64Url(signatureText!, out var signature))
            return No("INVALID_REQUEST", "payload must be a signed command {protected, payload, signature} in base64url; nothing ran");

        using var header = JsonDocument.Parse(headerBytes, new JsonDocumentOptions { MaxDepth = 8 });
        var h = header.RootElement;
        string? Text(string name) => TryField(h, name, out var v) && TryString(v, out var t) ? t : null;
        if (Text("alg") != "ES256")
            return No("UNSUPPORTED", "the signature must be ES256; nothing ran");
        if (Text("kid") is not { } kid || signing.Trust is null || !signing.Trust.TryGet(kid, out var key))
            return No("UNTRUSTED_ORIGIN", "the command is not signed by a key this build trusts; nothing ran");
        var signed = Encoding.ASCII.GetBytes(protectedText + "." + payloadText);
        if (signature.Length != 64 || !key.Key.VerifyData(signed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return No("UNTRUSTED_ORIGIN", "the command's signature does not verify; nothing ran");

        var live = signing.LiveHost ?? host;
        if (Text("bridgeInstanceId") != host.BridgeInstanceId || Text("sessionId") != host.SessionId
            || live.BridgeInstanceId != host.BridgeInstanceId || live.SessionId != host.SessionId
            || Text("documentId") != documentId)
            return No("STALE_DOCUMENT", "the command was signed for another session or document; nothing ran");
        if (!TryField(h, "exp", out var exp) || !exp.TryGetInt64(out var expSeconds) || signing.Now.ToUnixTimeSeconds() >= expSeconds)
            return No("EXPIRED", "the command's signature has expired; nothing ran");
        var modeText = Text("policyMode");
        if (modeText is not (null or "report" or "enforce"))
            return No("INVALID_REQUEST", "policyMode must be report or enforce; nothing ran");
        CyriTra.PolicyMode? mode = modeText is null ? null : modeText == "report" ? CyriTra.PolicyMode.Report : CyriTra.PolicyMode.Enforce;
        string command;
        try { command = new UTF8Encoding(false, true).GetString(commandBytes); }
        catch (DecoderFallbackException) { return No("INVALID_REQUEST", "the signed command is not UTF-8; nothing ran"); }
        return new TokenVerdict(true, "", "", command, kid, mode);
    }
}

/*
 * Reading helpers of the signed-command token: base64url decoding of key coordinates. (The check
 * of a signed command, Verify, is not written yet; CadV2Parser stays out of the build until it is.)
 */
namespace DraraNex.Bridge.V2;

public static class CadV2Token
{
    /// <summary>Decodes unpadded base64url (RFC 4648 §5); false for any other character or a bad length.</summary>
    public static bool TryBase64Url(string text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        if (text.Length % 4 == 1 || text.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))) return false;
        var padded = text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4);
        try { bytes = Convert.FromBase64String(padded); return true; }
        catch (FormatException) { return false; }
    }
}

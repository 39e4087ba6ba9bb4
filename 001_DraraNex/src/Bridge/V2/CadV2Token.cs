/*
 * Reading helpers of the v2 wire: fields read by their raw name, strings and names that must be
 * valid UTF-16 text, and base64url decoding of key coordinates. (The check of a signed command,
 * Verify, and the unverified read of its identity are not written yet; CadV2Parser stays out of
 * the build until they are.)
 */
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
}

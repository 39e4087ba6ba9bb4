/*
 * The v1 bridge envelopes the page posts: cad.client.ready, which the injected facade sends when
 * the page is ready, and v1 requests. Each is a JSON object with v = 1, a type, an id and an
 * issuedAt/expiresAt pair, and is accepted only while it has not expired.
 */
using System.Globalization;
using System.Text.Json;

namespace DraraNex.Bridge;

public static class CadBridgeProtocol
{
    public const string ClientReadyType = "cad.client.ready";

    /// <summary>A v1 request as the page sent it.</summary>
    public sealed class Request
    {
        public string Id { get; init; } = "";
        public string Type { get; init; } = "";
        public string BridgeInstanceId { get; set; } = "";
        public string? DocumentId { get; init; }
    }

    /// <summary>The page's ready announcement; the host stamps its own bridge id on it.</summary>
    public sealed class ClientReady
    {
        public string Id { get; init; } = "";
        public string? BridgeInstanceId { get; set; }
    }

    public static bool TryParseClientReady(string? message, DateTimeOffset now, out ClientReady? ready, out string error)
    {
        ready = null;
        if (!TryEnvelope(message, now, out _, out var type, out var id, out error))
            return false;
        if (type != ClientReadyType)
        {
            error = "not a client-ready message";
            return false;
        }
        ready = new ClientReady { Id = id };
        return true;
    }

    public static bool TryParseRequest(string? message, DateTimeOffset now, out Request? request, out string error)
    {
        request = null;
        if (!TryEnvelope(message, now, out var root, out var type, out var id, out error))
            return false;
        if (type == ClientReadyType || !type.StartsWith("cad.", StringComparison.Ordinal))
        {
            error = "type is not a v1 request";
            return false;
        }
        request = new Request
        {
            Id = id,
            Type = type,
            BridgeInstanceId = Text(root, "host", "bridgeInstanceId") ?? "",
            DocumentId = Text(root, "document", "id"),
        };
        return true;
    }

    private static bool TryEnvelope(string? message, DateTimeOffset now, out JsonElement root, out string type, out string id, out string error)
    {
        root = default;
        type = id = "";
        try
        {
            using var doc = JsonDocument.Parse(message ?? "");
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            error = "not JSON";
            return false;
        }
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var version) || version != 1)
        {
            error = "not a v1 envelope";
            return false;
        }
        type = Text(root, "type") ?? "";
        id = Text(root, "id") ?? "";
        if (type.Length == 0 || id.Length == 0)
        {
            error = "type or id missing";
            return false;
        }
        if (!TryDate(root, "issuedAt", out var issuedAt) || !TryDate(root, "expiresAt", out var expiresAt) || expiresAt < issuedAt)
        {
            error = "issuedAt or expiresAt missing or invalid";
            return false;
        }
        if (now > expiresAt)
        {
            error = "expired";
            return false;
        }
        error = "";
        return true;
    }

    private static string? Text(JsonElement root, string name, string? inner = null)
    {
        if (!root.TryGetProperty(name, out var element))
            return null;
        if (inner != null && (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(inner, out element)))
            return null;
        return element.ValueKind == JsonValueKind.String ? element.GetString() : null;
    }

    private static bool TryDate(JsonElement root, string name, out DateTimeOffset value)
    {
        value = default;
        return Text(root, name) is { } text
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value);
    }
}

/*
 * Turns the add-in's result records into protocol-version-2 JSON message strings. Each public
 * message builder wraps its payload in the same envelope fields (v, type, id, issuedAt from
 * CadV2.Now(), host and an optional document) and returns the serialized text. Receipt and
 * QueryResult share PayloadJson, which hands nested sections to helpers such as ChangedJson,
 * ScreenJson, ViolationJson, ConsequencesJson and LostEditsJson. Text passes through Truncate,
 * lists are cut with Take, and most counts are clamped to zero or above, so oversized values
 * shrink to fixed bounds. The class keeps no mutable state between calls.
 */
using System.Text.Json.Nodes;

namespace DraraNex.Bridge.V2;

// Builds every v2 envelope the service emits: cad.hello.result, cad.receipt,
// cad.capture.chunk, cad.receipt.query.result and cad.error, with capped
// strings and lists.
public static class CadV2Envelopes
{
    // Payload list cap.
    private const int MaxIds = 100;

    // Cap for inlined byCategory lists.
    public const int MaxByCategory = 12;

    /// <summary>
    /// Returns s unchanged when it fits. Otherwise it keeps the first max minus marker-length
    /// characters and appends the marker, so the result is usually exactly max characters. Example:
    /// the default marker is 12 characters, so a 2500-character message capped at 2000 keeps 1988
    /// characters plus the marker. When max is smaller than the marker, cut becomes 0 and the
    /// result is the marker alone, which is longer than max.
    /// </summary>
    public static string Truncate(string s, int max, string marker = "\u2026[truncated]")
    {
        // A null input becomes an empty string rather than JSON null, so callers that need a null
        // in the output test for null before calling.
        if (s is null)
            return string.Empty;
        if (s.Length <= max)
            return s;
        // Surrogate-pair-safe: do not split a pair.
        int cut = Math.Max(0, max - marker.Length);
        // s[cut] is always in range here, because cut is at most max and s is longer than max.
        // Stepping back one drops the whole pair, which can leave the result one character under
        // max.
        if (cut > 0 && char.IsHighSurrogate(s[cut - 1]) && char.IsLowSurrogate(s[cut]))
            cut--;
        return s.Substring(0, cut) + marker;
    }

    /// <summary>
    /// Takes the first max items and cuts each to maxLength; a null element becomes an empty string
    /// through Truncate. No truncation flag is produced here, so callers derive their own by
    /// comparing the source Count with the same cap.
    /// </summary>
    private static JsonArray Strings(IEnumerable<string> items, int max, int maxLength) =>
        new(items.Take(max).Select(x => (JsonNode)JsonValue.Create(Truncate(x, maxLength), null)!).ToArray());

    /// <summary>
    /// Labels are capped at MaxPlans (20) and 120 characters each. truncated is set when the source
    /// already says so or the list was cut: 25 labels give 20 entries and truncated true. Labels
    /// must be non-null, since both Take and Count read it.
    /// </summary>
    public static JsonObject LostEditsJson(LostEdits l) => new()
    {
        ["count"] = Math.Max(0, l.Count),
        ["labels"] = Strings(l.Labels, MaxPlans, 120),
        ["truncated"] = l.Truncated || l.Labels.Count > MaxPlans,
        ["exact"] = l.Exact,
    };

    // Keys are set in one insertion order and serialized in that order.
    // Absent sections are written as null; only `consequences` is added
    // when present.
    public static JsonObject PayloadJson(ReceiptPayload r)
    {
        // Output.Json is deep-cloned because a JsonNode can belong to only one parent. Attaching
        // the caller's node directly would fail if it already sits in another tree, and cloning
        // leaves the stored record untouched when the same payload is serialized again. Undone is
        // capped at MaxIds (100) entries.
        var p = new JsonObject
        {
            ["commandId"] = r.CommandId, ["kind"] = r.Kind, ["status"] = r.Status,
            ["reasonCode"] = r.ReasonCode,
            ["message"] = r.Message is null ? null : Truncate(r.Message, 2000),
            ["durationMs"] = r.DurationMs.HasValue ? JsonValue.Create(Math.Max(0, r.DurationMs.Value)) : null,
            ["changed"] = r.Changed is null ? null : ChangedJson(r.Changed),
            ["undo"] = r.Undo is null ? null : new JsonObject
            {
                ["unitId"] = r.Undo.UnitId,
                ["label"] = Truncate(r.Undo.Label, 440),
                ["onTop"] = r.Undo.OnTop,
            },
            ["snapshot"] = r.Snapshot is null ? null : new JsonObject
            {
                ["id"] = r.Snapshot.Id,
                ["ms"] = Math.Max(0, r.Snapshot.Ms),
                ["bytes"] = r.Snapshot.Bytes,
                ["mode"] = r.Snapshot.Mode,
            },
            ["output"] = r.Output is null ? null : new JsonObject
            {
                ["json"] = r.Output.Json?.DeepClone(),
                ["text"] = r.Output.Text is null ? null : Truncate(r.Output.Text, 16384),
                ["truncated"] = r.Output.Truncated,
            },
            ["documentRevisionAfter"] = r.DocumentRevisionAfter,
            ["screen"] = r.Screen is null ? null : ScreenJson(r.Screen),
            ["undone"] = r.Undone is null
                ? null
                : new JsonArray(r.Undone.Take(MaxIds)
                    .Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
            ["restored"] = r.Restored is null ? null : new JsonObject
            {
                ["snapshotId"] = r.Restored.SnapshotId,
                ["atOwnPath"] = r.Restored.AtOwnPath,
            },
            ["ledger"] = r.Ledger is null ? null : new JsonObject
            {
                ["status"] = r.Ledger.Status,
                ["reasonCode"] = r.Ledger.ReasonCode,
                ["receivedAt"] = r.Ledger.ReceivedAt,
                ["documentChanged"] = r.Ledger.DocumentChanged,
            },
            ["documentChanged"] = r.DocumentChanged,
            ["scopeViolation"] = r.ScopeViolation is null ? null : ViolationJson(r.ScopeViolation),
            ["capture"] = r.Capture is null ? null : new JsonObject
            {
                ["captureId"] = r.Capture.CaptureId,
                ["view"] = r.Capture.View,
                ["format"] = r.Capture.Format,
                ["width"] = r.Capture.Width,
                ["height"] = r.Capture.Height,
                ["bytes"] = r.Capture.Bytes,
                ["sha256"] = r.Capture.Sha256,
                ["chunks"] = r.Capture.Chunks,
            },
            ["fallback"] = r.Fallback is null ? null : new JsonObject
            {
                ["snapshotId"] = r.Fallback.SnapshotId,
                ["reason"] = r.Fallback.Reason,
                ["lostEdits"] = r.Fallback.LostEdits is null ? null : LostEditsJson(r.Fallback.LostEdits),
            },
            ["lostEdits"] = r.LostEdits is null ? null : LostEditsJson(r.LostEdits),
        };
        // Added only when present.
        if (r.Consequences is not null)
            p["consequences"] = ConsequencesJson(r.Consequences);
        if (r.Retryable is not null)
            p["retryable"] = r.Retryable;
        // Receipt and QueryResult both embed this object, so a stored receipt and a live one
        // serialize to the same shape.
        return p;
    }

    /// <summary>
    /// Each id list is capped at MaxIds (100) and 160 characters per entry. truncated is true if
    /// the source flagged it or either list exceeded the cap, for example 130 deleted ids.
    /// </summary>
    private static JsonObject ViolationJson(ScopeViolation v)
    {
        var o = new JsonObject
        {
            ["modified"] = Strings(v.Modified, MaxIds, 160),
            ["deleted"] = Strings(v.Deleted, MaxIds, 160),
            ["truncated"] = v.Truncated || v.Modified.Count > MaxIds || v.Deleted.Count > MaxIds,
        };
        // Unlike ConsequencesJson, which always writes byCategory, the key is left out entirely
        // here when the source has no breakdown.
        if (v.ByCategory is not null)
            o["byCategory"] = ByCategoryJson(v.ByCategory);
        return o;
    }

    /// <summary>
    /// Only the first MaxByCategory (12) entries are written, and no flag records that more
    /// existed.
    /// </summary>
    private static JsonArray ByCategoryJson(IEnumerable<CategoryCount> list) =>
        new(list.Take(MaxByCategory)
            .Select(c => (JsonNode)new JsonObject
            {
                // A null or empty category is written as "(none)" before the 64-character cap, so
                // every entry carries a readable label.
                ["category"] = Truncate(string.IsNullOrEmpty(c.Category) ? "(none)" : c.Category, 64),
                ["modified"] = Math.Max(0, c.Modified),
                ["deleted"] = Math.Max(0, c.Deleted),
            }).ToArray());

    /// <summary>
    /// Every list and nested object read here (ByCategory, EarlierPlans, DeletedByClass,
    /// UnknownPlans, CreatedIds) must be non-null, since each is dereferenced without a check. Plan
    /// lists are capped at MaxPlans (20) and created ids at MaxCreatedIds (200). For example, 230
    /// created ids give 200 entries and created.truncated true.
    /// </summary>
    public static JsonObject ConsequencesJson(ScopeConsequences c) => new()
    {
        ["modified"] = Math.Max(0, c.Modified),
        ["deleted"] = Math.Max(0, c.Deleted),
        ["byCategory"] = ByCategoryJson(c.ByCategory),
        ["erased"] = Math.Max(0, c.Erased),
        ["earlierPlans"] = new JsonArray(c.EarlierPlans.Take(MaxPlans)
            .Select(p => (JsonNode)new JsonObject
            {
                // planId is copied as given, while the two counts are clamped to zero or above.
                ["planId"] = p.PlanId,
                ["modified"] = Math.Max(0, p.Modified),
                ["deleted"] = Math.Max(0, p.Deleted),
            }).ToArray()),
        ["deletedByClass"] = new JsonObject
        {
            ["annotation"] = Math.Max(0, c.DeletedByClass.Annotation),
            ["views"] = Math.Max(0, c.DeletedByClass.Views),
            ["materials"] = Math.Max(0, c.DeletedByClass.Materials),
            ["filters"] = Math.Max(0, c.DeletedByClass.Filters),
        },
        ["strict"] = c.Strict,
        ["reran"] = c.Reran,
        ["planKnown"] = c.PlanKnown,
        ["unknownPlans"] = Strings(c.UnknownPlans, MaxPlans, 64),
        ["created"] = new JsonObject
        {
            ["ids"] = Strings(c.CreatedIds, MaxCreatedIds, 160),
            ["truncated"] = c.CreatedTruncated || c.CreatedIds.Count > MaxCreatedIds,
        },
    };

    /// <summary>
    /// Each of these caps serves both as the Take limit and as the threshold in the matching
    /// truncated flag, so changing a value keeps the list and its flag consistent.
    /// </summary>
    public const int MaxPlans = 20;
    public const int MaxCreatedIds = 200;

    private static JsonObject ChangedJson(ChangedSet c)
    {
        // The flag compares raw list lengths with MaxIds, while the totals below come from the
        // separate *Count properties. So a count can exceed the written ids: CreatedCount 350 with
        // 150 ids gives created 350, 100 ids and truncated true.
        bool listsTruncated = c.Created.Count > MaxIds || c.Modified.Count > MaxIds || c.Deleted.Count > MaxIds;
        return new JsonObject
        {
            ["created"] = Math.Max(c.CreatedCount, 0),
            ["modified"] = Math.Max(c.ModifiedCount, 0),
            ["deleted"] = Math.Max(c.DeletedCount, 0),
            ["ids"] = new JsonObject
            {
                ["created"] = Strings(c.Created, MaxIds, 160),
                ["modified"] = Strings(c.Modified, MaxIds, 160),
                ["deleted"] = Strings(c.Deleted, MaxIds, 160),
            },
            ["truncated"] = listsTruncated,
        };
    }

    /// <summary>
    /// The verdict string comes only from Blocked. Findings are capped at 50 entries with no
    /// overflow flag.
    /// </summary>
    private static JsonObject ScreenJson(ScreenResult s) => new()
    {
        ["verdict"] = s.Blocked ? "blocked" : "allowed",
        ["findings"] = new JsonArray(s.Findings.Take(50).Select(f => (JsonNode)new JsonObject
        {
            // Rule and match text are cut to 80 and 200 characters, so one long match cannot
            // dominate the receipt size.
            ["rule"] = Truncate(f.Rule, 80),
            ["match"] = Truncate(f.Match, 200),
        }).ToArray()),
    };

    // The seven known error codes. ErrorFor maps a code outside this set to
    // INVALID_REQUEST and keeps the original code in the message.
    public static readonly string[] ErrorCodes =
    {
        "INVALID_REQUEST", "UNSUPPORTED", "EXPIRED", "STALE_DOCUMENT",
        "BAD_NONCE", "UNTRUSTED_ORIGIN", "INTERNAL",
    };

    /// <summary>
    /// Copied field by field into the hello snapshotState object. A null ConsentSaveBeforePlan is
    /// written as JSON null.
    /// </summary>
    public sealed record SnapshotStateInfo(
        string Mode,
        string Reason,
        bool? ConsentSaveBeforePlan);

    /// <summary>
    /// Lookup uses Array.IndexOf, so matching is exact and case-sensitive. Example: ("TIMEOUT",
    /// "took too long") becomes ("INVALID_REQUEST", "TIMEOUT: took too long"), while ("EXPIRED", m)
    /// passes through unchanged. Error does not call this itself, so callers map the code first.
    /// </summary>
    public static (string Code, string Message) ErrorFor(string code, string message) =>
        Array.IndexOf(ErrorCodes, code) < 0
            ? ("INVALID_REQUEST", code + ": " + message)
            : (code, message);

    // requestType truncated to 64 characters.
    public static string Error(string id, V2Host host, V2Document? document, string code, string message, string? requestType) =>
        new JsonObject
        {
            ["v"] = 2,
            ["type"] = "cad.error",
            ["id"] = id,
            ["issuedAt"] = CadV2.Now(),
            ["host"] = host?.ToJson(),
            ["document"] = document?.ToJson(),
            ["payload"] = new JsonObject
            {
                ["code"] = code,
                ["message"] = message is null ? null : Truncate(message, 2000),
                ["requestType"] = requestType is null ? null : Truncate(requestType, 64),
            },
        }.ToJsonString();

    /// <summary>
    /// Index, count and data are written exactly as passed, with no cap or range check here.
    /// Splitting the image and ordering the chunks are left to the caller.
    /// </summary>
    public static string CaptureChunk(
        string id, V2Host host, V2Document? document,
        string commandId, string captureId, int index, int count, string data)
    {
        return new JsonObject
        {
            ["v"] = 2,
            ["type"] = "cad.capture.chunk",
            ["id"] = id,
            ["issuedAt"] = CadV2.Now(),
            ["host"] = host.ToJson(),
            ["document"] = document?.ToJson(),
            ["payload"] = new JsonObject
            {
                ["commandId"] = commandId,
                ["captureId"] = captureId,
                ["index"] = index,
                ["count"] = count,
                ["data"] = data,
            },
        }.ToJsonString();
    }

    /// <summary>
    /// The payload goes through PayloadJson, so every cap and null rule there applies to the
    /// receipt.
    /// </summary>
    public static string Receipt(string id, V2Host host, V2Document? document, ReceiptPayload payload) =>
        new JsonObject
        {
            ["v"] = 2,
            ["type"] = "cad.receipt",
            ["id"] = id,
            ["issuedAt"] = CadV2.Now(),
            ["host"] = host.ToJson(),
            ["document"] = document?.ToJson(),
            ["payload"] = PayloadJson(payload),
        }.ToJsonString();

    /// <summary>
    /// scopeConsequences is added after the base object is built, so it lands as the last key in
    /// capabilities.
    /// </summary>
    public static string HelloResult(string id, V2Host host, V2Document? document, bool writeEnabled, SnapshotStateInfo snapshotState, bool scopeConsequences = false)
    {
        var hello = HelloObject(id, host, document, writeEnabled, snapshotState);
        if (scopeConsequences)
        {
            // The null-forgiving indexers rely on HelloObject always creating
            // payload.capabilities. Renaming either key there would make this line throw.
            hello["payload"]!["capabilities"]!["scopeConsequences"] = true;
        }
        return hello.ToJsonString();
    }

    /// <summary>
    /// Only writeEnabled, snapshotState and the envelope fields vary between calls; every
    /// capability flag and limit is fixed. maxCaptureBytes is 3 × 1024 × 1024, and maxRequestBytes
    /// is three times maxCodeBytes.
    /// </summary>
    private static JsonObject HelloObject(string id, V2Host host, V2Document? document, bool writeEnabled, SnapshotStateInfo snapshotState) => new()
    {
        ["v"] = 2,
        ["type"] = "cad.hello.result",
        ["id"] = id,
        ["issuedAt"] = CadV2.Now(),
        ["host"] = host.ToJson(),
        ["document"] = document?.ToJson(),
        ["payload"] = new JsonObject
        {
            ["protocolVersion"] = 2,
            ["protocolMinor"] = 2,
            ["writeEnabled"] = writeEnabled,
            ["capabilities"] = new JsonObject
            {
                ["languages"] = new JsonArray((JsonNode)"csharp"),
                ["archicadJson"] = false,
                ["tapir"] = false,
                ["undo"] = true,
                ["snapshot"] = true,
                ["query"] = true,
                ["capture"] = true,
                ["scopeCategories"] = true,
                ["views"] = true,
                ["exportModel"] = true,
                ["exportDocument"] = true,
                ["signedCommands"] = 1,
                ["policyMode"] = true,
            },
            ["limits"] = new JsonObject
            {
                ["maxRequestBytes"] = 196_608,
                ["maxCodeBytes"] = 65_536,
                ["maxResultBytes"] = 65_536,
                ["timeBudgetMs"] = 30_000,
                ["maxTtlMs"] = 30_000,
                ["maxCaptureBytes"] = 3_145_728,
                ["maxCaptureDimension"] = 2048,
                ["captureChunkBytes"] = 32_768,
                ["maxScopeIds"] = 500,
            },
            ["snapshotState"] = new JsonObject
            {
                ["mode"] = snapshotState.Mode,
                ["reason"] = snapshotState.Reason,
                ["consentSaveBeforePlan"] = snapshotState.ConsentSaveBeforePlan,
            },
        },
    };

    /// <summary>
    /// found is derived from stored alone. A missing receipt gives found false with receipt null,
    /// not an error envelope.
    /// </summary>
    public static string QueryResult(string id, V2Host host, V2Document? document, string commandId, ReceiptPayload? stored) =>
        new JsonObject
        {
            ["v"] = 2,
            ["type"] = "cad.receipt.query.result",
            ["id"] = id,
            ["issuedAt"] = CadV2.Now(),
            ["host"] = host.ToJson(),
            ["document"] = document?.ToJson(),
            ["payload"] = new JsonObject
            {
                ["commandId"] = commandId,
                ["found"] = stored is not null,
                ["receipt"] = stored is null ? null : PayloadJson(stored),
            },
        }.ToJsonString();
}

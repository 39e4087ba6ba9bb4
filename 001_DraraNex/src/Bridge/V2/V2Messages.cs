/*
 * Holds the data shapes for the v2 bridge: the host and document an envelope names, the execute
 * scope, a parsed inbound message and a parse outcome. V2Host and V2Document compare fields with
 * ordinal string equality and serialize to JsonObject with camelCase keys. V2Message pairs common
 * envelope fields with a flat set of optional per-type fields. V2Parse holds either a message or a
 * code and error, alongside identifying fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraNex.Bridge.V2;

/// <summary>The host an envelope claims to be addressed to — all three echoed back.</summary>
public sealed class V2Host
{
    public string Kind { get; init; } = "revit";
    public string BridgeInstanceId { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;

    /// <summary>The folder this session's exports are written in, named by a hash of the host's
    /// identity since the page chooses it.</summary>
    public string ExportPath => Path.Combine(Path.GetTempPath(), DraraNex.Bridge.BuildIdentity.StateFolder, "v2-exports",
        CaptureData.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(Kind + "/" + BridgeInstanceId + "/" + SessionId))[..16]);

    /// <summary>
    /// All three fields must match exactly, and a null other gives false. For example, equal kind
    /// and bridge id but a different SessionId returns false. String == on Kind is ordinal as well.
    /// </summary>
    public bool SameAs(V2Host? other) =>
        other is not null &&
        Kind == other.Kind &&
        string.Equals(BridgeInstanceId, other.BridgeInstanceId, StringComparison.Ordinal) &&
        string.Equals(SessionId, other.SessionId, StringComparison.Ordinal);

    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind,
        ["bridgeInstanceId"] = BridgeInstanceId,
        ["sessionId"] = SessionId,
    };
}

/// <summary>revision is nullable.</summary>
public sealed class V2Document
{
    public string Id { get; init; } = string.Empty;
    public string? Revision { get; init; }

    /// <summary>Document-level match on id only.</summary>
    public bool SameId(V2Document? other) =>
        other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    /// <summary>
    /// The &amp;&amp; short-circuit means Revision is read only after SameId has ruled out a null
    /// other. Two null revisions count as equal, but null against "3" does not.
    /// </summary>
    public bool SameAs(V2Document? other) =>
        SameId(other) && string.Equals(Revision, other.Revision, StringComparison.Ordinal);

    /// <summary>
    /// A null Revision is written as JSON null rather than being left out.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["revision"] = Revision,
    };
}

/// <summary>
/// execute.scope. ModifyPlansPresent tells an absent modifyPlans from an empty one.
/// </summary>
public sealed class V2Scope
{
    public IReadOnlyList<string> Ids { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Categories { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FromPlans { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ModifyPlans { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ModifyIds { get; init; } = Array.Empty<string>();
    public bool ModifyPlansPresent { get; init; }
}

/// <summary>
/// A parsed inbound v2 message.
/// </summary>
public sealed class V2Message
{
    public string Type { get; init; } = string.Empty;
    public string Id { get; init; } = string.Empty;
    public string Nonce { get; init; } = string.Empty;
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public V2Host Host { get; init; }
    public V2Document Document { get; init; }

    /// <summary>Size of the decoded message in bytes.</summary>
    public int RawBytes { get; init; }

    /// <summary>host.hello.minor, null when the message carried none.</summary>
    public int? HelloMinor { get; init; }

    // ---- per-type fields (only the ones this type carries are populated) -------------------
    public string? CommandId { get; init; }
    public string? PlanId { get; init; }
    public string? StepId { get; init; }
    public string? Kind { get; init; }
    public string? Language { get; init; }
    public string? Code { get; init; }
    public string? Summary { get; init; }
    public string? SnapshotPolicy { get; init; }
    /// <summary>
    /// TimeBudgetMs, MaxDimension and MaxBytes are plain ints, so they read 0 when a type doesn't
    /// carry them. The nullable HelloMinor and AcceptLostEdits stay null in that case.
    /// </summary>
    public int TimeBudgetMs { get; init; }
    public V2Scope? Scope { get; init; }
    public IReadOnlyList<string>? ViewRefs { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ZoomTo { get; init; } = Array.Empty<string>();
    public IReadOnlySet<string> Consents { get; init; } = ConsentSchema.None;
    public string? UndoTargetCommandId { get; init; }
    public string? UndoTargetPlanId { get; init; }
    public string? SnapshotId { get; init; }
    public int? AcceptLostEdits { get; init; }
    public string? View { get; init; }
    public string? Angle { get; init; }
    public string? Level { get; init; }
    public int MaxDimension { get; init; }
    public string? Format { get; init; }
    public string? ViewRef { get; init; }
    public string? ModelId { get; init; }
    public string? UploadUrl { get; init; }
    public int MaxBytes { get; init; }
    public string? ExportId { get; init; }
    public string? SignedBy { get; init; }
    public CyriTra.PolicyMode? PolicyMode { get; init; }
    public string? QueryCommandId { get; init; }
}

/// <summary>
/// Id, RequestType, CommandId, CommandKind and PlanId sit beside Message, so they can be set even
/// when Message is null. IsV2 and Verified are independent flags.
/// </summary>
public sealed class V2Parse
{
    public V2Message? Message { get; init; }
    public string? Code { get; init; }
    public string? Error { get; init; }
    public string? Id { get; init; }
    public string? RequestType { get; init; }
    public string? CommandId { get; init; }
    public string? CommandKind { get; init; }
    public string? PlanId { get; init; }
    public bool IsV2 { get; init; }
    public bool Verified { get; init; }
}

/*
 * Defines the result object of one tool run and the small records nested in it for changed
 * entries, undo unit, snapshot, output, screening, ledger result and restore details.
 * ReceiptPayload's properties are init-only except DocumentRevisionAfter, so callers change a
 * result by copying it: With and WithMessage build a new instance that carries over every field
 * except the ones they replace.
 */
namespace DraraNex.Bridge.V2;

using System.Collections.Generic;
using System.Text.Json.Nodes;

/// <summary>
/// The normalized result of one tool invocation's genuine execution - the single typed
/// artifact that renderers format and the audit ledger stores.
/// </summary>
public sealed class ReceiptPayload
{
    public string CommandId { get; init; } = string.Empty;
    public string Kind { get; init; } = "execute";
    /// <summary>
    /// A payload built without setting Status reads as "rejected", and Kind defaults to "execute".
    /// </summary>
    public string Status { get; init; } = "rejected";
    public string? ReasonCode { get; init; }
    public string? Message { get; init; }
    public long? DurationMs { get; init; }
    /// <summary>
    /// ChangedSet is a mutable class, and both copy methods assign it by reference, so edits to a
    /// copy's lists or counts also show in the original.
    /// </summary>
    public ChangedSet? Changed { get; init; }
    public UndoUnitInfo? Undo { get; init; }
    public SnapshotInfo? Snapshot { get; init; }
    /// <summary>
    /// With keeps this Output when output is null and dropOutput is false; with dropOutput true the
    /// given output replaces it, so With(dropOutput: true) clears it.
    /// </summary>
    public OutputInfo? Output { get; init; }

    /// <summary>
    /// The Revit document revision observed after the execution resolved.
    /// </summary>
    public string? DocumentRevisionAfter { get; set; }

    public ScreenResult? Screen { get; init; }
    /// <summary>
    /// WithMessage keeps the current Undone list when undone is null, so it cannot clear the list.
    /// </summary>
    public IReadOnlyList<string>? Undone { get; init; }
    public RestoredInfo? Restored { get; init; }
    /// <summary>
    /// With uses ledger ?? Ledger, so neither copy method can clear a stamped ledger result.
    /// </summary>
    public LedgerInfo? Ledger { get; init; }
    public bool? DocumentChanged { get; init; }
    public ScopeViolation? ScopeViolation { get; init; }
    public CaptureInfo? Capture { get; init; }
    public FallbackInfo? Fallback { get; init; }
    public LostEdits? LostEdits { get; init; }
    public ScopeConsequences? Consequences { get; init; }
    /// <summary>Whether sending the same command again may succeed; set on export failures only.</summary>
    public bool? Retryable { get; init; }

    /// <summary>A copy with the given output (or output dropped) and ledger result stamped.</summary>
    public ReceiptPayload With(OutputInfo? output = null, bool dropOutput = false, LedgerInfo? ledger = null) => new()
    {
        CommandId = CommandId, Kind = Kind, Status = Status, ReasonCode = ReasonCode,
        Message = Message, DurationMs = DurationMs, Changed = Changed, Undo = Undo, Snapshot = Snapshot,
        Output = dropOutput ? output : output ?? Output, DocumentRevisionAfter = DocumentRevisionAfter,
        Screen = Screen, Undone = Undone, Restored = Restored, Ledger = ledger ?? Ledger, DocumentChanged = DocumentChanged,
        ScopeViolation = this.ScopeViolation, Capture = Capture, Fallback = Fallback, LostEdits = this.LostEdits,
        Consequences = Consequences, Retryable = Retryable
    };

    /// <summary>A copy with a replaced message (and optionally updated undone entries).</summary>
    public ReceiptPayload WithMessage(string message, IReadOnlyList<string>? undone = null) => new()
    {
        CommandId = CommandId, Kind = Kind, Status = Status, ReasonCode = ReasonCode,
        Message = message, DurationMs = DurationMs, Changed = Changed, Undo = Undo, Snapshot = Snapshot,
        Output = Output, DocumentRevisionAfter = DocumentRevisionAfter, Screen = Screen,
        Undone = undone ?? Undone, Restored = Restored, Ledger = Ledger, DocumentChanged = DocumentChanged,
        ScopeViolation = this.ScopeViolation, Capture = Capture, Fallback = Fallback, LostEdits = this.LostEdits,
        Consequences = Consequences, Retryable = Retryable
    };
}

public sealed class ChangedSet
{
    /// <summary>
    /// The counts are set separately from the lists, and nothing here keeps CreatedCount equal to
    /// Created.Count.
    /// </summary>
    public int CreatedCount { get; set; }
    public int ModifiedCount { get; set; }
    public int DeletedCount { get; set; }

    /// <summary>
    /// The lists are get-only, so they are filled with Add rather than replaced.
    /// </summary>
    public List<string> Created { get; } = new();
    public List<string> Modified { get; } = new();
    public List<string> Deleted { get; } = new();

    /// <summary>
    /// Each call returns a fresh instance, so entries added to one result never reach another.
    /// </summary>
    public static ChangedSet Empty() => new();
}

public sealed record UndoUnitInfo(string UnitId, string Label, bool OnTop);

public sealed record SnapshotInfo(string Id, long Ms, long? Bytes, string Mode);

public sealed record OutputInfo(JsonNode? Json, string? Text, bool Truncated);

public sealed record ScreenFinding(string Rule, string Match);

public sealed record ScreenResult(bool Blocked, IReadOnlyList<ScreenFinding> Findings);

public sealed record LedgerInfo(string Status, string ReasonCode, string ReceivedAt, bool? DocumentChanged);

public sealed record RestoredInfo(string SnapshotId, bool AtOwnPath);

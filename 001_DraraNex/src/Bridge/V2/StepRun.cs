/*
 * One run of a plan step inside its transaction group, filled in as the run advances so the write
 * host can tell from which fields are set how far it got; and the extras every step receipt carries.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

public sealed class StepRun
{
    public TransactionGroup? Group;
    public FailureCollector Failures = new();
    public RunResult Run = new();
    public long? OpenView;
    public List<CadV2Views.CameraRecord> CameraRecords = new();
    public List<string> Notes = new();
    public JsonNode? Json;
    public bool JsonTruncated;
    /// <summary>Set once the cameras the failed run moved are back.</summary>
    public bool PutBackInside;
    public long EventsBefore;
    public long EventsAfter;
    public TransactionStatus Status = TransactionStatus.Uninitialized;
    public UndoTracker.Commit? Commit;

    public OutputInfo Output => new(Json, Run.Text, JsonTruncated || Run.TextTruncated);

    /// <summary>Revit committed, but neither a change set nor any change event was seen.</summary>
    public bool Silent => Status == TransactionStatus.Committed && Commit == null && EventsAfter == EventsBefore;
}

public sealed record StepExtras(
    bool PlanKnown,
    IReadOnlyList<string> UnknownPlans,
    string RestartNote,
    SnapshotInfo? Snapshot,
    string? SnapshotNote,
    CompileResult Compiled,
    Stopwatch Sw);

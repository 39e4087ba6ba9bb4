/*
 * The undo the write host has posted to Revit and is waiting on: the command, its run through
 * Revit's undo stack, the snapshot offered if it fails, and the camera-only commands set back with it.
 */
using System.Diagnostics;

namespace DraraNex.Bridge.V2;

public sealed class PendingUndo
{
    public V2Message M = null!;
    public V2Host Host = null!;
    public UndoRun Run = null!;
    public SnapshotRecord? Fallback;
    public List<CadV2Ledger.Entry> CameraOnly = new();
    /// <summary>Times the undo from its post to its receipt.</summary>
    public Stopwatch Sw { get; } = Stopwatch.StartNew();
}

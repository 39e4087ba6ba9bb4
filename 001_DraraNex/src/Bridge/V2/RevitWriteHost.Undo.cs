/*
 * Decides what an undo request may reverse and then carries it out. UndoTargets turns a command id
 * or a plan id into undo units tracked on Revit's stack, a snapshot for fallback text, and
 * camera-only ledger entries, or refuses with NOT_FOUND, NOT_ON_TOP or UNDO_LOST. Camera-only
 * targets are set back directly by CameraOnlyUndo. Other targets go through PostUndo, which posts
 * Revit's Undo or Redo command; OnDocumentChanged then feeds each undo or redo event to the
 * pending run and either reposts or finishes it. FinishUndo empties the single _pendingUndo slot,
 * records the undone commands, sets cameras back in a queued action and sends the receipt. The
 * handlers for closing, saving and cleared history tell the tracker, so units that were lost there
 * are later refused.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

public sealed partial class RevitWriteHost
{
    // Where undo would take this document: each unit of the target's host and
    // its log position on that host. Refusals: NOT_FOUND for a command that is
    // not a successful command of the open document, NOT_ON_TOP when another
    // entry is newest on Revit's undo stack, UNDO_LOST when a changed command's
    // unit is no longer on Revit's undo stack (reason in the message).
    private (List<UndoUnit> Units, SnapshotRecord? Snapshot, List<CadV2Ledger.Entry> CameraOnly) UndoTargets(
        V2Message m, string key)
    {
        // The ledger, _undoneCommands and the tracker are all read inside one lock, so the checks
        // below see one consistent picture.
        lock (_lock)
        {
            // A command id takes precedence; otherwise the plan id is used and must then be set.
            if (m.UndoTargetCommandId != null)
            {
                var id = m.UndoTargetCommandId;
                // Only an "execute" entry whose outcome succeeded counts; a missing entry, another
                // kind, a null outcome or any other status all give NOT_FOUND.
                if (!_gate.Ledger.TryGet(id, out var entry) || entry.Kind != "execute" || entry.Outcome?.Status != "succeeded")
                    throw new Refused("NOT_FOUND", "no executed command " + id + " in this Revit session");
                // Camera-only commands have no Revit undo unit, so they bypass the tracker: no
                // units are returned, only the entry, whose cameras are set back later.
                if (CadV2Views.CameraOnly(entry.Outcome, entry.Cameras))
                {
                    if (_undoneCommands.Contains(id)) throw new Refused("NOT_FOUND", "command " + id + " is already undone");
                    return (new(), CommandSnapshot(id), new() { entry });
                }
                // This check comes after the camera-only case, so a command that only moved
                // cameras is not refused here.
                if (CadV2Views.ChangedNothing(entry.Outcome))
                    throw new Refused("NOT_FOUND", "command " + id + " changed nothing in the document; there is nothing to undo");
                // The snapshot may be null; it only feeds the fallback text and payload of the
                // refusals below.
                var snapshot = CommandSnapshot(id);
                // The unit and its owner are set by StateOf and are used only in the OnStack case,
                // where they are asserted non-null.
                switch (_tracker.StateOf(id, out var stateUnit, out var owner))
                {
                    case UndoTracker.UnitState.OnStack:
                        // A unit on another open document's stack is reported as not found rather
                        // than being undone there.
                        if (owner!.Key != key) throw new Refused("NOT_FOUND", "command " + id + " belongs to another open document");
                        // Revit's undo always takes the newest entry, so with anything above this
                        // unit the undo would reverse that other change first.
                        if (!_tracker.IsTop(id))
                            throw new Refused("NOT_ON_TOP", "Native undo is refused: the newest entry of Revit's undo stack is \"" +
                                (_tracker.TopLabel(key) ?? "unknown") + "\", not this command's unit; undoing would undo it." + FallbackText(snapshot),
                                Fallback("NOT_ON_TOP", snapshot));
                        return (new() { stateUnit! }, snapshot, new());
                    case UndoTracker.UnitState.Undone:
                        throw new Refused("NOT_FOUND", "command " + id + " is already undone");
                    case UndoTracker.UnitState.Lost:
                        // A lost unit whose command is marked undone is not
                        // undoable either way.
                        if (_undoneCommands.Contains(id)) throw new Refused("NOT_FOUND", "command " + id + " is already undone");
                        // Breaking out falls through to UNDO_LOST, as does any state that no case
                        // matches.
                        break;
                }
                throw new Refused("UNDO_LOST",
                    "Native undo is no longer possible: this command's unit is no longer on Revit's undo stack (the document was closed, restored or reopened, its history was cleared, or the host never confirmed the unit)." + FallbackText(snapshot),
                    Fallback("UNDO_LOST", snapshot));
            }
            var planId = m.UndoTargetPlanId!;
            // Only the plan's succeeded executions count; if none are left, the plan is not found.
            var successes = _gate.Ledger.ForPlan(planId)
                .Where(e => e.Kind == "execute" && e.Outcome?.Status == "succeeded").ToList();
            if (successes.Count == 0)
                throw new Refused("NOT_FOUND", "plan " + planId + " has no executed command in this Revit session");
            // The plan's own snapshot is preferred, then the first succeeded command that has one;
            // it may stay null.
            var planSnapshot = _snapshots.PlanSnapshot(planId) ?? successes.Select(e => CommandSnapshot(e.CommandId)).FirstOrDefault(s => s != null);
            // PlanUndo splits the successes into commands with undo units and camera-only
            // commands; its third value is unused here.
            var (units, cameraOnly, _) = CadV2Views.PlanUndo(successes);
            // Camera-only commands already undone are dropped, so their cameras are not set back
            // twice.
            var cameraUnits = cameraOnly.Where(e => !_undoneCommands.Contains(e.CommandId)).ToList();
            var listed = new List<UndoUnit>();
            // Counts units that cannot be undone natively here. Example: of three units, one on
            // this stack, one lost but already undone and one on another document, lost ends at 1.
            var lost = 0;
            foreach (var entry in units)
            {
                switch (_tracker.StateOf(entry.CommandId, out var ownUnit, out var owner))
                {
                    case UndoTracker.UnitState.OnStack:
                        if (owner!.Key == key) listed.Add(ownUnit!); else lost++;
                        break;
                    case UndoTracker.UnitState.Lost:
                        // A lost unit whose command is already marked undone does not block the
                        // plan.
                        if (!_undoneCommands.Contains(entry.CommandId)) lost++;
                        break;
                    case UndoTracker.UnitState.Undone: break; // already undone
                }
            }
            // Any lost unit refuses the whole plan, so a plan is never partly undone through
            // Revit.
            if (lost > 0)
                throw new Refused("UNDO_LOST",
                    $"Native undo is no longer possible: {lost} of the plan's unit(s) are no longer on Revit's undo stack (the document was closed, restored or reopened, its history was cleared, or the host never confirmed the unit).{FallbackText(planSnapshot)}",
                    Fallback("UNDO_LOST", planSnapshot));
            // Nothing is left: every unit is already undone and every camera-only command has
            // already been set back.
            if (listed.Count == 0 && cameraUnits.Count == 0)
                throw new Refused("NOT_FOUND", "every command of plan " + planId + " is already undone or changed nothing");
            if (listed.Count == 0) return (new(), planSnapshot, cameraUnits); // only camera-only commands to set back
            // The plan's units must be exactly the newest units of this document's stack, in any
            // order. Example: listed holds A and B, and the two newest are A and C; C is not
            // wanted, so NOT_ON_TOP.
            var top = _tracker.TopUnits(key, listed.Count);
            var wanted = listed.ToHashSet();
            if (top.Count != listed.Count || !top.All(wanted.Contains))
            {
                var code = "NOT_ON_TOP";
                throw new Refused(code,
                    $"Native undo is refused: the newest entry of Revit's undo stack is \"{_tracker.TopLabel(key) ?? "unknown"}\", not one of this plan's {listed.Count} unit(s); undoing would undo it.{FallbackText(planSnapshot)}",
                    Fallback("NOT_ON_TOP", planSnapshot));
            }
            // Once the check passes, top and listed hold the same units; the tracker's list is the
            // one returned.
            return (top, planSnapshot, cameraUnits);
        }
    }

    // Undo of camera-only commands: Revit has no undo step for them, so their
    // cameras are set back from the host's record and the commands are marked
    // undone.
    private void CameraOnlyUndo(Document doc, V2Message m, V2Host host, List<CadV2Ledger.Entry> entries)
    {
        // Times the whole set-back for DurationMs.
        var sw = global::System.Diagnostics.Stopwatch.StartNew();
        // The event counter before the set-back; it is compared afterwards to see whether Revit
        // logged a change of its own.
        var events = Interlocked.Read(ref _events);
        List<string> notes;
        List<CadV2Views.CameraRecord> records;
        lock (_lock)
        {
            // The records are read under the lock because the ledger is read; Reinstate then runs
            // outside it.
            records = UndoCameras(entries.Select(e => e.CommandId));
        }
        // A failure only becomes a note: the commands are still marked undone and the receipt
        // still says succeeded.
        try { notes = RevitViews.Reinstate(doc, records); }
        catch (Exception ex) { notes = new List<string> { "the cameras could not be set back: " + ex.Message }; }
        var undoneCommands = entries.Select(e => e.CommandId).ToList();
        lock (_lock)
            foreach (var id in undoneCommands) _undoneCommands.Add(id);
        // Any DocumentChanged event between the two reads counts, including one raised by
        // something else in that window.
        var docChanged = Interlocked.Read(ref _events) != events;
        // Changed is empty because no element was undone, while DocumentChanged is set to true for
        // this receipt.
        var done = new ReceiptPayload
        {
            CommandId = m.CommandId, Kind = "undo", Status = "succeeded",
            Message = CadV2Views.WithNotes(notes, $"set back the camera(s) of {undoneCommands.Count} command(s) from the host's record (Revit had no undo step for them)" +
                (docChanged ? "; Revit recorded the set-back as a change of its own" : "")),
            DurationMs = sw.ElapsedMilliseconds,
            Changed = ChangedSet.Empty(),
            Undone = undoneCommands,
            DocumentChanged = true,
        };
        DevBuildLog.Write($"v2 undo {m.CommandId} succeeded from the camera record: undone [{string.Join(", ", undoneCommands)}]: {done.Message}");
        SendReceipt(m, host, done, true, true);
    }

    // The records of the given commands that carried a camera, newest command
    // first, the order undo sets them back in. Called under _lock (the ledger
    // is read).
    private List<CadV2Views.CameraRecord> UndoCameras(IEnumerable<string> commandIds)
    {
        // Duplicate ids collapse with ordinal comparison, and ids with no ledger entry or no
        // cameras drop out. The rest are sorted newest first by ledger position and flattened.
        // Example: commands at positions 4 and 7 yield 7's cameras, then 4's.
        var entries = commandIds
            .Distinct(StringComparer.Ordinal)
            .Select(id => _gate.Ledger.TryGet(id, out var e) ? e : null)
            .Where(e => e?.Cameras is { Count: > 0 })
            .OrderByDescending(e => _gate.Ledger.Position(e!.CommandId))
            .SelectMany(e => e!.Cameras!);
        return CadV2Views.ForUndo(entries);
    }

    // Posts Revit's built-in Undo/Redo. If the document is no longer active,
    // or another action has reached the top of the undo stack by the time it
    // runs, the run is aborted rather than undoing that action.
    private void PostUndo(UIApplication app, PendingUndo entry)
    {
        // The checks run when the queued action executes, not when it was queued.
        var run = entry.Run;
        var doc = app.ActiveUIDocument?.Document;
        // A missing active document, or a different one, aborts the run as STALE_DOCUMENT.
        if (doc == null || Key(doc) != run.TrackKey)
        {
            run.Abort("STALE_DOCUMENT", "the document is no longer active");
            FinishUndo(entry);
            return;
        }
        // Redo runs and targets without a command id skip the top-of-stack check.
        if (!run.Redoing && run.Target.CommandId != null && !_tracker.IsTop(run.Target.CommandId))
        {
            run.Abort("NOT_ON_TOP", "another action reached the top of the undo stack before \"" + run.Target.Label + "\" could be undone");
            FinishUndo(entry);
            return;
        }
        // A null lookup and a command Revit will not accept both throw into the catch, so both
        // abort as INTERNAL.
        var command = RevitCommandId.LookupPostableCommandId(
            run.Redoing ? PostableCommand.Redo : PostableCommand.Undo);
        try
        {
            if (command == null || !app.CanPostCommand(command))
                throw new InvalidOperationException("Revit's " + (run.Redoing ? "Redo" : "Undo") + " command cannot be posted now");
            // Posting only queues the command; the undo itself arrives later as a DocumentChanged
            // event, which OnDocumentChanged passes to the run.
            app.PostCommand(command);
        }
        catch (Exception ex)
        {
            run.Abort("INTERNAL", ex.Message);
            FinishUndo(entry);
            return;
        }
        // Reached only after a successful post, so an aborted run never records a posted time.
        run.Posted(DateTime.UtcNow);
        DevBuildLog.Write($"v2 undo {entry.M.CommandId}: posted {(run.Redoing ? "Redo" : "Undo")} for \"{(run.Redoing ? string.Join(", ", run.WrongNames ?? []) : run.Target.Label)}\" ({run.Target.CommandId})");
        Nudge(true);
    }

    /// <summary>
    /// Handles each Revit document change: counts it, reads it into plain values, lets the tracker
    /// observe it, then drives any pending undo run.
    /// </summary>
    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        // Incremented before anything can fail, so even unreadable events show up in the _events
        // comparisons.
        Interlocked.Increment(ref _events);
        Document doc;
        string key, docId;
        List<string> names;
        List<long> added, modified, deleted;
        DocOp op;
        // If no document can be read, the event is dropped after being counted.
        try { doc = e.GetDocument(); }
        catch { return; }
        // Every read sits in one try; any failure logs and drops the event before the tracker sees
        // it.
        try
        {
            key = Key(doc);
            docId = DocId(doc);
            names = e.GetTransactionNames().ToList();
            added = e.GetAddedElementIds().Select(i => i.Value).ToList();
            modified = e.GetModifiedElementIds().Select(i => i.Value).ToList();
            deleted = e.GetDeletedElementIds().Select(i => i.Value).ToList();
            // Each operation not listed, whatever it is, is treated as RolledBack.
            op = e.Operation switch
            {
                UndoOperation.TransactionCommitted => DocOp.Committed,
                UndoOperation.TransactionUndone => DocOp.Undone,
                UndoOperation.TransactionRedone => DocOp.Redone,
                UndoOperation.TransactionGroupRolledBack => DocOp.GroupRolledBack,
                _ => DocOp.RolledBack,
            };
        }
        catch (Exception ex) { DevBuildLog.Write("v2 doc-event unreadable: " + ex.Message); return; }

        // The tracker observes the event before the undo run does, so UndoneCommandIds already
        // reflects this event.
        var observation = _tracker.Observe(key, docId, op, names, added, modified, deleted);
        // A foreign commit made outside any v2 command, whose transactions
        // are not all labelled by this host, is forgotten as a non-v2 edit.
        if (observation.ForeignCommit && _inCommand == null
            && !names.All(n => n.StartsWith(CadV2.LabelPrefix, StringComparison.Ordinal)))
            ForgetForeign(doc, key, added, modified, deleted);

        PendingUndo? pending;
        // The slot is read once under the lock; the rest works on this local reference while
        // FinishUndo may clear the slot.
        lock (_lock) pending = _pendingUndo;
        DevBuildLog.Write($"v2 doc-event {e.Operation} " +
            $"[{string.Join(" | ", names.Select(n => CadV2Envelopes.Truncate(n, 120, "…[truncated]")))}] " +
            $"+{added.Count} ~{modified.Count} -{deleted.Count} revision={_tracker.Revision(key)}"
            + (observation.Absorbed ? " (absorbed: our group's assimilation)" : "")
            + (_inCommand != null ? " in " + _inCommand : "")
            + (pending != null ? " undo " + pending.M.CommandId + (pending.Run.Stale ? " (stale)" : "") : ""));
        // With no run in flight, the event is only logged.
        if (pending == null) return;
        UndoRun.Step step;
        // Only undo and redo events advance a run; commits and rollbacks leave it waiting.
        switch (op)
        {
            case DocOp.Undone: step = pending.Run.OnUndone(key, names, observation.UndoneCommandIds, added, deleted); break;
            case DocOp.Redone: step = pending.Run.OnRedone(key, names); break;
            default: step = UndoRun.Step.Wait; break;
        }
        switch (step)
        {
            // Both steps repost through PostUndo on a queued action; PostUndo picks Undo or Redo
            // from run.Redoing.
            case UndoRun.Step.PostUndo:
            case UndoRun.Step.PostRedo:
                Enqueue(app => PostUndo(app, pending));
                break;
            // Finish ends the run here; Wait needs nothing.
            case UndoRun.Step.Finish:
                FinishUndo(pending);
                break;
        }
    }

    /// <summary>
    /// Ends a pending run exactly once, records what it undid and sends the undo receipt, with
    /// cameras set back after a successful undo.
    /// </summary>
    private void FinishUndo(PendingUndo entry)
    {
        lock (_lock)
        {
            // Comparing references makes a second call for the same run a no-op, for example from
            // both the closing handler and an event; only the first sends a receipt.
            if (!ReferenceEquals(_pendingUndo, entry)) return; // already finished
            _pendingUndo = null;
        }
        var run = entry.Run;
        // Finished is set before Result is read.
        run.Finished = true;
        var (result, reason, text, docChanged) = run.Result();
        // Undone commands are recorded even when the result is not succeeded, so a partial undo is
        // still remembered.
        foreach (var doneCommand in run.Undone)
            lock (_lock) _undoneCommands.Add(doneCommand);
        List<CadV2Views.CameraRecord>? records = null;
        ReceiptPayload done;
        if (result == "succeeded")
        {
            var changed = new ChangedSet();
            // Element ids become invariant-culture strings: elements brought back by the undo go
            // in as created, and elements it removed go in as deleted.
            changed.Created.AddRange(run.CreatedBack.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            changed.Deleted.AddRange(run.Removed.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            changed.CreatedCount = changed.Created.Count;
            changed.DeletedCount = changed.Deleted.Count;
            done = new ReceiptPayload
            {
                CommandId = entry.M.CommandId, Kind = "undo", Status = result, Message = text,
                DurationMs = entry.Sw.ElapsedMilliseconds, Changed = changed,
                Undone = run.Undone.ToList(), DocumentChanged = docChanged,
            };
            // Revit's undo does not set view cameras back: set the cameras of
            // the undone and camera-only commands back from the host's record,
            // noting any that could not be set back.
            lock (_lock)
                records = UndoCameras(run.Undone.Concat(entry.CameraOnly.Select(e => e.CommandId)));
            // With cameras to set back, the receipt is sent from the queued action after the
            // set-back and the method returns here; without them, it is sent below straight away.
            if (records.Count > 0)
            {
                var trackKey = run.TrackKey;
                Enqueue(app =>
                {
                    List<string> notes;
                    try
                    {
                        var doc = app.ActiveUIDocument?.Document;
                        // The active document is checked again when the action runs; if it
                        // changed, a note is added and nothing is set back.
                        notes = doc != null && Key(doc) == trackKey
                            ? RevitViews.Reinstate(doc, records!)
                            : ["the cameras were not set back: the document is no longer active"];
                    }
                    catch (Exception ex) { notes = new List<string> { "the cameras could not be set back: " + ex.Message }; }
                    // Camera-only commands are marked undone only here, after the set-back
                    // attempt, whether or not it succeeded.
                    lock (_lock)
                        foreach (var id in entry.CameraOnly)
                            _undoneCommands.Add(id.CommandId);
                    // Merges the undone commands with the camera-only ones and removes duplicates
                    // for the final receipt.
                    var undone = (done.Undone ?? []).Concat(entry.CameraOnly.Select(e => e.CommandId)).Distinct(StringComparer.Ordinal).ToList();
                    var final = done.WithMessage(CadV2Views.WithNotes(notes, done.Message ?? ""), undone);
                    DevBuildLog.Write($"v2 undo {entry.M.CommandId} {final.Status} documentChanged={final.DocumentChanged?.ToString() ?? "null"}: undone [{string.Join(", ", undone)}]: {final.Message}");
                    SendReceipt(entry.M, entry.Host, final, true, true);
                });
                return;
            }
        }
        else
        {
            // Only a NOT_ON_TOP failure carries a fallback; other failures send none.
            var fallback = reason == "NOT_ON_TOP" ? Fallback(reason!, entry.Fallback) : null;
            done = new ReceiptPayload
            {
                CommandId = entry.M.CommandId, Kind = "undo", Status = result, ReasonCode = reason,
                Message = text + (reason == "NOT_ON_TOP" ? FallbackText(entry.Fallback) : ""),
                DurationMs = entry.Sw.ElapsedMilliseconds, DocumentChanged = docChanged,
                Fallback = fallback,
            };
        }
        DevBuildLog.Write($"v2 undo {entry.M.CommandId} {done.Status} {done.ReasonCode} documentChanged={done.DocumentChanged?.ToString() ?? "null"}: " +
            $"undone [{string.Join(", ", run.Undone)}]" + (run.Stale ? " (after the posted command was stale)" : "") + $": {done.Message}");
        SendReceipt(entry.M, entry.Host, done, true, true);
    }

    // Nothing in Revit reports a posted undo that simply never happens (a
    // modal dialog, for instance). After the timeout the run is flagged; it
    // stays in flight (BUSY) and armed: a late undo is still checked and a
    // wrong one redone.
    private void CheckUndoTimeout()
    {
        PendingUndo? entry;
        lock (_lock) entry = _pendingUndo;
        // A true result only logs: the entry is neither finished nor cleared, so it keeps the
        // _pendingUndo slot.
        if (entry?.Run.CheckTimeout(DateTime.UtcNow, 30000) == true)
            DevBuildLog.Write($"v2 undo {entry.M.CommandId}: Revit did not perform the posted command within " +
                $"{30000} ms; still in flight (BUSY) and armed: a late undo is checked and a wrong one redone");
    }

    /// <summary>
    /// Reacts to a document closing: takes it out of the live state, settles any run watching it,
    /// and drops its tracked units and plan records.
    /// </summary>
    private void OnDocumentClosing(object? sender, DocumentClosingEventArgs e)
    {
        string key;
        // If the key cannot be read, the whole handler is skipped and the tracker is not told.
        try { key = Key(e.Document); }
        catch { return; }
        PendingUndo? entry;
        lock (_lock)
        {
            entry = _pendingUndo;
            // When the closing document is the live one, the live state keeps its host but drops
            // the document.
            if (_liveKey == key) { _liveKey = null; _live = new LiveState { Host = _live.Host, Document = null }; }
        }
        // A queued command's own commit cannot follow the document's closing,
        // so a run watching this document gets the definitive answer here
        // instead of waiting out the long backstop while the document sits
        // closed.
        if (entry?.Run.OnDocumentClosed(key) == true) FinishUndo(entry);
        // The document's tracked undo units are lost for good, and the record
        // of its plans is cleared too, so a reopened model starts unknown.
        _tracker.Close(key);
        // Returns the number of plan records cleared; it is used only for the log line.
        var cleared = _planCreated.ForgetDocument(key);
        DevBuildLog.Write("v2 document closing " + key + ": its undo units are lost for good" +
            (cleared > 0 ? $"; the record of {cleared} plan(s) is cleared (a reopened or restored model starts unknown)" : ""));
    }

    // A saved document: the tracker is told and the save is logged.
    private void OnSaved(Document doc, string how)
    {
        try
        {
            // Reading the key inside the try lets any failure end quietly.
            var key = Key(doc);
            // The tracker decides what a save means for its units; the log line reports whether
            // saving clears its undo model.
            _tracker.Saved(key);
            DevBuildLog.Write($"v2 document {how} {key} (save clears our undo model: {_tracker.SaveClearsHistory}); revision {_tracker.Revision(key)}");
        }
        catch { /* save logging is best-effort */ }
    }

    // A document whose undo history Revit cleared: our units on it are lost
    // (UNDO_LOST) and older snapshot marks are inexact.
    private void OnHistoryCleared(Document doc, string why)
    {
        try
        {
            var key = Key(doc);
            // After this, UndoTargets finds this document's units lost and refuses them with
            // UNDO_LOST.
            _tracker.ClearHistory(key);
            DevBuildLog.Write($"v2 document {why} {key}: Revit cleared its undo history; our units on it are lost (UNDO_LOST), older snapshot marks inexact");
        }
        catch { /* best-effort */ }
    }
}

/*
 * Runs one step of submitted code against a Revit document and turns the outcome into exactly one
 * receipt per command. RunStepOnce opens a transaction group and a transaction, runs the compiled
 * code within a time budget, resolves any requested view, saves moved cameras and commits, leaving
 * the group open for the caller. The caller then picks one ending: CommitStep or SilentStep
 * assimilate the group, while ScopeRefusal, FailedRun, UnobservedStep and RollBackRun report or
 * undo a run that must not stand. The change tracker, the shared event counter, the plan-created
 * ledger and the command ledger under _lock tie these paths together, and every ending path shown
 * passes its receipt to Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DraraNex.Bridge.V2;

/// <summary>
/// The Revit side of version 2 commands: every step runs in one transaction group holding its
/// transaction, and a step that is refused rolls the whole group back.
/// </summary>
public sealed partial class RevitWriteHost
{
    /// <summary>
    /// Takes the step's effect in: saved cameras are noted, the transaction group is assimilated,
    /// the created elements are recorded for the plan and the receipt is finished. A group that
    /// cannot be assimilated is rolled back and reported as failed.
    /// </summary>
    private void CommitStep(UIApplication app, V2Message m, V2Host host, Document doc, string key,
        string label, V2Scope scope, PlanScope.PreRun pre, Func<string, string?> resolve,
        CameraGuard cameras, StepRun run, PlanScope.ChangeSet change, PlanScope.Verdict verdict,
        bool reran, StepExtras x)
    {
        // The run is assumed to have committed: Commit and Group are both set only when
        // RunStepOnce reached its commit, so the null-forgiving reads hold only on that path.
        var commit = run.Commit!;
        var group = run.Group!;
        var notes = run.Notes;
        // The three ledger counts are read before assimilation, while the group is still open, so
        // the receipt is built from the same state whether assimilation later succeeds or fails.
        var ledger = PlanScope.LedgerCounts(_planCreated, key, m.PlanId, scope, pre, change, resolve);
        var erased = ledger.Item1;
        var byCategory = ledger.Item2;
        var earlierPlans = ledger.Item3;
        var (created, createdTruncated) = CreatedUniqueIds(doc, commit.Added);
        var createdPairs = CreatedPairs(doc, commit.Added);
        foreach (var c in run.CameraRecords.Where(r => r.Saved))
            notes.Add($"camera of \"{c.Name}\" ({c.ViewId}) moved and saved");
        var erasureNote = PlanScope.ErasureNote(erased, byCategory);
        // Inserted at index 0 so the erasure note leads the notes, ahead of the camera notes added
        // just above.
        if (erasureNote.Length > 0) notes.Insert(0, erasureNote);
        var changed = Changes(doc, commit, out var changeSummary);
        var kudos = new List<string>();
        // The first entry of the message, for example with reran true and label "Walls": committed
        // as "Walls" (plan step, in scope; checked in a first run, which was rolled back, and run
        // again).
        kudos.Add(
            $"committed as \"{label}\" (plan step, in scope" +
            $"{(reran ? "; checked in a first run, which was rolled back, and run again" : "")})");
        // sum is the same list as kudos, not a copy; later additions extend the kudos list, and
        // the entries are joined with "; " into one message.
        var sum = kudos;
        var advisory = PlanScope.Summary(verdict.Consequences);
        if (advisory.Length > 0) sum.Add(advisory);
        sum.Add(changeSummary.Length == 0 ? "no physical model element changed" : changeSummary);
        var deletedByClass = PlanScope.DeletedByClassNote(verdict.DeletedByClass);
        if (deletedByClass.Length > 0) sum.Add(deletedByClass);
        // The count covers every removed warning, but only the first three texts are quoted,
        // joined with " | ".
        if (run.Failures.Warnings.Count > 0)
            sum.Add(
                $"{run.Failures.Warnings.Count} Revit warning(s) removed: {string.Join(" | ", run.Failures.Warnings.Take(3))}");
        if (x.RestartNote.Length > 0) sum.Add(x.RestartNote);
        if (x.SnapshotNote != null) sum.Add(x.SnapshotNote);
        var message = string.Join("; ", sum);
        // The counts a client can act on next: consequences, erased elements, earlier plans and
        // the ids of the elements the step created.
        var consequences = PlanScope.CountsOf(verdict, reran, x.PlanKnown, x.UnknownPlans) with
        {
            Erased = erased,
            EarlierPlans = earlierPlans,
            CreatedIds = created,
            CreatedTruncated = createdTruncated
        };
        string? assimilateError = null;
        // The tracker is told which command is assimilating for the length of the call;
        // EndAssimilate runs in finally so that window closes even when Assimilate throws.
        _tracker.BeginAssimilate(key, label);
        try
        {
            group.Assimilate();
        }
        catch (Exception assimilateEx)
        {
            assimilateError = assimilateEx.Message;
        }
        finally
        {
            _tracker.EndAssimilate();
        }
        if (assimilateError != null)
        {
            // Not assimilated means rolled back; if even that fails, the receipt says so.
            var restoreNotes = new List<string>();
            // Cameras are put back before the group ends and checked after it, and the result is
            // "rolled back" only if both EndGroup and CamerasBack confirm.
            PutBack(doc, key, cameras, group);
            var undone = EndGroup(group, true, key, label, m.CommandId, true);
            var camsBack = CamerasBack(doc, cameras, restoreNotes);
            // DocumentChanged is false only when the rollback and the cameras are both confirmed;
            // otherwise it is null, meaning the state of the document is unknown.
            Finish(m, host, new ReceiptPayload
            {
                CommandId = m.CommandId,
                Kind = "execute",
                Status = "failed",
                ReasonCode = "INTERNAL",
                Message = CadV2Views.WithNotes(restoreNotes,
                    $"Revit could not assimilate the step's transaction group ({assimilateError}); " +
                    $"{(undone && camsBack ? "rolled back" : "its rollback could not be confirmed; check the model")}"),
                DurationMs = x.Sw.ElapsedMilliseconds,
                Snapshot = x.Snapshot,
                Output = run.Output,
                Screen = x.Compiled.Screen,
                DocumentChanged = undone && camsBack ? false : null
            }, x.Sw, run.Run, x.Compiled, x.Snapshot);
            return;
        }
        // From here the group's changes are in the document, so both branches report success; the
        // catch only changes the wording and drops the consequence counts.
        ReceiptPayload payload;
        try
        {
            group.Dispose();
            // The created (id, unique id) pairs are recorded under the plan, so later steps of
            // that plan can resolve them through LedgerResolver.
            _planCreated.Record(key, m.PlanId, createdPairs);
            // The command ledger is shared state; the label and camera records are attached under
            // _lock so that later undo handling can use them.
            lock (_lock)
            {
                if (_gate.Ledger.TryGet(m.CommandId, out var entry))
                {
                    entry.Label = label;
                    entry.Cameras = run.CameraRecords;
                }
            }
            payload = new ReceiptPayload
            {
                CommandId = m.CommandId,
                Kind = "execute",
                Status = "succeeded",
                ReasonCode = null,
                Message = CadV2Views.WithNotes(notes, message),
                DurationMs = x.Sw.ElapsedMilliseconds,
                Changed = changed,
                Undo = new UndoUnitInfo(commit.UnitId, label, _tracker.IsTop(m.CommandId)),
                Snapshot = x.Snapshot,
                Output = run.Output,
                Screen = x.Compiled.Screen,
                DocumentChanged = true,
                Consequences = consequences
            };
        }
        catch (Exception postEx)
        {
            // Everything is committed; only the report failed, and the receipt still closes the wait.
            DraraNex.Utils.DevBuildLog.Write($"v2 command {m.CommandId}: committed, but the report failed: {postEx}");
            // Undo is reported with IsTop false here because the tracker was not consulted after
            // the failure.
            payload = new ReceiptPayload
            {
                CommandId = m.CommandId,
                Kind = "execute",
                Status = "succeeded",
                ReasonCode = null,
                Message = CadV2Views.WithNotes(notes,
                    $"committed; the host could not finish its report ({postEx.GetType().Name}: {postEx.Message}); {message}"),
                DurationMs = x.Sw.ElapsedMilliseconds,
                Changed = changed,
                Undo = new UndoUnitInfo(commit.UnitId, label, false),
                Snapshot = x.Snapshot,
                Output = run.Output,
                Screen = x.Compiled.Screen,
                DocumentChanged = true
            };
        }
        // One diagnostic line per committed step; the "+" after the created count marks a
        // truncated id list.
        DraraNex.Utils.DevBuildLog.Write(
            $"v2 command {m.CommandId} scope v2 committed{(reran ? " (run 2)" : "")}: " +
            $"consequences {consequences.Modified} modified, {consequences.Deleted} deleted; " +
            $"erased {erased}; earlier plans {earlierPlans.Count}; " +
            $"deleted by class {verdict.DeletedByClass.Total}; " +
            $"created ids {created.Count}{(createdTruncated ? "+" : "")}; strict {verdict.Strict}");
        // A view the step asked to open is activated once the step has succeeded.
        if (run.OpenView != null && payload.Status == "succeeded")
            payload = payload.WithMessage(
                CadV2Views.WithNotes(new[] { RevitViews.Activate(app, run.OpenView.Value) }, payload.Message ?? ""),
                null);
        // Finish receives the receipt and the run details on every ending of a committed step.
        Finish(m, host, payload, x.Sw, run.Run, x.Compiled, x.Snapshot);
    }

    /// <summary>
    /// The one receipt for a step whose change set left the scope: the recorded notes, the counts of
    /// what was changed outside it, and the scope reasons under the set's rules.
    /// </summary>
    private ReceiptPayload ScopeRefusal(V2Message m, IReadOnlyCollection<PlanScope.Finding> offending,
        PlanScope.Verdict verdict, string? lead, bool closed, bool back, StepRun run,
        PlanScope.RefusedRun refused, IReadOnlyList<string> strictReasons, StepExtras x)
    {
        // The offending findings are collapsed into the violation reported to the client;
        // RefusalCounts splits the verdict into the plan counts and the consequences that were
        // allowed.
        var violation = PlanScope.ViolationOf(offending);
        var (plan, killed) = PlanScope.RefusalCounts(verdict, offending, refused, x.PlanKnown, x.UnknownPlans);
        DraraNex.Utils.DevBuildLog.Write(
            $"v2 command {m.CommandId} SCOPE (v2): {PlanScope.DescribeIndependent(offending)}; " +
            $"rolled back={closed}; cameras back={back}");
        // Either the group rollback or the camera put-back was not confirmed, so the refusal
        // becomes an INTERNAL failure with DocumentChanged null and names at most ten changed or
        // deleted ids.
        if (!closed || !back)
        {
            return new ReceiptPayload
            {
                CommandId = m.CommandId,
                Kind = "execute",
                Status = "failed",
                ReasonCode = "INTERNAL",
                Message = CadV2Views.WithNotes(run.Notes,
                    $"the step changed {violation.Count} element(s) outside its scope " +
                    $"({string.Join(", ", violation.Modified.Concat(violation.Deleted).Take(10))}) and " +
                    $"{(!closed ? "the rollback of its transaction group could not be confirmed" : "a moved camera could not be set back")}; " +
                    "check the model"),
                DurationMs = x.Sw.ElapsedMilliseconds,
                Snapshot = x.Snapshot,
                Output = run.Output,
                Screen = x.Compiled.Screen,
                DocumentChanged = null
            };
        }
        var kudos = new List<string>();
        kudos.Add(
            $"rolled back: {lead ?? $"the step's code changed {violation.Count} element(s) outside its scope"} " +
            $"({PlanScope.DescribeIndependent(offending)})");
        var sum = kudos;
        // Only the first two strict-mode reasons are quoted, and only when strict mode is on and
        // at least one reason exists.
        if (verdict.Strict && strictReasons.Count > 0)
            sum.Add("strict mode, so no change outside the scope counts as a consequence (" +
                    string.Join("; ", strictReasons.Take(2)) + ")");
        if (killed.Consequences.Count > 0)
            sum.Add($"{killed.Consequences.Count} consequence(s) of in-scope changes were allowed");
        if (x.RestartNote.Length > 0) sum.Add(x.RestartNote);
        // Here the rollback and the cameras are both confirmed, so the document is reported
        // unchanged and the violation and counts go to the client as data.
        return new ReceiptPayload
        {
            CommandId = m.CommandId,
            Kind = "execute",
            Status = "failed",
            ReasonCode = "SCOPE",
            Message = CadV2Views.WithNotes(run.Notes, string.Join("; ", sum)),
            DurationMs = x.Sw.ElapsedMilliseconds,
            Snapshot = x.Snapshot,
            Output = run.Output,
            Screen = x.Compiled.Screen,
            DocumentChanged = false,
            ScopeViolation = violation,
            Consequences = plan
        };
    }

    /// <summary>
    /// A run that Revit did not commit: a refusal with its own reason, or a runtime error.
    /// </summary>
    private static ReceiptPayload FailedRun(V2Message m, StepRun r, bool? changed,
        StepExtras x, string which)
    {
        // The code itself finished without error, so the failure lies with Revit's commit: the
        // reason is RUNTIME_ERROR, and the message carries the transaction status and the failures
        // the preprocessor collected.
        if (r.Run.Ok)
            return new ReceiptPayload
            {
                CommandId = m.CommandId,
                Kind = "execute",
                Status = "failed",
                ReasonCode = "RUNTIME_ERROR",
                Message = CadV2Views.WithNotes(r.Notes,
                    $"Revit did not commit the transaction ({r.Status}): {r.Failures.Describe()}; rolled back{which}"),
                DurationMs = x.Sw.ElapsedMilliseconds,
                Snapshot = x.Snapshot,
                Output = r.Output,
                Screen = x.Compiled.Screen,
                DocumentChanged = changed
            };
        // The run failed on its own terms, so its reason code is passed through, and its message
        // falls back to that code when no message was given; `which` is appended to both.
        return new ReceiptPayload
        {
            CommandId = m.CommandId,
            Kind = "execute",
            Status = "failed",
            ReasonCode = r.Run.ReasonCode,
            Message = CadV2Views.WithNotes(r.Notes, (r.Run.Message ?? r.Run.ReasonCode) + which),
            DurationMs = x.Sw.ElapsedMilliseconds,
            Snapshot = x.Snapshot,
            Output = r.Run.Text == null ? null : new OutputInfo(null, r.Run.Text, r.Run.TextTruncated),
            Screen = x.Compiled.Screen,
            DocumentChanged = changed
        };
    }

    /// <summary>
    /// The silent run's commit and its receipt. The group is assimilated without judging the step's
    /// changes; moved cameras are checked afterwards, and those saved without a Revit undo step are
    /// left for <c>cad_undo</c> to set back from the host's record.
    /// </summary>
    private void SilentStep(UIApplication app, V2Message m, V2Host host, Document doc, string key,
        string label, CameraGuard cameras, StepRun r, StepExtras x)
    {
        var notes = r.Notes;
        var documentChanged = true;
        var group = r.Group!;
        // The event counter is sampled before assimilation, so a change event raised by
        // assimilating this group shows up as a different count at the check below.
        var eventsAt = Interlocked.Read(ref _events);
        string? assimilateError = null;
        // Dispose sits in the same try as Assimilate, so when assimilation throws the group is not
        // disposed and is ended through EndGroup instead.
        try
        {
            group.Assimilate();
            group.Dispose();
        }
        catch (Exception ex)
        {
            assimilateError = ex.Message;
        }
        if (assimilateError != null)
        {
            DraraNex.Utils.DevBuildLog.Write(
                $"v2 command {m.CommandId}: the silent step's group could not be assimilated: {assimilateError}");
            // The `false` passed here differs from the refusal paths, and documentChanged takes
            // whatever EndGroup reports, so an unconfirmed ending turns DocumentChanged into null.
            documentChanged = EndGroup(group, true, key, label, m.CommandId, false);
        }
        // A changed counter means the document raised change events during assimilation; the note
        // tells the client how cad_undo will treat that.
        if (Interlocked.Read(ref _events) != eventsAt)
            notes.Add(
                "Revit recorded the step's group as an undo step of its own; cad_undo sets the cameras back from the host's record and leaves that step on Revit's stack");
        var restored = cameras.CheckSaved(doc, r.CameraRecords);
        var onCadUndo = restored.Where(c => c.SavedWithoutUndo).ToList();
        foreach (var c in restored.Where(c => c.Saved))
            notes.Add(
                $"camera of \"{c.Name}\" ({c.ViewId}) moved and saved, without a Revit undo step: cad_undo sets it back from the host's record");
        // A camera that was not kept saved gets a session-only note, unless some note already
        // quotes its name; the check is an ordinal text search for the quoted name.
        foreach (var c in restored.Where(c => !c.Saved && !notes.Any(n =>
                     n.Contains($@"""{c.Name}""", StringComparison.Ordinal))))
            notes.Add($"camera of \"{c.Name}\" moved for this session only (Revit did not keep it saved)");
        // For example, one camera saved without an undo step gives "committed; Revit recorded no
        // undo step (plan step)", and no such camera gives the no-change wording.
        var message = (onCadUndo.Count > 0 ? "committed; Revit recorded no undo step" : "committed; Revit recorded no change to the document (no undo step)") +
                      " (plan step)" +
                      (x.RestartNote.Length > 0 ? $"; {x.RestartNote}" : "") +
                      (x.SnapshotNote != null ? $"; {x.SnapshotNote}" : "");
        // Changed is empty and Undo is null because this path records no Revit undo unit;
        // DocumentChanged is true only when some camera was saved without an undo step, and null
        // when the group's ending was not confirmed.
        var payload = new ReceiptPayload
        {
            CommandId = m.CommandId,
            Kind = "execute",
            Status = "succeeded",
            ReasonCode = null,
            Message = CadV2Views.WithNotes(notes, message),
            DurationMs = x.Sw.ElapsedMilliseconds,
            Changed = ChangedSet.Empty(),
            Undo = null,
            Snapshot = x.Snapshot,
            Output = r.Output,
            Screen = x.Compiled.Screen,
            DocumentChanged = documentChanged ? onCadUndo.Count > 0 : null,
            Consequences = new ScopeConsequences { Strict = x.Compiled.Facts.Strict, PlanKnown = x.PlanKnown, UnknownPlans = x.UnknownPlans }
        };
        lock (_lock)
        {
            // The camera records stored here are the checked ones, so cad_undo works from what
            // CheckSaved found rather than what the run saved.
            if (_gate.Ledger.TryGet(m.CommandId, out var entry))
            {
                entry.Label = label;
                entry.Cameras = restored;
            }
        }
        // The view's activation note goes into the same receipt.
        if (r.OpenView != null)
            payload = payload.WithMessage(
                CadV2Views.WithNotes(new[] { RevitViews.Activate(app, r.OpenView.Value) }, payload.Message ?? ""),
                null);
        Finish(m, host, payload, x.Sw, r.Run, x.Compiled, x.Snapshot);
    }

    /// <summary>
    /// A commit that produced no observation of its own transaction's changes: the change set cannot be
    /// trusted, so the run is rolled back and refused rather than reported as a success.
    /// </summary>
    private void UnobservedStep(V2Message m, V2Host host, Document doc, string key,
        string label, CameraGuard cameras, StepRun r, StepExtras x)
    {
        // The group may be null here; PutBack receives it as it is, and a null group counts as
        // undone.
        PutBack(doc, key, cameras, r.Group);
        var undone = r.Group == null || EndGroup(r.Group, true, key, label, m.CommandId, true);
        var camsBack = CamerasBack(doc, cameras, r.Notes);
        // The difference EventsAfter minus EventsBefore is quoted; for example 2 means two change
        // events arrived during the commit, and the tracker took none of them as this command's
        // transaction.
        Finish(m, host, new ReceiptPayload
        {
            CommandId = m.CommandId,
            Kind = "execute",
            Status = "failed",
            ReasonCode = "INTERNAL",
            Message = CadV2Views.WithNotes(r.Notes,
                $"the step's change set was not observed (Revit reported {r.EventsAfter - r.EventsBefore} " +
                "change event(s) during the commit, none of them this command's transaction), " +
                "so its scope cannot be checked; rolled back"),
            DurationMs = x.Sw.ElapsedMilliseconds,
            Snapshot = x.Snapshot,
            Output = r.Output,
            Screen = x.Compiled.Screen,
            DocumentChanged = undone && camsBack ? false : null
        }, x.Sw, r.Run, x.Compiled, x.Snapshot);
    }

    /// <summary>
    /// Undoes a run: cameras not yet set back inside the group are set back, the group is rolled back
    /// and the cameras are checked. Returns whether the rollback and the cameras could be confirmed.
    /// </summary>
    private (bool Rolled, bool Cams) RollBackRun(Document doc, string key, string label,
        V2Message m, CameraGuard cameras, StepRun r, List<string> notes)
    {
        // RunStepOnce already set the cameras back when the run failed inside the transaction;
        // PutBackInside prevents a second put-back.
        if (!r.PutBackInside) PutBack(doc, key, cameras, r.Group);
        // EndGroup is told whether the inner transaction had committed; a null group means nothing
        // was opened, so it counts as rolled back.
        var rolled = r.Group == null || EndGroup(r.Group, true, key, label, m.CommandId,
            r.Status == TransactionStatus.Committed);
        var cams = CamerasBack(doc, cameras, notes);
        return (rolled, cams);
    }

    /// <summary>
    /// One run of one piece of code: a transaction group holding its transaction, the code run within
    /// its budget, a requested view resolved, moved cameras saved, and the transaction committed and
    /// its change set taken from the tracker. A failed run sets the cameras back and rolls back.
    /// </summary>
    private StepRun RunStepOnce(Document doc, UIDocument uidoc, V2Message m, CompileResult compiled, string key,
        string label, CameraGuard cameras, int budgetMs)
    {
        // The StepRun is filled in as the run advances, so a caller can tell from which fields are
        // set how far the run got.
        var r = new StepRun();
        try
        {
            r.Group = new TransactionGroup(doc, label);
            r.Group.Start();
            using (var txn = new Transaction(doc, label))
            {
                // The failure preprocessor collects Revit's warnings and failures for the receipt,
                // and the failures are cleared after a rollback.
                var options = txn.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(r.Failures);
                options.SetClearAfterRollback(true);
                txn.SetFailureHandlingOptions(options);
                txn.Start();
                RunResult run;
                try
                {
                    // The code receives the document and UI document as arguments and runs within
                    // budgetMs; the callback serializes whatever value the code hands over into
                    // r.Json.
                    run = CSharpCompiler.Run(compiled.Image,
                        [doc, uidoc],
                        budgetMs,
                        // The result, serialized as the code hands it over.
                        value =>
                    {
                        (r.Json, r.JsonTruncated) = SerializeResult(value);
                        return;
                    }, compiled.Pdb, RevitLibraryFamilies.Hooks(doc, m.Consents));
                }
                catch (Exception e)
                {
                    // An exception escaping the run becomes a RUNTIME_ERROR result, so the steps
                    // below handle it like any other failed run.
                    run = new RunResult
                    {
                        ReasonCode = "RUNTIME_ERROR",
                        Message = $"{e.GetType().Name}: {e.Message}; rolled back"
                    };
                }
                // A view the code asked to open is resolved before the commit, so an unresolved name
                // rolls the run back.
                if (run.Ok && run.ViewRequests > 0)
                    try
                    {
                        // Resolution happens while the transaction is still open, so a name that
                        // resolves to no view fails the run before anything is committed.
                        r.OpenView = RevitViews.ResolveRequest(doc, run.ViewRequest).Id.Value;
                    }
                    catch (RevitCapture.Refusal refusal)
                    {
                        run = run.Fail("NOT_FOUND", $"open_view: {refusal.Message}; rolled back");
                    }
                // Cameras this run moved are saved while the group is still open.
                if (run.Ok)
                    try
                    {
                        // Camera saving is skipped for a failed run; a failure while saving fails
                        // the whole run.
                        r.CameraRecords = cameras.Save(doc, r.Notes);
                    }
                    catch (Exception saveEx)
                    {
                        run = run.Fail("RUNTIME_ERROR",
                            $"the host could not save the moved cameras " +
                            $"({saveEx.GetType().Name}: {saveEx.Message}); rolled back");
                    }
                // The final result is stored before the branch below, so callers see the reason
                // even when the method returns early.
                r.Run = run;
                if (!run.Ok)
                {
                    // Restore whatever the run moved before rolling back.
                    try
                    {
                        // PutBackInside is set only if SetBack completed, so RollBackRun retries
                        // the put-back after a failure here.
                        cameras.SetBack(doc);
                        r.PutBackInside = true;
                    }
                    catch (Exception cameraEx)
                    {
                        DraraNex.Utils.DevBuildLog.Write($"v2 command {m.CommandId}: camera put-back failed: {cameraEx.Message}");
                    }
                    // Only the transaction is rolled back here; the group stays started in r.Group
                    // and is ended by the caller.
                    if (txn.GetStatus() == TransactionStatus.Started) txn.RollBack();
                    return r;
                }
                // The tracker expects this command's commit, then the commit is counted and taken.
                _tracker.ExpectCommit(key, m.CommandId, label, m.PlanId);
                r.EventsBefore = Interlocked.Read(ref _events);
                r.Status = txn.Commit();
                r.EventsAfter = Interlocked.Read(ref _events);
                r.Commit = _tracker.TakeCommit(m.CommandId);
            }
        }
        catch (Exception e)
        {
            // Reached when opening the group or transaction, or committing, throws; TakeCommit
            // clears any expectation left by ExpectCommit, and its result is discarded.
            r.Run = new RunResult
            {
                ReasonCode = "RUNTIME_ERROR", Message = $"{e.GetType().Name}: {e.Message}; rolled back"
            };
            // r.Commit stays null on this path, so the caller must not treat the run as committed.
            _tracker.TakeCommit(m.CommandId);
        }
        return r;
    }

    /// <summary>
    /// Builds a resolver from unique id to current element id for the elements this key's plans
    /// created; the map is taken once, so elements created or deleted later are not reflected.
    /// </summary>
    private Func<string, string?> LedgerResolver(Document doc, string key)
    {
        var live = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var unique in _planCreated.UniqueIds(key))
            try
            {
                // An element that no longer exists, or whose lookup throws, is left out, and the
                // resolver then returns null for it.
                var e = doc.GetElement(unique);
                if (e != null) live[unique] = S(e.Id.Value);
            }
            catch
            {
            }

        // The resolver captures the dictionary, not the document, so it is cheap to call
        // repeatedly during the ledger counts.
        return uniqueId => live.TryGetValue(uniqueId, out var id) ? id : null;
    }

    /// <summary>
    /// The (id, unique id) pairs of the elements a commit added, read from the document; an element
    /// that cannot be read is left out.
    /// </summary>
    private static List<(string Id, string UniqueId)> CreatedPairs(Document doc, IEnumerable<long> added)
    {
        var pairs = new List<(string, string)>();
        foreach (var raw in added)
            try
            {
                // Elements that cannot be found or have an empty unique id are skipped, so the
                // list can be shorter than added.
                var e = doc.GetElement(new ElementId(raw));
                if (e != null && !string.IsNullOrEmpty(e.UniqueId))
                    pairs.Add((S(raw), e.UniqueId));
            }
            catch
            {
            }

        return pairs;
    }

    /// <summary>
    /// Protected mentions resolved: a mention already numeric is taken as an id, one that names an
    /// element goes to that element's id, one that names no element contributes nothing.
    /// Duplicates collapsed, the order kept.
    /// </summary>
    private static List<string> ResolveIds(Document doc, IReadOnlyList<string> raw)
    {
        var ids = new List<string>();
        foreach (var mention in raw)
        {
            // NumberStyles.Integer also accepts surrounding whitespace and a leading sign, and the
            // mention is kept exactly as written, not normalized.
            if (long.TryParse(mention, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
            {
                ids.Add(mention);
                continue;
            }

            Element? element = null;
            try
            {
                // A mention that is not numeric is looked up as a unique id; a lookup that throws
                // is treated like a mention naming no element.
                element = doc.GetElement(mention);
            }
            catch
            {
            }

            if (element != null) ids.Add(S(element.Id.Value));
        }

        // Distinct keeps the first occurrence, so for ["42", "42", a unique id of element 7] the
        // result is ["42", "7"].
        return ids.Distinct(StringComparer.Ordinal).ToList();
    }
}

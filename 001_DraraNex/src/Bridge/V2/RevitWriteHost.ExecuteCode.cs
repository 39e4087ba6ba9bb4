/*
 * Runs a compiled script against the open Revit document inside one transaction and reports the
 * outcome as a receipt. ExecuteCode checks the callback and may take a snapshot. Plan steps that
 * carry modify plans go to ExecuteStepV2; every other command is run here. For other plan steps,
 * physical elements and scope cameras are indexed first, and the transaction is wrapped in a
 * TransactionGroup, so a committed step can still be rolled back when its change set leaves the
 * allowed scope. CameraGuard records view cameras before the run, so moved cameras can be saved on
 * success or set back on failure. Once the script has run, every path ends in Finish, which clears
 * the per-command state, logs and sends the receipt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DraraNex.Bridge;
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

public sealed partial class RevitWriteHost
{
	/// <summary>
	/// Four outcomes follow the transaction. The first is a failed or uncommitted run. The second
	/// is a silent commit, with no observed diff and no change events. The third is a commit whose
	/// diff was not observed. The fourth is a commit with a diff, which plan steps must pass
	/// through the scope check.
	/// </summary>
	private void ExecuteCode(UIApplication app, V2Message m, V2Host host, CompileResult compiled)
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		// Clears any phase record left by an earlier command, so Finish logs only this command's
		// phases.
		_phases = null;
		// CallbackChecks yields the document, or a status and message that are passed unchanged
		// into the rejection.
		if (CallbackChecks(app, m, host, out var status, out var message) is not Document document)
		{
			Reject(host, m.Id, m.CommandId, "execute", m.Document, m.Host, status, message, true, true);
			return;
		}
		UIDocument activeUIDocument = app.ActiveUIDocument;
		string key = Key(document);
		SnapshotInfo snapshotInfo = null;
		string note = null;
		// The "copy" mode goes ahead as it is. "save_then_copy" needs the model saved first, which
		// the consent allows only inside a plan, so a single action with unsaved changes is
		// refused. Any other mode gets its refusal text from SnapshotRules.
		if (_snapshots.Wanted(m.SnapshotPolicy, m.PlanId))
		{
			SnapshotDocInfo docInfo = DocInfo(document);
			CadV2Envelopes.SnapshotStateInfo snapshotStateInfo = SnapshotRules.State(docInfo, ConsentNow());
			string refusal = snapshotStateInfo.Mode switch
			{
				"copy" => null, 
				"save_then_copy" => (m.PlanId == null) ? "the document has unsaved changes; the consent \"Ludwig may save my model before a plan\" covers plans, not single actions: save it in Revit first, or continue without a snapshot" : null, 
				_ => SnapshotRules.Refusal(snapshotStateInfo), 
			};
			if (refusal != null)
			{
				Reject(host, m.Id, m.CommandId, "execute", m.Document, m.Host, "INTERNAL", $"snapshot failed, nothing ran ({m.SnapshotPolicy}, mode {snapshotStateInfo.Mode}): {refusal}", true, true);
				return;
			}
			try
			{
				// In "save_then_copy" mode the save action is passed in, so the document is saved
				// before it is copied. Mark records the undo tracker's position at the moment of
				// the snapshot.
				SnapshotRecord snapshotRecord = _snapshots.Take(docInfo, snapshotStateInfo.Mode, m.PlanId, m.CommandId, null, (snapshotStateInfo.Mode == "save_then_copy") ? new Action(() => document.Save()) : null, null);
				snapshotRecord.Mark = _tracker.Mark(key);
				snapshotInfo = new SnapshotInfo(snapshotRecord.Id, snapshotRecord.Ms, snapshotRecord.Bytes, snapshotRecord.Mode);
				note = snapshotRecord.Note;
				DevBuildLog.Write("v2 snapshot " + snapshotRecord.Id + ": " + snapshotRecord.Mode + ", " + snapshotRecord.Ms + " ms, " + snapshotRecord.Bytes.ToString(CultureInfo.InvariantCulture) + " bytes -> " + snapshotRecord.Path + ((_snapshots.Pruned.Count > 0) ? $"; pruned {_snapshots.Pruned.Count} file(s)" : ""));
			}
			catch (SnapshotException ex)
			{
				Reject(host, m.Id, m.CommandId, "execute", m.Document, m.Host, "INTERNAL", "snapshot failed, nothing ran (" + m.SnapshotPolicy + "): " + ex.Message, true, true);
				return;
			}
		}
		// ExecuteStepV2 receives the snapshot and stopwatch already started here, so its receipt
		// covers both.
		if (m.PlanId != null && m.Scope is { ModifyPlansPresent: true })
		{
			ExecuteStepV2(app, m, host, compiled, document, activeUIDocument, key, snapshotInfo, note, stopwatch);
			return;
		}
		string label = CadV2.UndoLabel(m.Summary);
		FailureCollector failureCollector = new FailureCollector();
		bool inPlan = m.PlanId != null;
		Dictionary<long, string> before = null;
		HashSet<string> scopeViewCameras = null;
		Func<string, string> resolve = null;
		// Everything for the scope check is collected before the script runs. Deleted elements can
		// no longer be looked up afterwards, so their categories come from this earlier index.
		if (inPlan)
		{
			try
			{
				before = PhysicalIndex(document);
				scopeViewCameras = ViewCameras(document, m.Scope.Ids);
				resolve = LedgerResolver(document, key);
			}
			catch (Exception ex)
			{
				// The snapshot already exists at this point, so the rejection still reports it.
				Reject(host, m.Id, m.CommandId, "execute", m.Document, m.Host, "INTERNAL", "the scope index could not be built, nothing ran: " + ex.Message, true, true, snapshotInfo);
				return;
			}
		}
		CameraGuard cameraGuard;
		try
		{
			// Cameras are recorded before any change, so a failure here rejects with nothing run.
			cameraGuard = CameraGuard.Take(document);
		}
		catch (Exception ex)
		{
			Reject(host, m.Id, m.CommandId, "execute", m.Document, m.Host, "INTERNAL", "the views' cameras could not be read, nothing ran: " + ex.Message, true, true, snapshotInfo);
			return;
		}
		List<string> notes = new List<string>();
		List<CadV2Views.CameraRecord> keep = new List<CadV2Views.CameraRecord>();
		long? viewTarget = null;
		JsonNode json = null;
		bool jsonTruncated = false;
		RunResult run;
		// The status stays Uninitialized unless Commit is reached. Exceptions and rollbacks
		// therefore fall into the failure branch below.
		TransactionStatus transactionStatus = TransactionStatus.Uninitialized;
		UndoTracker.Commit commitDiff = null;
		TransactionGroup transactionGroup = null;
		long eventsBefore = 0L;
		long eventsAfter = 0L;
		bool camerasSetBack = false;
		// Marks the command as in progress; Finish clears it.
		_inCommand = m.CommandId;
		try
		{
			// The group is opened before the transaction. This lets a committed plan step be
			// rolled back as a whole if it breaks its scope.
			if (inPlan)
			{
				transactionGroup = new TransactionGroup(document, label);
				transactionGroup.Start();
			}
			using (Transaction transaction = new Transaction(document, label))
			{
				// The collector gathers Revit failures for the receipt text. Clearing after
				// rollback keeps them from lingering on the document.
				FailureHandlingOptions options = transaction.GetFailureHandlingOptions();
				options.SetFailuresPreprocessor(failureCollector);
				options.SetClearAfterRollback(true);
				transaction.SetFailureHandlingOptions(options);
				transaction.Start();
				try
				{
					// The script receives the document and the UI document, runs under the
					// command's time budget, and has its returned value serialized through the
					// callback. Exceptions thrown by Run become a RUNTIME_ERROR result.
					run = CSharpCompiler.Run(compiled.Image, new object[] { document, activeUIDocument }, m.TimeBudgetMs, value =>
					{
						(json, jsonTruncated) = SerializeResult(value);
					}, compiled.Pdb, RevitLibraryFamilies.Hooks(document, m.Consents));
				}
				catch (Exception ex)
				{
					run = new RunResult
					{
						ReasonCode = "RUNTIME_ERROR",
						Message = ex.GetType().Name + ": " + ex.Message + "; rolled back"
					};
				}
				// Requested views are resolved while the transaction is still open. A missing view
				// fails the run, so nothing is committed.
				if (run.Ok && run.ViewRequests > 0)
				{
					try
					{
						viewTarget = RevitViews.ResolveRequest(document, run.ViewRequest).Id.Value;
					}
					catch (RevitCapture.Refusal ex)
					{
						run = run.Fail("NOT_FOUND", "open_view: " + ex.Message + "; rolled back");
					}
				}
				// Moved cameras are saved inside the transaction, so the saves commit with the
				// script's changes. A failure here turns the run into a failure.
				if (run.Ok)
				{
					try
					{
						keep = cameraGuard.Save(document, notes);
					}
					catch (Exception ex)
					{
						run = run.Fail("RUNTIME_ERROR", $"the host could not save the moved cameras ({ex.GetType().Name}: {ex.Message}); rolled back");
					}
				}
				// On failure the cameras are set back first, and camerasSetBack stops PutBack from
				// repeating this later. Rollback happens only if the transaction is still Started.
				if (!run.Ok)
				{
					try
					{
						cameraGuard.SetBack(document);
						camerasSetBack = true;
					}
					catch (Exception ex)
					{
						DevBuildLog.Write("v2 command " + m.CommandId + ": camera put-back failed: " + ex.Message);
					}
					if (transaction.GetStatus() == TransactionStatus.Started)
					{
						transaction.RollBack();
					}
				}
				else
				{
					// ExpectCommit is called before Commit so the tracker can attribute the commit
					// to this command. TakeCommit then returns the observed diff, or null when
					// none was seen. The event counter is read on both sides of Commit.
					_tracker.ExpectCommit(key, m.CommandId, label, m.PlanId);
					eventsBefore = Interlocked.Read(ref _events);
					transactionStatus = transaction.Commit();
					eventsAfter = Interlocked.Read(ref _events);
					commitDiff = _tracker.TakeCommit(m.CommandId);
				}
			}
		}
		catch (Exception ex)
		{
			run = new RunResult
			{
				ReasonCode = "RUNTIME_ERROR",
				Message = ex.GetType().Name + ": " + ex.Message + "; rolled back"
			};
			// An exception that escapes the transaction block ends the run as a failure. The
			// tracker's pending commit entry for this command is taken and its result ignored.
			_tracker.TakeCommit(m.CommandId);
		}
		OutputInfo output = new OutputInfo(json, run.Text, jsonTruncated || run.TextTruncated);
		// Silent means Revit committed but neither a diff nor any change event was seen.
		bool silent = transactionStatus == TransactionStatus.Committed && commitDiff == null && eventsAfter == eventsBefore;
		ReceiptPayload payload;
		// DocumentChanged is false only when the group rollback and the camera restore are both
		// confirmed; otherwise it is null, meaning unknown. An Ok run that was not committed means
		// Revit refused the commit, and the failure collector explains why.
		if (!run.Ok || transactionStatus != TransactionStatus.Committed)
		{
			if (!camerasSetBack)
			{
				PutBack(document, key, cameraGuard, transactionGroup);
			}
			bool groupEnded = transactionGroup == null || EndGroup(transactionGroup, true, key, label, m.CommandId, transactionStatus == TransactionStatus.Committed);
			bool camerasBack = CamerasBack(document, cameraGuard, notes);
			bool? documentChanged = (groupEnded && camerasBack) ? false : null;
			if (run.Ok)
			{
				payload = new ReceiptPayload
				{
					CommandId = m.CommandId,
					Kind = "execute",
					Status = "failed",
					ReasonCode = "RUNTIME_ERROR",
					Message = CadV2Views.WithNotes(notes, $"Revit did not commit the transaction ({transactionStatus}): {failureCollector.Describe()}; rolled back"),
					DurationMs = stopwatch.ElapsedMilliseconds,
					Snapshot = snapshotInfo,
					Output = output,
					Screen = compiled.Screen,
					DocumentChanged = documentChanged
				};
			}
			else
			{
				payload = new ReceiptPayload
				{
					CommandId = m.CommandId,
					Kind = "execute",
					Status = "failed",
					ReasonCode = run.ReasonCode,
					Message = CadV2Views.WithNotes(notes, run.Message ?? run.ReasonCode),
					DurationMs = stopwatch.ElapsedMilliseconds,
					Snapshot = snapshotInfo,
					Output = (run.Text == null) ? null : new OutputInfo(null, run.Text, run.TextTruncated),
					Screen = compiled.Screen,
					DocumentChanged = documentChanged
				};
			}
		}
		else if (silent)
		{
			// A silent plan step has its group assimilated and disposed. If that throws, EndGroup
			// rolls the group back and groupDone reports whether that was confirmed.
			bool groupDone = true;
			if (transactionGroup != null)
			{
				long eventsAtGroup = Interlocked.Read(ref _events);
				string assimilateError = null;
				try
				{
					transactionGroup.Assimilate();
					transactionGroup.Dispose();
				}
				catch (Exception ex)
				{
					assimilateError = ex.Message;
				}
				if (assimilateError != null)
				{
					DevBuildLog.Write("v2 command " + m.CommandId + ": the silent step's group could not be assimilated: " + assimilateError);
					groupDone = EndGroup(transactionGroup, true, key, label, m.CommandId, false);
				}
				if (Interlocked.Read(ref _events) != eventsAtGroup)
				{
					notes.Add("Revit recorded the step's group as an undo step of its own; cad_undo sets the cameras back from the host's record and leaves that step on Revit's stack");
				}
			}
			// Camera records are checked again after the commit. Those saved without an undo step
			// are the only reason a silent commit still counts as a document change.
			keep = cameraGuard.CheckSaved(document, keep);
			List<CadV2Views.CameraRecord> savedWithoutUndo = keep.Where(r => r.SavedWithoutUndo).ToList();
			foreach (CadV2Views.CameraRecord camera in keep.Where(r => r.Saved))
			{
				notes.Add($"camera of \"{camera.Name}\" ({camera.ViewId}) moved and saved, without a Revit undo step: cad_undo sets it back from the host's record");
			}
			// A camera that did not stay saved gets a session-only note, unless an earlier note
			// already names it.
			foreach (CadV2Views.CameraRecord camera in keep.Where(r => !r.Saved && !notes.Any(n => n.Contains("\"" + r.Name + "\"", StringComparison.Ordinal))))
			{
				notes.Add("camera of \"" + camera.Name + "\" moved for this session only (Revit did not keep it saved)");
			}
			string noChangeMessage = ((savedWithoutUndo.Count > 0) ? "committed; Revit recorded no undo step" : "committed; Revit recorded no change to the document (no undo step)") + ((transactionGroup != null) ? " (plan step)" : "") + ((note != null) ? ("; " + note) : "");
			payload = new ReceiptPayload
			{
				CommandId = m.CommandId,
				Kind = "execute",
				Status = "succeeded",
				ReasonCode = null,
				Message = CadV2Views.WithNotes(notes, noChangeMessage),
				DurationMs = stopwatch.ElapsedMilliseconds,
				Changed = ChangedSet.Empty(),
				Undo = null,
				Snapshot = snapshotInfo,
				Output = output,
				Screen = compiled.Screen,
				DocumentChanged = groupDone ? savedWithoutUndo.Count > 0 : null
			};
			// The ledger entry is updated under _lock with the label and kept cameras, so a later
			// undo can set those cameras back.
			lock (_lock)
			{
				if (_gate.Ledger.TryGet(m.CommandId, out var entry))
				{
					entry.Label = label;
					entry.Cameras = keep;
				}
			}
		}
		else if (commitDiff == null)
		{
			// Change events did happen, but none belonged to this transaction. A plan step cannot
			// be checked against its scope, so its group is rolled back. A single action is
			// accepted with an empty change set and an undo unit that has no id.
			if (transactionGroup != null)
			{
				PutBack(document, key, cameraGuard, transactionGroup);
				bool groupEnded = EndGroup(transactionGroup, true, key, label, m.CommandId, true);
				bool camerasBack = CamerasBack(document, cameraGuard, notes);
				payload = new ReceiptPayload
				{
					CommandId = m.CommandId,
					Kind = "execute",
					Status = "failed",
					ReasonCode = "INTERNAL",
					Message = CadV2Views.WithNotes(notes, $"the step's change set was not observed (Revit reported {eventsAfter - eventsBefore} change event(s) during the commit, none of them this command's transaction), so its scope cannot be checked; rolled back"),
					DurationMs = stopwatch.ElapsedMilliseconds,
					Snapshot = snapshotInfo,
					Output = output,
					Screen = compiled.Screen,
					DocumentChanged = (groupEnded && camerasBack) ? false : null
				};
			}
			else
			{
				foreach (CadV2Views.CameraRecord camera in keep.Where(r => r.Saved))
				{
					notes.Add($"camera of \"{camera.Name}\" ({camera.ViewId}) moved and saved");
				}
				// Reports the warning count plus the text of at most the first three warnings.
				string warnings = (failureCollector.Warnings.Count == 0) ? "" : $"; {failureCollector.Warnings.Count} Revit warning(s) removed: {string.Join(" | ", failureCollector.Warnings.Take(3))}";
				payload = new ReceiptPayload
				{
					CommandId = m.CommandId,
					Kind = "execute",
					Status = "succeeded",
					ReasonCode = null,
					Message = CadV2Views.WithNotes(notes, "committed as \"" + label + "\"; change set not observed" + warnings + ((note != null) ? ("; " + note) : "")),
					DurationMs = stopwatch.ElapsedMilliseconds,
					Changed = ChangedSet.Empty(),
					Undo = new UndoUnitInfo(null, label, false),
					Snapshot = snapshotInfo,
					Output = output,
					Screen = compiled.Screen,
					DocumentChanged = true
				};
				lock (_lock)
				{
					if (_gate.Ledger.TryGet(m.CommandId, out var entry))
					{
						entry.Label = label;
						entry.Cameras = keep;
					}
				}
			}
		}
		else
		{
			ScopeViolation scopeViolation = null;
			if (transactionGroup != null)
			{
				// Modified ids are kept only when they are physical elements, each with its
				// category. Deleted ids are kept only when they appear in the index taken before
				// the run. For example, a deleted id that was not in that index is ignored.
				List<string> created = commitDiff.Added.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToList();
				List<PlanScope.Changed> modified = (from c in commitDiff.Modified.Select(id =>
					{
						if (!Physical(document, id, out var category))
						{
							return default(PlanScope.Changed?);
						}
						return new PlanScope.Changed(id.ToString(CultureInfo.InvariantCulture), category);
					})
					where c.HasValue
					select c.Value).ToList();
				List<PlanScope.Changed> deleted = (from id in commitDiff.Deleted
					where before.ContainsKey(id)
					select new PlanScope.Changed(id.ToString(CultureInfo.InvariantCulture), before[id])).ToList();
				// Allowed ids combine elements created earlier in the same plan, the declared
				// scope, elements created in this step, ledger-resolved ids and the cameras of
				// scope views.
				HashSet<string> allowed = PlanScope.AllowedIds(_planCreated, key, m.PlanId, m.Scope, created, resolve, scopeViewCameras);
				scopeViolation = PlanScope.Check(modified, deleted, allowed, m.Scope.Categories);
				// The reason is SCOPE only when both the rollback and the camera restore are
				// confirmed. Otherwise it is INTERNAL, and the message lists up to ten offending
				// ids and asks for the model to be checked.
				if (scopeViolation != null)
				{
					PutBack(document, key, cameraGuard, transactionGroup);
					bool groupEnded = EndGroup(transactionGroup, true, key, label, m.CommandId, true);
					bool camerasBack = CamerasBack(document, cameraGuard, notes);
					DevBuildLog.Write($"v2 command {m.CommandId} SCOPE: modified [{string.Join(", ", scopeViolation.Modified.Take(10))}] deleted [{string.Join(", ", scopeViolation.Deleted.Take(10))}] outside the step's scope; group rolled back={groupEnded}; cameras back={camerasBack}");
					payload = new ReceiptPayload
					{
						CommandId = m.CommandId,
						Kind = "execute",
						Status = "failed",
						ReasonCode = ((groupEnded && camerasBack) ? "SCOPE" : "INTERNAL"),
						Message = CadV2Views.WithNotes(notes, (groupEnded && camerasBack) ? $"rolled back: the step changed {scopeViolation.Count} element(s) outside its scope" : string.Concat("the step changed ", scopeViolation.Count.ToString(CultureInfo.InvariantCulture), " element(s) outside its scope (", string.Join(", ", scopeViolation.Modified.Concat(scopeViolation.Deleted).Take(10)), ") and ", (!groupEnded) ? "the rollback of its transaction group could not be confirmed" : "a moved camera could not be set back", "; check the model")),
						DurationMs = stopwatch.ElapsedMilliseconds,
						Snapshot = snapshotInfo,
						Output = output,
						Screen = compiled.Screen,
						DocumentChanged = (groupEnded && camerasBack) ? false : null,
						ScopeViolation = ((groupEnded && camerasBack) ? scopeViolation : null)
					};
					Finish(m, host, payload, stopwatch, run, compiled, snapshotInfo);
					return;
				}
				// Created pairs are read before the group is assimilated. They are recorded for
				// the plan only after assimilation succeeds, so a later step of the same plan may
				// touch them.
				List<(string, string)> createdPairs = CreatedPairs(document, commitDiff.Added);
				string assimilated = null;
				// EndAssimilate runs in finally, so the tracker leaves assimilation mode even when
				// Assimilate throws.
				_tracker.BeginAssimilate(key, label);
				try
				{
					transactionGroup.Assimilate();
				}
				catch (Exception ex)
				{
					assimilated = ex.Message;
				}
				finally
				{
					_tracker.EndAssimilate();
				}
				if (assimilated != null)
				{
					PutBack(document, key, cameraGuard, transactionGroup);
					bool groupEnded = EndGroup(transactionGroup, true, key, label, m.CommandId, true);
					bool camerasBack = CamerasBack(document, cameraGuard, notes);
					payload = new ReceiptPayload
					{
						CommandId = m.CommandId,
						Kind = "execute",
						Status = "failed",
						ReasonCode = "INTERNAL",
						Message = CadV2Views.WithNotes(notes, "Revit could not assimilate the step's transaction group (" + assimilated + "); rolled back"),
						DurationMs = stopwatch.ElapsedMilliseconds,
						Snapshot = snapshotInfo,
						Output = output,
						Screen = compiled.Screen,
						DocumentChanged = (groupEnded && camerasBack) ? false : null
					};
					Finish(m, host, payload, stopwatch, run, compiled, snapshotInfo);
					return;
				}
				transactionGroup.Dispose();
				_planCreated.Record(key, m.PlanId, createdPairs);
			}
			foreach (CadV2Views.CameraRecord camera in keep.Where(r => r.Saved))
			{
				notes.Add($"camera of \"{camera.Name}\" ({camera.ViewId}) moved and saved");
			}
			// Changes builds the changed set and its summary text. An empty summary means that no
			// physical element changed.
			ChangedSet changed = Changes(document, commitDiff, out string detail);
			string changedText = ((detail.Length != 0) ? detail : "no physical model element changed");
			string warnings = ((failureCollector.Warnings.Count == 0) ? "" : $"; {failureCollector.Warnings.Count} Revit warning(s) removed: {string.Join(" | ", failureCollector.Warnings.Take(3))}");
			payload = new ReceiptPayload
			{
				CommandId = m.CommandId,
				Kind = "execute",
				Status = "succeeded",
				ReasonCode = null,
				Message = CadV2Views.WithNotes(notes, "committed as \"" + label + "\"" + ((transactionGroup != null) ? " (plan step, in scope)" : "") + "; " + changedText + warnings + ((note != null) ? ("; " + note) : "")),
				DurationMs = stopwatch.ElapsedMilliseconds,
				Changed = changed,
				Undo = new UndoUnitInfo(commitDiff.UnitId, label, _tracker.IsTop(m.CommandId)),
				Snapshot = snapshotInfo,
				Output = output,
				Screen = compiled.Screen,
				DocumentChanged = true
			};
			lock (_lock)
			{
				if (_gate.Ledger.TryGet(m.CommandId, out var entry))
				{
					entry.Label = label;
					entry.Cameras = keep;
				}
			}
		}
		// The requested view is activated only after a successful step, and its note is added to
		// the message.
		if (viewTarget.HasValue && payload.Status == "succeeded")
		{
			payload = payload.WithMessage(CadV2Views.WithNotes(new[] { RevitViews.Activate(app, viewTarget.Value) }, payload.Message ?? ""), null);
		}
		Finish(m, host, payload, stopwatch, run, compiled, snapshotInfo);
	}

	/// <summary>
	/// Returns at once when no camera moved. If setting them back raised change events while the
	/// group is still open, the host's own put-back entry is discarded from the tracker. Errors
	/// here are only logged.
	/// </summary>
	private void PutBack(Document doc, string key, CameraGuard cameras, TransactionGroup group)
	{
		try
		{
			if (cameras.Moved(doc).Count == 0)
			{
				return;
			}
			long value = Interlocked.Read(ref _events);
			cameras.SetBack(doc);
			if (Interlocked.Read(ref _events) != value && group != null && group.GetStatus() == TransactionStatus.Started)
			{
				_tracker.DiscardOwn(key, "Interstitial AI: camera put back", null);
			}
		}
		catch (Exception ex)
		{
			DevBuildLog.Write("v2 camera put-back failed: " + ex.Message);
		}
	}

	/// <summary>
	/// Returns true only when every recorded camera is back in place. Otherwise it notes up to four
	/// view names; a failed check also counts as not back.
	/// </summary>
	private static bool CamerasBack(Document doc, CameraGuard cameras, List<string> notes)
	{
		List<string> notBack;
		try
		{
			notBack = cameras.NotBack(doc);
		}
		catch (Exception ex)
		{
			notes.Add("the views' cameras could not be checked: " + ex.Message);
			return false;
		}
		if (notBack.Count == 0)
		{
			return true;
		}
		notes.Add("the camera of " + string.Join(", ", notBack.Take(4).Select(n => "\"" + n + "\"")) + " could not be set back; check the view");
		return false;
	}

	/// <summary>
	/// Only ids that parse as view ids of non-template views contribute, and the rest are ignored.
	/// Each dependent camera id is added as an invariant decimal string, matching the string ids
	/// used by the scope check.
	/// </summary>
	private static HashSet<string> ViewCameras(Document doc, IReadOnlyList<string> ids)
	{
		HashSet<string> cameraIds = new HashSet<string>(StringComparer.Ordinal);
		ElementCategoryFilter filter = new ElementCategoryFilter(BuiltInCategory.OST_Cameras);
		foreach (string id in ids)
		{
			if (CadV2Views.TryViewId(id, out var viewId) && doc.GetElement(new ElementId(viewId)) is View view && !view.IsTemplate)
			{
				foreach (ElementId dependentId in view.GetDependentElements(filter))
				{
					cameraIds.Add(dependentId.Value.ToString(CultureInfo.InvariantCulture));
				}
			}
		}
		return cameraIds;
	}

	/// <summary>
	/// Clears _inCommand, logs the phase line once if phases were recorded, logs a summary line and
	/// sends the receipt.
	/// </summary>
	private void Finish(V2Message m, V2Host host, ReceiptPayload payload, Stopwatch sw, RunResult run, CompileResult compiled, SnapshotInfo snapshot)
	{
		_inCommand = null;
		if (_phases != null)
		{
			DevBuildLog.Write("v2 command " + m.CommandId + " " + _phases.Line(payload.Status, payload.ReasonCode, sw.ElapsedMilliseconds, m.TimeBudgetMs));
			_phases = null;
		}
		string snapshotText = (snapshot != null) ? $", snapshot {snapshot.Id} {snapshot.Ms} ms {snapshot.Bytes} bytes" : "";
		string documentChanged = payload.DocumentChanged?.ToString() ?? "null";
		DevBuildLog.Write($"v2 command {m.CommandId} {payload.Status} {payload.ReasonCode} in {payload.DurationMs} ms (run {run.ElapsedMs} ms, compile {compiled.CompileMs} ms){snapshotText} documentChanged={documentChanged}: {payload.Message}");
		SendReceipt(m, host, payload, true, true, null, null);
	}
}

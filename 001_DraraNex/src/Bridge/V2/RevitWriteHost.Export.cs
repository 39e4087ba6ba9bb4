/*
 * Exports the open model in slices on the UI thread and runs a single plan step under its scope
 * check. ExportSlice wraps ExportSliceCore and uses the job's Handed flag to decide who answers a
 * throw. Once a receipt, a posted next slice or the background task has taken over, a throw only
 * logs. A finished walk hands its writer to a background task, which writes the manifest, sends
 * the content and posts the receipt back through the pane's dispatcher. ExecuteStepV2 builds the
 * scope index, runs the step, reads back and classifies what changed, and then refuses, commits,
 * or rolls back and runs again to confirm pending consequences. The _inCommand, _phases,
 * _planCreated and _tracker fields are state shared with the rest of the class.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DraraNex.Export;
using DraraNex.Utils;
using Document = Autodesk.Revit.DB.Document;

namespace DraraNex.Bridge.V2;

// The export_model side of the write pump, and plan execution under the
// scope rule.
//
// Collecting and tessellating run on the main thread one slice per
// dispatcher turn. After a slice that yields, the next one is posted at
// Background priority so the pane keeps servicing between slices. The wire
// write and the manifest run on a background task.
//
// A plan step runs in its own transactions (RunStepOnce). What it changed is
// read back by element identity (ReadChange) and classified against the
// plan's scope (PlanScope.Classify). A change outside the scope rolls the
// step back and the receipt declines; pending consequences are confirmed by
// a second run before the step is committed.
partial class RevitWriteHost
{
    // One export_model command, from enqueue to receipt.
    sealed class ExportJob
    {
        /// <summary>
        /// Read for every receipt duration and timing log line, across dispatcher turns and into
        /// the background task, so it keeps counting for the whole command.
        /// </summary>
        public Stopwatch Clock = null!;
        public V2Message M = null!;
        public V2Host Host = null!;
        public Document Doc = null!;
        public UIDocument UiDoc = null!;
        /// <summary>
        /// The same key is passed to the tracker's revision lookup and to the manifest write.
        /// </summary>
        public string Key = null!;
        /// <summary>
        /// Used in this file only in a log line, and then only through CadV2Export.SafeUrl.
        /// </summary>
        public Uri Url = null!;
        public SnapshotRecord? Snapshot;
        /// <summary>
        /// Holds the walk state and the writer that receives the geometry; the writer outlives the
        /// slices and is disposed on the background task.
        /// </summary>
        public RevitModelExport Walk = null!;
        /// <summary>
        /// Decides the step for each slice and accumulates the per-phase timings that are logged
        /// after the send.
        /// </summary>
        public ExportSlicer Slicer = null!;
        /// <summary>The 3D view walked, its name for the log lines, and Revit's version.</summary>
        public View View = null!;
        public string ViewName = null!;
        public string AppVersion = null!;
        /// <summary>
        /// Keeps the collect log line to one write across all slices of the job.
        /// </summary>
        public bool CollectLogged;
        /// <summary>
        /// Set once something else owns the receipt: a sent failure receipt, a posted next slice or
        /// the background task; ExportSlice reads it after a throw.
        /// </summary>
        public bool Handed;
        /// <summary>
        /// Appended as-is to the failure and walk log lines.
        /// </summary>
        public string What = "";
    }

    // Runs one slice. A throw before the handoff answers the command with a
    // failure receipt; after the handoff the background task owns the
    // receipt.
    void ExportSlice(ExportJob job)
    {
        // Reset at the start of each slice: the slice that posted this one set it, and this slice
        // now owns the receipt until it hands it on again.
        job.Handed = false;
        try
        {
            ExportSliceCore(job);
        }
        catch (Exception ex)
        {
            DevBuildLog.Write($"v2 export_model {job.M.CommandId}: a slice failed ({ex.GetType().Name}: {ex.Message}){(job.Handed ? " after it handed the command on" : "")}");
            // The command was handed on: its receipt is already on the way.
            if (job.Handed)
            {
                return;
            }
            job.Handed = true;
            // The receipt is built from the exception and the job's clock, so its duration covers
            // the whole command, not just this slice.
            SendReceipt(job.M, job.Host, CadV2Export.FailedBy(job.M.CommandId, ex, job.M.MaxBytes, job.Clock.ElapsedMilliseconds), true, true);
        }
    }

    /// <summary>
    /// Ends in one of three ways: a failure receipt, a post of the next slice at Background
    /// priority, or a handoff of the finished export to a background task.
    /// </summary>
    void ExportSliceCore(ExportJob job)
    {
        var m = job.M;
        string commandId = m.CommandId;

        // The tracker's revision for this key is read only while the document and the walk's
        // sources are valid; otherwise BeginSlice is told the sources are gone and gets no
        // revision.
        bool sourcesValid = job.Doc.IsValidObject && job.Walk.SourcesValid();
        ExportStep step = job.Slicer.BeginSlice(sourcesValid, sourcesValid ? _tracker.Revision(job.Key) : null);
        Exception? fault = null;
        // Marks the command as active only while the walk runs; the finally clears it even when
        // Run throws.
        _inCommand = commandId;
        try
        {
            // Run is called only when BeginSlice reports collecting; any other step goes straight
            // to the classification below.
            if (step == ExportStep.Collecting)
            {
                step = job.Slicer.Run(job.Walk);
            }
        }
        catch (Exception ex)
        {
            // The throw is kept rather than rethrown, so it becomes a FailedBy receipt stamped
            // with the same time as the other failures.
            fault = ex;
        }
        finally
        {
            // Do not leak the export command into the heartbeat tally.
            _inCommand = null;
        }

        // The collect line is written once, when the walk has finished.
        if (!job.CollectLogged && job.Walk.Collected)
        {
            job.CollectLogged = true;
            DevBuildLog.Write($"v2 export_model {commandId}: collected {job.Walk.Count} element(s) ({job.Walk.Links} link(s)) by {job.Clock.ElapsedMilliseconds} ms, slice {job.Slicer.Slices}");
        }

        // Read on each slice; a missing pane or dispatcher becomes a failure when the slice has to
        // yield or hand the finished walk on, since both post back through it.
        Dispatcher? dispatcher = ((DispatcherObject)_pane)?.Dispatcher;

        // Stamps every failure receipt. Later it is subtracted from the final clock reading to
        // time the manifest, write and dispose phase.
        long beforeMs = job.Clock.ElapsedMilliseconds;

        // A caught fault wins over any step. Changed, unlike the other step failures, leaves
        // documentChanged unset. Finished fails with zero triangles, and Finished and Yield fail
        // without a dispatcher. A null result lets the slice yield or hand off.
        ReceiptPayload? failure
            = fault != null ? CadV2Export.FailedBy(commandId, fault, job.M.MaxBytes, beforeMs)
            : step switch
            {
                ExportStep.Changed => CadV2Export.Failed(commandId, "INTERNAL", "The model changed while it was being sent. Try again.", beforeMs),
                ExportStep.TimeBudget => CadV2Export.Failed(commandId, "TIME_BUDGET", CadV2Export.TimeBudgetMessage(job.M.TimeBudgetMs), beforeMs, documentChanged: false),
                ExportStep.TooSlow => CadV2Export.Failed(commandId, "TIME_BUDGET", "One element is too large to send. Hide it and try again.", beforeMs, documentChanged: false),
                ExportStep.TooLarge => CadV2Export.Failed(commandId, "INVALID_REQUEST", CadV2Export.TooLargeMessage(job.M.MaxBytes), beforeMs, documentChanged: false),
                ExportStep.Finished when job.Walk.Writer.TriangleCount == 0 => CadV2Export.Failed(commandId, "NOT_FOUND", "There is no 3D geometry to send in this view.", beforeMs, documentChanged: false),
                ExportStep.Yield or ExportStep.Finished when dispatcher == null => CadV2Export.Failed(commandId, "INTERNAL", "the export stopped: the Interstitial AI pane is gone", beforeMs, documentChanged: false),
                _ => null,
            };
        if (failure != null)
        {
            DevBuildLog.Write($"v2 export_model {commandId} failed {failure.ReasonCode} in {beforeMs} ms: {failure.Message}; {job.What}");
            // Marked before SendReceipt, so a throw from the send is not answered a second time by
            // ExportSlice.
            job.Handed = true;
            SendReceipt(m, job.Host, failure, true, true);
            return;
        }

        if (step == ExportStep.Yield)
        {
            // Out of time for this turn: the next slice runs on a later
            // dispatcher turn, after any UI work queued at higher priority.
            job.Handed = true;
            dispatcher!.BeginInvoke(DispatcherPriority.Background, new Action(() => ExportSlice(job)));
            return;
        }

        // Falls back to the title when the project name is absent.
        Document doc = job.Doc;
        string? projectName = null;
        // Any read failure except out-of-memory is swallowed and falls through to the title; a
        // blank title leaves the name null.
        try { projectName = doc.ProjectInformation?.Name; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        if (string.IsNullOrWhiteSpace(projectName))
        {
            projectName = string.IsNullOrWhiteSpace(doc.Title) ? null : doc.Title;
        }
        // Unlike the project name, the file name is always derived from the title.
        string fileName = CadV2Export.FileName(doc.Title);
        string pluginVersion = typeof(RevitWriteHost).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

        // Geo is captured on the main thread.
        var geo = RevitModelExport.Geo(doc);

        var writer = job.Walk.Writer;
        string what = job.What;
        DevBuildLog.Write($"v2 export_model {commandId}: walked in {beforeMs} ms ({what}); building and PUT to {CadV2Export.SafeUrl(job.Url)} off the UI thread");
        // From here on the background task owns the bytes and the receipt.
        job.Handed = true;

        // The wire write and the manifest run off the UI thread; the receipt
        // is posted back to the UI dispatcher.
        Task.Run(async () =>
        {
            // The report takes its own clock reading; the send call below receives a later one.
            var report = new ModelExportReport
            {
                CommandId = commandId,
                Kind = ModelExportReport.Kinds.Export,
                FilePath = job.Host.ExportPath,
                UploadUrl = job.Url,
                TriangleCount = (uint)writer.TriangleCount,
                IsWatertight = true,
                Warnings = job.Walk.Warnings(),
                Promoted = true,
                ProjectName = projectName,
                FileName = fileName,
                PluginVersion = pluginVersion,
                DurationMs = job.Clock.ElapsedMilliseconds,
            };
            // Set either to the send's own result or to a FailedBy receipt; both paths end in the
            // same dispatcher post.
            ReceiptPayload verified;
            try
            {
                // Awaited before the manifest is written and before the writer's DataStream is
                // wrapped as content; a throw from either is answered like a failed send.
                await writer.DisposeAsync().ConfigureAwait(false);
                CadV2Io.WriteManifest(job.Host, m.CommandId, job.Key, "export", geo);
                var content = new CadV2ExportContent(writer.DataStream);
                verified = await _pane.V2ModelExportSentAsync(m.CommandId, job.Clock.ElapsedMilliseconds, content, report).ConfigureAwait(false);
                DevBuildLog.Write(
                    $"v2 export_model {commandId}: phases (ms over {job.Slicer.Slices} slice(s)) hygiene {job.Slicer.HygieneMs}, outside-context {job.Slicer.OutsideContextMs}, outside-drain {job.Slicer.OutsideDrainMs}, inside-context {job.Slicer.InsideContextMs}, inside-context encode {job.Slicer.InsideContextEncodeMs}, geometry-only composite {job.Slicer.GeometryOnlyMs}, schedule {job.Slicer.ScheduleMs}, composite {job.Slicer.CompositeMs}, tessellate {job.Slicer.TessellateMs}, encode {job.Slicer.EncodeMs}, marks {job.Slicer.MarksMs}; restore {job.Slicer.RestoreMs}; manifest+write+dispose {job.Clock.ElapsedMilliseconds - beforeMs} ms");
            }
            catch (Exception ex)
            {
                // Nothing else answers this command: a failed send still gets
                // its receipt.
                verified = CadV2Export.FailedBy(commandId, ex, job.M.MaxBytes, beforeMs);
            }
            // The dev-log line and the receipt go back through the UI dispatcher; the returned
            // task is discarded, so the background task does not wait for them.
            _ = dispatcher.InvokeAsync(() =>
            {
                // With unresolved references, the line reports their count; otherwise it reports
                // how many warnings the walk listed.
                int failed = job.Walk.UnresolvedReferenceCount;
                string exportLine = failed > 0
                    ? $"v2 export_model {commandId}: sent, {(m.CommandId[..2] == "E3" ? "slab" : "geometry")} built from what the HOST API returned: {failed} reference(s) did not resolve, records without their geometry (host warning H6, DesignNotes.cs)"
                    : $"v2 export_model {commandId}: sent, {job.Walk.Warnings().Count} reference(s) were listed but had no geometry of their own (they are referenced by their host)";
                _ = PostToDevLogConfirmedAsync(exportLine);
                SendReceipt(m, job.Host, verified, true, true);
            });
        });
    }

    /// <summary>
    /// Formats an id with the invariant culture, so the digits do not depend on the thread's
    /// culture settings.
    /// </summary>
    static string S(long id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Runs one plan step, reads what it changed and classifies it against
    /// the plan's scope. Pending consequences are confirmed by fingerprints
    /// and a second run before the step is committed.
    /// </summary>
    private void ExecuteStepV2(
        UIApplication uiApp,
        V2Message m,
        V2Host host,
        CompileResult compiled,
        Document doc,
        UIDocument uidoc,
        string key,
        SnapshotInfo? snapshot,
        string? snapshotNote,
        Stopwatch sw
    )
    {
        // The undo label comes from the summary and is passed to every run, rollback and the
        // commit below.
        string command = CadV2.UndoLabel(m.Summary);
        V2Scope scope = m.Scope;
        string planId = m.PlanId;

        // Whether this plan is already known under this key; it is carried in the extras of every
        // receipt.
        bool known = _planCreated.Knows(key, planId);

        // Plans the scope refers to that the ledger does not know; their restart note also travels
        // in the extras.
        var unknownPlans = PlanScope.UnknownPlans(_planCreated, key, planId, scope);
        string restartNote = PlanScope.RestartNote(unknownPlans);

        // Dev-build fault hooks.
        bool reconcileFault = CadV2Env.ScopeFaultFires(_scopeFaults, "reconcile", m.Summary);
        bool rollbackFault = CadV2Env.ScopeFaultFires(_scopeFaults, "rollback", m.Summary);

        var st = new PlanScope.PhaseTimes();
        // The field shares this step's phase timings; each phase below adds its own entry.
        _phases = st;
        // The first entry is the time spent before this method, read from the command's stopwatch.
        st.Add("before the index", sw.ElapsedMilliseconds);

        // The index first: when it cannot be built, nothing ran yet.
        var buildIndex = System.Diagnostics.Stopwatch.StartNew();
        List<string> createIds;
        List<string> modifyIds;
        HashSet<string> viewCameras;

        PlanScope.PreRun pre;
        Func<string, string> resolveOwn;
        try
        {
            // The create and modify ids are resolved against the document, and the view cameras
            // are found among the created ids; any throw here rejects before a run.
            createIds = ResolveIds(doc, scope.Ids);
            modifyIds = ResolveIds(doc, scope.ModifyIds);
            viewCameras = ViewCameras(doc, createIds);

            // The pre-run index holds the physical, other and parent-link entries that the reads
            // and classifications below compare against.
            pre = PreRunIndex(doc, createIds, scope.Categories);
            // The resolver is built from the ledger for this key and is handed to V2Sets and
            // CommitStep.
            resolveOwn = LedgerResolver(doc, key);
        }
        catch (Exception ex)
        {
            Reject(host, m.Id, m.CommandId, "execute", m.Document, m.Host, "INTERNAL",
                $"the scope index could not be built, nothing ran: {ex.Message}", true,
                true, snapshot);
            return;
        }

        long indexMs = buildIndex.ElapsedMilliseconds;
        st.Add("index", indexMs);

        CameraGuard camera;
        try
        {
            // Taken before any run, so each rollback below can report whether the cameras were set
            // back; a failure here also rejects with nothing run.
            camera = CameraGuard.Take(doc);
        }
        catch (Exception ex)
        {
            Reject(host, m.Id, m.CommandId, "execute", m.Document, m.Host, "INTERNAL",
                $"the views' cameras could not be read, nothing ran: {ex.Message}", true,
                true, snapshot);
            return;
        }

        ScreenFacts facts = compiled.Facts;

        var extras = new StepExtras(
            known,
            unknownPlans,
            restartNote,
            snapshot,
            snapshotNote,
            compiled,
            sw);

        // Marks the command as active for the runs and checks that follow.
        _inCommand = m.CommandId;

        // The run budget is derived from the command's budget and the time already used; zero or
        // less means the snapshot and the index used it all up.
        int stepBudget = PlanScope.StepBudget.RunBudget(m.TimeBudgetMs, sw.ElapsedMilliseconds);
        if (stepBudget <= 0)
        {
            // A RunResult is still built, so Finish receives a run result alongside the receipt.
            var nothingRan = new RunResult
            {
                ReasonCode = "TIME_BUDGET",
                Message = "nothing ran",
            };
            Finish(
                m,
                host,
                new ReceiptPayload
                {
                    CommandId = m.CommandId,
                    Kind = "execute",
                    Status = "failed",
                    ReasonCode = "TIME_BUDGET",
                    Message =
                        $"the snapshot and the scope index used the whole time budget "
                        + $"({sw.ElapsedMilliseconds} ms of {m.TimeBudgetMs} ms); "
                        + "nothing ran",
                    DurationMs = sw.ElapsedMilliseconds,
                    Snapshot = snapshot,
                    Screen = compiled.Screen,
                    DocumentChanged = false,
                },
                sw,
                nothingRan,
                compiled,
                snapshot);
            return;
        }

        // The first run.
        var phaseClock = System.Diagnostics.Stopwatch.StartNew();
        // Every path below that does not reach CommitStep undoes this run through RollBackRun.
        StepRun run1 = RunStepOnce(
            doc,
            uidoc,
            m,
            compiled,
            key,
            command,
            camera,
            stepBudget
        );
        st.Add("run 1", Lap(phaseClock));

        // A failed run, or one whose transaction did not commit, is rolled back. The receipt
        // reports documentChanged false only when both the rollback and the cameras are confirmed,
        // otherwise null.
        if (!run1.Run.Ok || run1.Status != TransactionStatus.Committed)
        {
            (bool rolledBack, bool withCameras) = RollBackRun(doc, key, command, m, camera, run1, run1.Notes);
            Finish(
                m,
                host,
                FailedRun(
                    m,
                    run1,
                    rolledBack && withCameras ? false : (bool?)null,
                    extras,
                    ""
                ),
                sw,
                run1.Run,
                compiled,
                snapshot
            );
            return;
        }

        // A run that changed nothing is handed to SilentStep without classification here.
        if (run1.Silent)
        {
            SilentStep(uiApp, m, host, doc, key, command, camera, run1, extras);
            return;
        }

        // Without a commit record there is nothing to read back, so UnobservedStep answers
        // instead.
        if (run1.Commit == null)
        {
            UnobservedStep(m, host, doc, key, command, camera, run1, extras);
            return;
        }

        // The guards answer on what the code changed, read back from the
        // document.
        (PlanScope.ChangeSet changes, string? unreadable) = ReadChange(doc, run1.Commit, pre);

        // An incomplete read adds its reason to the stray reasons and forces strict classification
        // below.
        var strayReasons = facts.Reasons.ToList();
        if (unreadable != null)
        {
            strayReasons.Add(unreadable);
        }

        // Strict applies when the screen facts ask for it or when the change could not be fully
        // read.
        bool strict = facts.Strict || unreadable != null;

        // The scope sets combine the plan ledger, the resolved create and modify ids, the elements
        // this run added and the view cameras.
        var sets1 = PlanScope.V2Sets(
            _planCreated,
            key,
            planId,
            scope,
            createIds,
            modifyIds,
            changes.Added,
            resolveOwn,
            viewCameras);

        // Without fingerprints, this pass sorts the changes into independent ones, consequences
        // and pending ones, which need the second run.
        PlanScope.Verdict v1v = PlanScope.Classify(sets1, pre, changes, strict, null, null);
        // At most three stray reasons are written to the log.
        DraraNex.Utils.DevBuildLog.Write(
            $"v2 command {m.CommandId} scope v2 run 1: index {indexMs} ms ({pre.Physical.Count} physical, {pre.Others.Count} other, {pre.Parents.Count} parent links); "
                + $"+{changes.Added.Count} ~{changes.Modified.Count} -{changes.Deleted.Count} drivers {changes.Drivers.Count}; independent {v1v.Independent.Count}, consequences {v1v.Consequences.Count}, pending {v1v.Pending.Count}, strict {strict}"
                + (
                    strayReasons.Count > 0
                        ? $" ({string.Join("; ", strayReasons.Take(3))})"
                        : ""
                )
        );
        st.Add("read and check run 1", Lap(phaseClock));

        // Any independent change refuses the step at once, after the first run is rolled back.
        if (v1v.Independent.Count > 0)
        {
            (bool rolledBack, bool cameraBack) = RollBackRun(doc, key, command, m, camera, run1, run1.Notes);
            Finish(
                m,
                host,
                ScopeRefusal(
                    m,
                    v1v.Independent,
                    v1v,
                    null,
                    rolledBack,
                    cameraBack,
                    run1,
                    PlanScope.RefusedRun.First,
                    strayReasons,
                    extras
                ),
                sw,
                run1.Run,
                compiled,
                snapshot
            );
            return;
        }

        // These start with the first run. They are replaced by the second run's values only when
        // its pending consequences settle, and CommitStep receives whichever is current.
        StepRun entering = run1;
        PlanScope.ChangeSet commitChanges = changes;
        PlanScope.Verdict verdict = v1v;
        bool acceptPending = false;

        if (v1v.Pending.Count > 0)
        {
            // A step that owns part of its own output is accepted only when a
            // second run changes the same elements and nothing outside the
            // scope moved.
            if (!PlanScope.StepBudget.SecondRunFits(m.TimeBudgetMs, sw.ElapsedMilliseconds,
                    run1.Run.ElapsedMs))
            {
                // The second run would not fit the budget, so it is not
                // started at all.
                long stopped = sw.ElapsedMilliseconds;
                (bool rolledBack, bool cameraBack) = RollBackRun(doc, key, command, m, camera, run1,
                    run1.Notes);
                // TIME_BUDGET with no document change is reported only when both the rollback and
                // the cameras are confirmed; otherwise the receipt is INTERNAL with the change
                // unknown.
                bool confirmed = rolledBack && cameraBack;
                string why = "the consequence check needs a second run that does not fit the " +
                    $"time budget (the first run took {run1.Run.ElapsedMs} ms; the step had " +
                    $"used {stopped} ms of {m.TimeBudgetMs} ms); " +
                    (confirmed ? "rolled back" : "its rollback could not be confirmed; check the model");
                Finish(m, host, new ReceiptPayload
                {
                    CommandId = m.CommandId,
                    Kind = "execute",
                    Status = "failed",
                    ReasonCode = confirmed ? "TIME_BUDGET" : "INTERNAL",
                    Message = CadV2Views.WithNotes(run1.Notes, why),
                    DurationMs = sw.ElapsedMilliseconds,
                    Snapshot = snapshot,
                    Output = run1.Output,
                    Screen = compiled.Screen,
                    DocumentChanged = confirmed ? false : (bool?)null,
                }, sw, run1.Run, compiled, snapshot);
                return;
            }

            // Candidates are deduplicated by ordinal id, so an element named by several findings
            // is fingerprinted once.
            List<string> pending = v1v.Pending
                .Select(c => c.Id)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            var fingerprintClock = System.Diagnostics.Stopwatch.StartNew();
            // These fingerprints capture the state after run 1, while its changes are still in the
            // document. IsPhantom decides each owner against the scope.
            Dictionary<string, string> runFingerprints = Fingerprints(
                doc,
                pending,
                (_, owner) => IsPhantom(doc, owner, scope));
            long fingerprintMs = fingerprintClock.ElapsedMilliseconds;
            st.Add($"fingerprints after run 1 ({pending.Count})", fingerprintMs);
            // Restarted so the rollback lap excludes the fingerprint time, which is recorded as
            // its own entry.
            phaseClock.Restart();

            // The added ids are copied before the rollback, so they can be checked afterward.
            List<long> added = run1.Commit.Added.ToList();
            (bool restored, bool camerasBack) = RollBackRun(
                doc,
                key,
                command,
                m,
                camera,
                run1,
                run1.Notes
            );
            if (rollbackFault)
            {
                DevBuildLog.Write(
                    $"v2 command {m.CommandId}: dev fault hook rollback: the first run's rollback is treated as unconfirmed"
                );
                restored = false;
            }

            // Elements the first run added must be gone after its rollback.
            var leftovers = new List<long>();
            // Runs only when both the rollback and the cameras report success. It stops after
            // three survivors, so the message names at most three ids.
            if (restored && camerasBack)
            {
                foreach (long id in added)
                {
                    try
                    {
                        if (doc.GetElement(new ElementId(id)) is not null)
                        {
                            leftovers.Add(id);
                        }
                    }
                    catch
                    {
                        // A lookup that throws counts as a survivor, not as gone.
                        leftovers.Add(id);
                    }
                    if (leftovers.Count >= 3)
                    {
                        break;
                    }
                }
            }
            if (!restored || !camerasBack || leftovers.Count > 0)
            {
                // The reason names the first failed check, in this order: rollback, cameras,
                // leftovers.
                string unconfirmed = !restored
                    ? "the transaction group did not report a rollback"
                    : !camerasBack
                        ? "a moved camera could not be set back"
                        : $"element(s) it created still exist ({string.Join(", ", leftovers)})";
                DevBuildLog.Write($"v2 command {m.CommandId} scope v2: first-run rollback unconfirmed: {unconfirmed}");
                Finish(
                    m,
                    host,
                    new ReceiptPayload
                    {
                        CommandId = m.CommandId,
                        Kind = "execute",
                        Status = "failed",
                        ReasonCode = "INTERNAL",
                        Message = CadV2Views.WithNotes(run1.Notes,
                            $"the first run's rollback could not be confirmed ({unconfirmed}); check the model"),
                        DurationMs = sw.ElapsedMilliseconds,
                        Snapshot = snapshot,
                        Output = run1.Output,
                        Screen = compiled.Screen,
                        DocumentChanged = null,
                    },
                    sw,
                    run1.Run,
                    compiled,
                    snapshot
                );
                return;
            }
            st.Add("rollback of run 1", Lap(phaseClock));

            // The same candidates, fingerprinted again in the restored model, give the state
            // before the run.
            Dictionary<string, string> restoredFingerprints = Fingerprints(
                doc,
                pending,
                (_, owner) => IsPhantom(doc, owner, scope));
            // Classify compares the restored fingerprints with those taken after run 1; a
            // candidate whose difference does not fit the scope becomes independent.
            PlanScope.Verdict settled = PlanScope.Classify(
                sets1,
                pre,
                changes,
                strict,
                restoredFingerprints,
                runFingerprints
            );
            DraraNex.Utils.DevBuildLog.Write(
                $"v2 command {m.CommandId} scope v2 fingerprints of {pending.Count} candidate(s): independent {settled.Independent.Count}, consequences {settled.Consequences.Count}"
            );
            st.Add("fingerprints before", Lap(phaseClock));
            // The model is already rolled back and checked here, so the refusal reports the
            // rollback and the cameras as confirmed.
            if (settled.Independent.Count > 0)
            {
                Finish(
                    m,
                    host,
                    ScopeRefusal(
                        m,
                        settled.Independent,
                        settled,
                        null,
                        true,
                        true,
                        run1,
                        PlanScope.RefusedRun.First,
                        strayReasons,
                        extras
                    ),
                    sw,
                    run1.Run,
                    compiled,
                    snapshot
                );
                return;
            }

            // The second run's budget accounts for the first run's duration and the fingerprint
            // time. A null result means it does not fit; the model is already restored, so the
            // receipt reports no document change.
            int? remainder = PlanScope.StepBudget.SecondRunBudget(m.TimeBudgetMs,
                    sw.ElapsedMilliseconds,
                    run1.Run.ElapsedMs,
                    fingerprintMs);
            if (remainder is null)
            {
                Finish(
                    m,
                    host,
                    new ReceiptPayload
                    {
                        CommandId = m.CommandId,
                        Kind = "execute",
                        Status = "failed",
                        ReasonCode = "TIME_BUDGET",
                        Message = CadV2Views.WithNotes(run1.Notes,
                            $"the consequence check needs a second run that does not fit the time budget "
                                + $"(after the fingerprints the step had used {sw.ElapsedMilliseconds} ms of {m.TimeBudgetMs} ms; the first run took {run1.Run.ElapsedMs} ms); rolled back"),
                        DurationMs = sw.ElapsedMilliseconds,
                        Snapshot = snapshot,
                        Output = run1.Output,
                        Screen = compiled.Screen,
                        DocumentChanged = false,
                    },
                    sw,
                    run1.Run,
                    compiled,
                    snapshot
                );
                return;
            }

            phaseClock.Restart();
            // The second run starts from the restored model with the same message, label and
            // camera guard.
            StepRun run2 = RunStepOnce(
                doc,
                uidoc,
                m,
                compiled,
                key,
                command,
                camera,
                remainder.Value
            );
            st.Add("run 2", Lap(phaseClock));
            // Handled like a failed first run, with a suffix that tells the receipt it was the
            // second run.
            if (!run2.Run.Ok || run2.Status != TransactionStatus.Committed)
            {
                (bool rolledBack2, bool cameraBack) = RollBackRun(doc, key, command, m, camera, run2,
                    run2.Notes);
                Finish(
                    m,
                    host,
                    FailedRun(
                        m,
                        run2,
                        rolledBack2 && cameraBack ? false : (bool?)null,
                        extras,
                        " (on the second run, after the first run was checked and rolled back)"
                    ),
                    sw,
                    run2.Run,
                    compiled,
                    snapshot
                );
                return;
            }

            // A second run with neither a commit record nor silence is unobserved; a silent one
            // goes on to the mismatch below.
            if (run2.Commit == null && !run2.Silent)
            {
                UnobservedStep(m, host, doc, key, command, camera, run2, extras);
                return;
            }

            string? unreadable2 = null;
            PlanScope.ChangeSet changes2;
            PlanScope.Verdict verdict2;
            string? mismatch;
            List<PlanScope.Finding> fresh;
            if (run2.Silent)
            {
                // A second run that changed nothing does not confirm the first.
                changes2 = new PlanScope.ChangeSet();
                // The second run is classified against an empty change set, and the first run's
                // consequences are re-reported with a new reason as the refusal's findings.
                verdict2 = PlanScope.Classify(sets1, pre, changes2, strict, restoredFingerprints,
                    new Dictionary<string, string>());
                mismatch = "the code changed different elements on its second run (it changed nothing)";
                fresh = settled.Consequences
                    .Select(f =>
                    {
                        return f with { Reason = "changed differently than in the first run" };
                    })
                    .ToList();
            }
            else
            {
                (changes2, unreadable2) = ReadChange(doc, run2.Commit!, pre);
                // Strictness is recomputed from the second read alone, not carried over from the
                // first.
                bool strict2 = facts.Strict || unreadable2 != null;
                var sets2 = PlanScope.V2Sets(
                    _planCreated,
                    key,
                    planId,
                    scope,
                    createIds,
                    modifyIds,
                    changes2.Added,
                    resolveOwn,
                    viewCameras);
                // As for run 1, a pass without fingerprints picks the pending ids, which are then
                // fingerprinted in the state after run 2.
                PlanScope.Verdict first2 = PlanScope.Classify(sets2, pre, changes2, strict2, null, null);

                Dictionary<string, string> fingerprints = Fingerprints(
                    doc,
                    first2.Pending.Select(c => c.Id).Distinct(StringComparer.Ordinal),
                    (_, owner) => IsPhantom(doc, owner, scope));

                // The before state is the same restored fingerprints used for run 1, so both runs
                // are judged against one baseline; Reconcile then compares the first settled
                // verdict with this one.
                verdict2 = PlanScope.Classify(
                    sets2,
                    pre,
                    changes2,
                    strict2,
                    restoredFingerprints,
                    fingerprints
                );
                (mismatch, fresh) = PlanScope.Reconcile(settled, verdict2);
                // Only a non-silent second run replaces the changes handed to CommitStep.
                commitChanges = changes2;
            }
            st.Add("read, fingerprints and check of run 2", Lap(phaseClock));

            // The reconcile hook forces a mismatch only when the runs agreed; its findings prefer
            // the second run's consequences and fall back to the first's.
            if (mismatch is null && reconcileFault)
            {
                DevBuildLog.Write(
                    $"v2 command {m.CommandId}: dev fault hook reconcile: the second run is treated as different"
                );
                mismatch =
                    "the code changed different elements on its second run (dev fault hook reconcile)";
                fresh = (verdict2.Consequences.Count > 0
                        ? verdict2.Consequences
                        : settled.Consequences)
                    .Select(f =>
                    {
                        return f with { Reason = "changed differently than in the first run" };
                    })
                    .ToList();
            }

            if (mismatch is not null)
            {
                // The second run does not settle: the whole step is rolled
                // back.
                (bool restored2, bool cameraBack2) = RollBackRun(
                    doc,
                    key,
                    command,
                    m,
                    camera,
                    run2,
                    run2.Notes
                );
                // The second read's reason joins the stray reasons only if it is not already
                // there.
                if (unreadable2 != null && !strayReasons.Contains(unreadable2))
                {
                    strayReasons.Add(unreadable2);
                }
                DraraNex.Utils.DevBuildLog.Write(
                    $"v2 command {m.CommandId} scope v2 Reconcile: {mismatch}; rolled back={restored2}; cameras back={cameraBack2}"
                );
                Finish(
                    m,
                    host,
                    ScopeRefusal(
                        m,
                        fresh,
                        verdict2,
                        mismatch,
                        restored2,
                        cameraBack2,
                        run2,
                        PlanScope.RefusedRun.Second,
                        strayReasons,
                        extras
                    ),
                    sw,
                    run2.Run,
                    compiled,
                    snapshot
                );
                return;
            }

            // Both runs agreed, so the second run is the one committed, with its pending
            // consequences accepted.
            entering = run2;
            verdict = verdict2;
            acceptPending = true;
        }

        // Every path that does not return early ends here. CommitStep gets either the first run
        // and its verdict, or the confirmed second run with acceptPending set.
        CommitStep(
            uiApp,
            m,
            host,
            doc,
            key,
            command,
            scope,
            pre,
            resolveOwn,
            camera,
            entering,
            commitChanges,
            verdict,
            acceptPending,
            extras);
    }

    /// <summary>
    /// Returns the milliseconds since the last restart and restarts the clock, so back-to-back
    /// calls time consecutive phases; for example, a call at 120 ms and another 45 ms later return
    /// 120 and 45.
    /// </summary>
    static long Lap(Stopwatch lap)
    {
        long elapsed = lap.ElapsedMilliseconds;
        lap.Restart();
        return elapsed;
    }
}

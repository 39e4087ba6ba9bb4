/*
 * Exports one printable view or sheet to PDF, waits for any background worker Revit starts, then
 * hands the finished file to a thread-pool task for reading and upload. ExportDocument checks the
 * request, resolves the view and its paper, makes an owned folder and calls Document.Export with
 * background export on. It stores the job in _documentJob, and while that field is set every new
 * request is answered BUSY. Checks run every 250 ms back through the Revit queue into
 * DocumentPoll, which weighs file stability against the FileExporting and FileExported signals the
 * two handlers record. ExportModel starts the sliced 3D export, and SweepDocumentFolders removes
 * folders left by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Ex = DraraNex.Export;

namespace DraraNex.Bridge.V2;

public sealed partial class RevitWriteHost
{
    public const string WritesVariable = "INTERSTITIAL_DEV_HOST_WRITES";
    public const string SnapshotDirVariable = "INTERSTITIAL_DEV_SNAPSHOT_DIR";
    /// <summary>
    /// The single PDF job in flight; a non-null value makes ExportDocument answer BUSY, and only
    /// EndDocumentJob clears it, and only when the job is still the current one.
    /// </summary>
    private DocumentJob? _documentJob;
    /// <summary>
    /// Outlives the job, so OnFileExported can still log events that arrive for an export that has
    /// already ended.
    /// </summary>
    private string? _lastDocumentFolder;
    private readonly Func<bool> _raise;
    private readonly SnapshotStore _snapshots;
    private readonly string? _saveBeforePlanOverride;
    private readonly string _consentPath;
    private CodeProfile? _profile;
    private bool _warmed;
    private string? _liveKey;
    private DraraNex.UI.WebAppPane? _pane;
    private PendingUndo? _pendingUndo;
    private DispatcherTimer? _nudge;
    /// <summary>
    /// Holds the command id only while Document.Export runs; the finally block resets it even when
    /// Export throws.
    /// </summary>
    private string? _inCommand;
    private PlanScope.PhaseTimes _phases;
    private long _events;
    private readonly bool _announceConsequences;
    private readonly HashSet<string> _scopeFaults = new();
    private readonly CadV2TrustSet _trust;
    private readonly string _writesSource;

    /// <summary>
    /// Runs on the Revit thread. Every early exit sends exactly one receipt through Reject or
    /// Answer. A successful call leaves the job in _documentJob and hands the rest of the wait to
    /// ScheduleDocumentPoll.
    /// </summary>
    private void ExportDocument(UIApplication app, V2Message m, V2Host host, Stopwatch admitted)
    {
        var commandId = m.CommandId;
        var text = CadV2Document.Text;
        // A null document means the callback checks failed; code and message then carry the reason
        // that Reject passes on.
        var doc = CallbackChecks(app, m, host,
            out var code, out var message);
        if (doc is null) {
            Reject(host, m.Id, commandId, "export_document",
                m.Document, m.Host, code!, message!, true, true);
            return;
        }
        // Set by Answer, so the outer catch does not send a second receipt after one has already
        // gone out.
        var sent = false;
        if (!CadV2.TryUploadUrl(m.UploadUrl, out var uri) || uri is null) {
            Reject(host, m.Id, commandId, "export_document", m.Document, m.Host,
                "INVALID_REQUEST", "payload.uploadUrl is not an allowed upload URL; nothing was exported",
                true, true); return;
        }
        // Both exactly one view reference and an ExportId are required, although the message
        // reports only the count.
        if (m.ViewRefs.Count != 1 || m.ExportId is null) {
            Reject(host, m.Id, commandId, "export_document", m.Document, m.Host,
                "INVALID_REQUEST",
                $"this host exports one view or sheet per command; payload.viewRefs has {m.ViewRefs.Count}",
                true, true); return;
        }
        if (!string.Equals(m.Format, "pdf", StringComparison.Ordinal)) {
            Reject(host, m.Id, commandId, "export_document", m.Document, m.Host,
                "UNSUPPORTED", "payload.format must be pdf; nothing was exported", true, true);
            return;
        }
        // The busy reply is marked retryable; the log line records whether the running job has
        // answered yet and which worker signals it has seen.
        if (_documentJob is { } busy) {
            Answer(Rp("BUSY",
                "Revit is busy with another export. Try again in a moment.",
                true),
                $"the worker of {busy.M.CommandId} may still run " +
                $"(its receipt went out {(busy.Answered ? $"{busy.AnsweredAtMs:0} ms after its admission" : "not yet")}; " +
                $"{Signals(busy)})");
            return;
        }
        // The view and its paper, resolved on the UI thread against current
        // Revit data.
        View view;
        DocumentPaper? paper;
        DocumentView entry;
        string? project = null;
        try {
            view = RevitViews.ResolveForExport(doc, m.ViewRefs[0]);
            if (!view.CanBePrinted) {
                Answer(Rp("UNSUPPORTED", "Revit cannot print this view.", false),
                    $"{RevitViews.Describe(view)} cannot be printed");
                return;
            }
            var sheet = view as ViewSheet;
            var box = view.Outline;
            // A missing outline gives all-zero bounds. Sheets always get paper; other views get it
            // only when the outline is not empty, e.g. (0,0)-(2,1.5) ft passes a width of 2 and a
            // height of 1.5 to Paper.
            var minU = box?.Min?.U ?? 0;
            var minV = box?.Min?.V ?? 0;
            var maxU = box?.Max?.U ?? 0;
            var maxV = box?.Max?.V ?? 0;
            paper = sheet is not null || !CadV2Document.IsEmptyOutline(minU, minV, maxU, maxV)
                ? CadV2Document.Paper(sheet is not null, maxU - minU, maxV - minV)
                : null;
            // Null here means either the empty-outline branch skipped Paper, or Paper itself
            // returned no paper.
            if (paper is null) {
                Answer(Rp("NOT_FOUND", "This view is empty; there is nothing to export.", false),
                    $"{RevitViews.Describe(view)} has an empty outline ({minU:0.###}, {minV:0.###})-({maxU:0.###}, {maxV:0.###}) ft");
                return;
            }
            var vview = view as View3D;
            // A perspective 3D view is never marked to-scale, whatever the paper says.
            var exportAsShown = vview is not null && vview.IsPerspective;
            entry = new DocumentView(view.Id.Value, view.Name, view.ViewType.ToString(),
                sheet?.SheetNumber,
                paper.Paper, paper.ToScale && !exportAsShown);
            // Any failure reading the project name other than out-of-memory is ignored. A blank
            // name falls back to the document title, and a blank title leaves project null.
            try { project = doc.ProjectInformation?.Name; }
            catch (Exception e) when (e is not OutOfMemoryException) { }
            if (string.IsNullOrWhiteSpace(project)) project = string.IsNullOrWhiteSpace(doc.Title) ? null : doc.Title;
        } catch (RevitCapture.Refusal refusal) {
            Answer(Rp(refusal.Code, refusal.Message, false), "refused: " + refusal.Message);
            return;
        } catch (Exception readFailure) {
            Answer(FailedScrubbed(m, readFailure, admitted.ElapsedMilliseconds, null),
                $"the view could not be read ({readFailure.GetType().Name}: {readFailure.Message})");
            return;
        }
        // The document key selects the revision counter used below, and lets OnFileExported match
        // events to this document.
        var key = Key(doc);
        string folder;
        IDisposable owner;
        // The folder and its owner handle belong together; every cleanup passes both to
        // CadV2Document.Remove.
        try { folder = CadV2Document.CreateFolder(CadV2Document.ExportRoot(), out owner); }
        catch (Exception folderFailure) {
            Answer(Rp("INTERNAL", "the export folder could not be made (" +
                folderFailure.GetType().Name + "); nothing was exported", false),
                "folder: " + folderFailure.Message);
            return;
        }
        PDFExportOptions options;
        // IsoFormat throws for any paper outside ISO A0–A4, so the folder made above is removed
        // before the failure is answered.
        try { options = PdfOptions(paper); }
        catch (Exception optionFailure) {
            CadV2Document.Remove(folder, owner);
            Answer(FailedScrubbed(m, optionFailure, admitted.ElapsedMilliseconds, folder),
                $"the PDF options were refused ({optionFailure.GetType().Name}: {optionFailure.Message})");
            return;
        }
        DocumentJob? job = null;
        try {
            job = new DocumentJob {
                M = m, Host = host, Key = key, Folder = folder,
                Expected = Path.Combine(folder, "export.pdf"), OwnerLock = owner,
                Options = options, Url = uri, Clock = admitted,
                Entry = entry,
                FileName = CadV2Document.FileName(entry.Name), ProjectName = project,
                PluginVersion = typeof(RevitWriteHost).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
                AppVersion = app.Application.VersionNumber
            };
            // The job must be visible before Export runs, because FileExporting and FileExported
            // can fire inside the call.
            _documentJob = job; _lastDocumentFolder = folder;
            // Comparing the revision before and after the call shows whether the export itself
            // changed the document.
            var before = _tracker.Revision(key);
            var exported = false;
            Exception? callFailure = null;
            job.CallStartMs = admitted.Elapsed.TotalMilliseconds;
            _inCommand = commandId;
            try {
                // The exception is caught and kept rather than thrown, so the revision check and
                // the log line below still run.
                try { exported = doc.Export(folder, new List<ElementId> { view.Id }, options); }
                catch (Exception failure) { callFailure = failure; }
            }
            finally { _inCommand = null; }
            job.CallEndMs = admitted.Elapsed.TotalMilliseconds;
            var after = _tracker.Revision(key);
            job.Revision = after;
            // This file stat feeds the log only; completion is decided later by the polls.
            var given = CadV2Document.Stat(job.Expected);
            DocumentLog($"v2 export_document {commandId}: {RevitViews.Describe(view)}, " +
                        $"{CadV2Document.Describe(paper)}; Export " +
                        $"{(callFailure is not null ? $"threw {callFailure.GetType().FullName}" : $"returned {exported}")} after " +
                        $"{job.CallEndMs - job.CallStartMs:0} ms " +
                        $"({job.CallStartMs:0} ms after admission; budget {m.TimeBudgetMs} ms, " +
                        $"max {m.MaxBytes} bytes); export.pdf {(given.Exists ? $"{given.Size} bytes" : "absent")} at return; " +
                        $"{Signals(job)}; revision {before} -> {after}");
            // A changed revision is answered as retryable READ_ONLY_VIOLATION. With no worker
            // running, the job ends at once; otherwise the receipt goes out and polling goes on
            // only to learn when the worker ends, so the folder can be removed safely.
            if (!string.Equals(before, after, StringComparison.Ordinal)) {
                var changed = Rp("READ_ONLY_VIOLATION",
                    $"the document changed during the export call (revision {before} -> {after}); check the model",
                    true);
                if (callFailure is not null || !exported) {
                    EndDocumentJob(job, "the export call changed the document and started no worker");
                    Answer(changed, "the export call changed the document"); return;
                }
                // Returned tells OnFileExported that events from now on come from the background
                // worker rather than from inside the call.
                job.Returned = true;
                AnswerDocumentJob(job, changed,
                    "the export call changed the document; its worker may still run, so the folder stays until it ends");
                ScheduleDocumentPoll(job);
                return;
            }
            // ExportFailure maps the exception type name and message to a reason code, and the
            // folder path is scrubbed from the text.
            if (callFailure is not null) {
                var (exportCode, exportMessage) = CadV2Document.ExportFailure(callFailure.GetType().Name, callFailure.Message);
                EndDocumentJob(job, "the export call threw; no worker");
                Answer(Rp(exportCode, ScrubText(exportMessage, folder), false),
                    "Export threw " + callFailure.GetType().FullName + ": " + callFailure.Message);
                return;
            }
            // A false return is taken as failure with no background worker, so the folder is
            // removed at once.
            if (!exported) {
                EndDocumentJob(job, "Export returned false; no worker assumed (ExportFalseIsFailure)");
                Answer(Rp("INTERNAL", "Revit did not write the PDF.", false), "Export returned false");
                return;
            }
            // Success path: the PDF may still be in progress, so completion is left to the polls.
            job.Returned = true; ScheduleDocumentPoll(job);
        } catch (Exception ex) {
            // With no job object the options and folder are still held here, so they are released
            // directly before answering.
            if (job is not null) AbortDocumentJob(job, ex, "the export call or its checks", sent);
            else {
                try { options.Dispose(); } catch (Exception e) when (e is not OutOfMemoryException) { }
                CadV2Document.Remove(folder, owner);
                if (!sent) Answer(FailedScrubbed(m, ex, admitted.ElapsedMilliseconds, folder),
                    $"the export job could not be made ({ex.GetType().Name}: {ex.Message})");
            }
        }

        // Builds a failure receipt timed from admission; retryable may be null, leaving it
        // unspecified.
        ReceiptPayload Rp(string reasonCode, string reason, bool? retryable) =>
            CadV2Export.Failed(commandId, reasonCode, reason, admitted.ElapsedMilliseconds, retryable, text);

        // Sends one receipt and records it in sent, so later catch paths know an answer is already
        // out.
        void Answer(ReceiptPayload payload, string note)
        {
            SendReceipt(m, host, payload, true, true);
            sent = true;
            DocumentLog($"v2 export_document {commandId}: {note}");
        }
    }

    /// <summary>
    /// Ends the job first, which removes the folder, and then sends a failure receipt only if
    /// neither the caller nor the job has answered yet.
    /// </summary>
    private void AbortDocumentJob(DocumentJob job, Exception ex, string where, bool receiptSent)
    {
        DocumentLog($"v2 export_document {job.M.CommandId}: {where} threw " +
                    $"({ex.GetType().Name}: {ex.Message})");
        EndDocumentJob(job, where + " threw");
        if (receiptSent || job.Answered) return;
        job.Answered = true;
        job.AnsweredAtMs = job.Clock.Elapsed.TotalMilliseconds;
        SendReceipt(job.M, job.Host, FailedScrubbed(job.M, ex, job.Clock.ElapsedMilliseconds, job.Folder),
            true, true);
    }

    /// <summary>
    /// The failure message is scrubbed of the export folder, the temp path and the user profile
    /// before it leaves the host.
    /// </summary>
    private static ReceiptPayload FailedScrubbed(V2Message m, Exception ex, long durationMs, string? folder)
    {
        var r = CadV2Export.FailedBy(m.CommandId, ex, m.MaxBytes, durationMs, CadV2Document.Text);
        return r.WithMessage(ScrubText(r.Message, folder));
    }

    private static string ScrubText(string? message, string? folder)
    {
        return CadV2Document.Scrub(message ?? string.Empty, new[] {
            folder,
            Path.GetTempPath(),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        });
    }

    /// <summary>
    /// Every log line passes through ScrubText with no folder, so temp and profile paths are
    /// removed from it too.
    /// </summary>
    private static void DocumentLog(string line) => DraraNex.Utils.DevBuildLog.Write(ScrubText(line, null));

    /// <summary>
    /// FitPage keeps Revit's default paper format. Other zooms set an ISO size and orientation,
    /// with Zoom100 giving 100% zoom and anything else fit-to-page. Background export lets Export
    /// return before the file is written.
    /// </summary>
    private static PDFExportOptions PdfOptions(DocumentPaper paper)
    {
        var options = new PDFExportOptions {
            Combine = true, FileName = "export", AlwaysUseRaster = false, ColorDepth = ColorDepthType.Color,
            HideCropBoundaries = true,
            HideReferencePlane = true, HideScopeBoxes = true, HideUnreferencedViewTags = true,
            StopOnError = true, PaperPlacement = PaperPlacementType.Center
        };
        if (paper.Zoom == DocumentZoom.FitToPage) { options.PaperFormat = ExportPaperFormat.Default; }
        else {
            options.PaperFormat = IsoFormat(paper.Paper);
            options.PaperOrientation = paper.Landscape ? PageOrientationType.Landscape : PageOrientationType.Portrait;
            if (paper.Zoom == DocumentZoom.Zoom100) { options.ZoomType = ZoomType.Zoom; options.ZoomPercentage = 100; }
            else options.ZoomType = ZoomType.FitToPage;
        }
        options.SetExportInBackground(true);
        return options;
    }

    /// <summary>The PDF API's ISO formats.</summary>
    private static ExportPaperFormat IsoFormat(string paper) => paper switch {
        "ISO_A4" => ExportPaperFormat.ISO_A4,
        "ISO_A3" => ExportPaperFormat.ISO_A3,
        "ISO_A2" => ExportPaperFormat.ISO_A2,
        "ISO_A1" => ExportPaperFormat.ISO_A1,
        "ISO_A0" => ExportPaperFormat.ISO_A0,
        _ => throw new ArgumentOutOfRangeException(nameof(paper), paper, "not an ISO A0-A4 paper")
    };

    /// <summary>A short delay off the Revit thread, then the next check queued back
    /// onto it.</summary>
    private void ScheduleDocumentPoll(DocumentJob job)
    {
        // The delay and its continuation run on the thread pool. The next check is queued at
        // Background priority through the pane's dispatcher when a pane exists, and otherwise
        // through Enqueue straight from the pool thread.
        Task.Delay(250).ContinueWith(t => {
            var queue = _pane?.Dispatcher;
            if (queue is not null) queue.BeginInvoke(DispatcherPriority.Background,
                new Action(() => Enqueue(_ => DocumentPoll(job))));
            else Enqueue(_ => DocumentPoll(job));
        }, TaskScheduler.Default);
    }

    private void DocumentPoll(DocumentJob job)
    {
        // Once a job has ended or its send has started, any poll still queued does nothing.
        if (job.Ended || job.Reading) return;
        try { DocumentPollCore(job); }
        catch (Exception ex) {
            DocumentLog($"v2 export_document {job.M.CommandId}: a check failed ({ex.GetType().Name}: {ex.Message})");
            // The first failing check sends a failure receipt. Checks then continue, because a
            // worker may still be writing into the folder.
            if (!job.Answered) AnswerDocumentJob(job,
                FailedScrubbed(job.M, ex, job.Clock.ElapsedMilliseconds, job.Folder), "a check failed");
            if (job.Ended || job.Reading) return;
            // Checks stop 120000 ms after the receipt; e.g. answered at 5000 ms and failing again
            // at 125500 ms ends the job.
            if (job.Clock.Elapsed.TotalMilliseconds - job.AnsweredAtMs >= 120000) EndDocumentJob(job, "the checks kept failing; giving up on the worker");
            else ScheduleDocumentPoll(job);
        }
    }

    private void DocumentPollCore(DocumentJob job)
    {
        // Each call counts one check, and Signals reports the count.
        job.Polls++;
        var m = job.M; var commandId = m.CommandId;
        var text = CadV2Document.Text; var now = job.Clock.Elapsed.TotalMilliseconds;
        var seen = CadV2Document.Stat(job.Expected);
        var observed = seen.Exists;
        var size = seen.Size;
        var modified = seen.Modified;
        // The file counts as complete only when the watch reports it stable and it is no longer
        // open for writing. Because of &&, the second test runs only after the first passes.
        var complete = job.Watch.Observe(observed, size, modified, now)
            && CadV2Document.ClosedForWriting(job.Expected);
        // Decide combines the time, the budget, the receipt state, file completeness and the
        // FileExported signal into a single next step.
        var step = CadV2Document.Decide(new DocumentWaitInput(now, m.TimeBudgetMs,
            job.Answered, job.AnsweredAtMs, complete, job.Watch.Present,
            job.EventAtMs, job.EventSucceeded));
        // Steps that end in break send a receipt and keep polling until the worker ends. Ready,
        // WorkerEnded and LingerOver return with no further poll, and any other step simply polls
        // again.
        switch (step) {
            case DocumentWaitStep.Ready: StartDocumentSend(job, now); return;
            case DocumentWaitStep.EventFailed:
                AnswerDocumentJob(job, CadV2Export.Failed(commandId,
                    "INTERNAL", "Revit did not write the PDF.", job.Clock.ElapsedMilliseconds, false, text),
                    $"FileExported said {job.EventNote} at {job.EventAtMs:0} ms");
                break;
            case DocumentWaitStep.NotWritten:
                AnswerDocumentJob(job, CadV2Export.Failed(commandId, "INTERNAL",
                    "Revit did not write the PDF.", job.Clock.ElapsedMilliseconds, false, text),
                    $"FileExported came at {job.EventAtMs:0} ms ({job.EventNote}) and no PDF appeared within 3000 ms");
                break;
            case DocumentWaitStep.TimeBudget:
                AnswerDocumentJob(job, CadV2Export.Failed(commandId, "TIME_BUDGET",
                    CadV2Export.TimeBudgetMessage(m.TimeBudgetMs, text), job.Clock.ElapsedMilliseconds, false, text),
                    $"the deadline passed; the folder and the subscription stay until the worker ends, and " +
                    $"a new export_document fails BUSY until then (at most 120000 ms)");
                break;
            case DocumentWaitStep.WorkerEnded:
                EndDocumentJob(job, complete
                    ? "the worker has ended after the receipt (export.pdf complete)"
                    : "the worker has ended after the receipt (FileExported, plus the grace, and no export.pdf)");
                return;
            case DocumentWaitStep.LingerOver:
                EndDocumentJob(job, "no sign of the worker 120000 ms after the receipt; giving up on it");
                return;
        }
        ScheduleDocumentPoll(job);
    }

    /// <summary>
    /// Idempotent: only the first call per job sends a receipt and sets AnsweredAtMs, which the
    /// 120000 ms linger limits count from.
    /// </summary>
    private void AnswerDocumentJob(DocumentJob job, ReceiptPayload payload, string note)
    {
        if (job.Answered) return;
        job.Answered = true;
        job.AnsweredAtMs = job.Clock.Elapsed.TotalMilliseconds;
        DocumentLog($"v2 export_document {job.M.CommandId} {payload.Status} {payload.ReasonCode} " +
                    $"in {payload.DurationMs} ms: {note}; {Signals(job)}");
        SendReceipt(job.M, job.Host, payload, true, true);
    }

    /// <summary>
    /// Idempotent. Clearing _documentJob only when it still refers to this job keeps a late end
    /// from freeing a newer job's slot.
    /// </summary>
    private void EndDocumentJob(DocumentJob job, string why)
    {
        if (job.Ended) return;
        job.Ended = true;
        if (ReferenceEquals(_documentJob, job)) _documentJob = null;
        try { job.Options.Dispose(); } catch (Exception e) when (e is not OutOfMemoryException) { }
        // Remove returns false while the folder is still held; such folders are left for the
        // start-up sweep.
        var removed = CadV2Document.Remove(job.Folder, job.OwnerLock);
        DocumentLog($"v2 export_document {job.M.CommandId}: {why}; the folder is " +
                    $"{(removed ? "deleted" : "still held and left for the next start's sweep")}; {Signals(job)}");
    }

    /// <summary>
    /// One-line summary of worker signals, check count and file size for the log lines.
    /// </summary>
    private static string Signals(DocumentJob job) => $"FileExporting {(job.ExportingAtMs is { } a ? $"at {a:0} ms" : "not seen")}, " +
        $"FileExported {(job.EventAtMs is { } b ? $"at {b:0} ms ({job.EventNote})" : "not seen")}" +
        $"{(job.CallEventNote is not null ? " (inside the call: " + job.CallEventNote + ")" : string.Empty)}, " +
        $"{job.Polls} check(s), export.pdf {(job.Watch.Present ? job.Watch.Size + " bytes" : "absent")}";

    /// <summary>Logs the end of the wait and hands reading, hashing and the upload of the
    /// complete PDF to a worker off the UI thread.</summary>
    private void StartDocumentSend(DocumentJob job, double now)
    {
        // The dispatcher is captured here, on the Revit thread, before the work moves to the
        // thread pool.
        var m = job.M; var commandId = m.CommandId; var text = CadV2Document.Text; var dispatcher = _pane?.Dispatcher;
        var modelChanged = false;
        try {
            // A revision different from the one recorded after Export is passed to the send as
            // modelChanged.
            modelChanged = !string.Equals(_tracker.Revision(job.Key), job.Revision, StringComparison.Ordinal);
            DocumentLog($"v2 export_document {commandId}: the wait ended at {now:0} ms " +
                        $"({now - job.CallEndMs:0} ms after Export returned) on a complete export.pdf, " +
                        $"{(job.EventAtMs is { } b ? $"FileExported {now - b:0} ms before" : "without FileExported")}; " +
                        $"{Signals(job)}; reading, hashing and PUT to {CadV2Export.SafeUrl(job.Url)} off the UI thread");
        } catch (Exception ex) {
            AbortDocumentJob(job, ex, "preparing the send", false);
            return;
        }
        // Reading stops any queued poll, and marking the job answered keeps the poll and abort
        // paths from sending a second receipt.
        job.Reading = true;
        job.Answered = true;
        job.AnsweredAtMs = now;
        try {
            Task.Run(() => SendDocumentAsync(job, m, commandId, text, dispatcher, modelChanged));
        } catch (Exception ex) {
            // If the task cannot be started, answered is reset so AbortDocumentJob can still send
            // a failure receipt.
            job.Answered = false;
            AbortDocumentJob(job, ex, "starting the send", false);
        }
    }

    /// <summary>Every FileExportedEventArgs field is read inside the handler, so the event
    /// path holds no reference to the document afterwards.</summary>
    private void OnFileExported(object sender, FileExportedEventArgs e)
    {
        var job = _documentJob;
        var lastFolder = _lastDocumentFolder;
        // With no job and no previous folder there is nothing to match or log, so the event
        // arguments are not read at all.
        if (job is null && lastFolder is null) return;
        string path;
        bool background;
        RevitAPIEventStatus status;
        string format;
        Document? doc;
        try {
            path = e.Path;
            background = e.BackgroundOperation;
            status = e.Status;
            format = e.Format.ToString();
            doc = e.Document;
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            DocumentLog("v2 FileExported unreadable: " + ex.GetType().Name);
            return;
        }
        // For an ended job, only events inside the last export folder are logged, and nothing is
        // recorded.
        if (job is null || job.Ended) {
            if (lastFolder is not null && CadV2Document.IsUnder(lastFolder, path))
                DocumentLog($"v2 FileExported for an export_document that has ended: background={background} status={status} format={format}");
            return;
        }
        var inFolder = CadV2Document.IsUnder(job.Folder, path);
        var sameDocument = false;
        try { sameDocument = doc is not null && doc.IsValidObject && Key(doc) == job.Key; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // An event belongs to this export if its path is inside the job folder, or if it is a
        // background event for the same document with an empty path; e.g. background=true, same
        // key and path "" counts as ours.
        var ours = inFolder || (background && sameDocument && string.IsNullOrEmpty(path));
        var atMs = job.Clock.Elapsed.TotalMilliseconds;
        var where = inFolder ? "in the export folder" : string.IsNullOrEmpty(path) ? "empty" : "elsewhere";
        DocumentLog($"v2 export_document {job.M.CommandId}: FileExported at {atMs:0} ms " +
                    $"({(job.Returned ? $"{atMs - job.CallEndMs:0} ms after Export returned" : "inside the Export call")}): " +
                    $"background={background} status={status} format={format} path {where}, " +
                    $"document {(sameDocument ? "this one" : doc is null ? "none" : "another")}{(ours ? "" : "; not this export's")}");
        if (!ours) return;
        var note = $"{status}, background={background}";
        // Events inside the Export call are noted once, in CallEventNote, but never count as the
        // worker finishing.
        if (!job.Returned) {
            job.CallEventNote ??= note;
            return;
        }
        // Only the first matching event after the call is kept, so its time and status stay fixed
        // for Decide.
        if (job.EventAtMs.HasValue) return;
        job.EventAtMs = atMs;
        job.EventSucceeded = status == RevitAPIEventStatus.Succeeded;
        job.EventNote = note;
    }

    /// <summary>
    /// Records the first FileExporting time with a path in the job folder or an empty path; unlike
    /// FileExported, it makes no document check.
    /// </summary>
    private void OnFileExporting(object sender, FileExportingEventArgs e)
    {
        var job = _documentJob;
        if (job is null || job.Ended) return;
        string path;
        bool background;
        try {
            path = e.Path;
            background = e.BackgroundOperation;
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            DocumentLog("v2 FileExporting unreadable: " + ex.GetType().Name);
            return;
        }
        var inFolder = CadV2Document.IsUnder(job.Folder, path);
        var atMs = job.Clock.Elapsed.TotalMilliseconds;
        DocumentLog($"v2 export_document {job.M.CommandId}: FileExporting at {atMs:0} ms " +
                    $"({(job.Returned ? "after" : "inside")} the Export call): background={background} " +
                    $"path {(inFolder ? "in the export folder" : string.IsNullOrEmpty(path) ? "empty" : "elsewhere")}");
        if (inFolder || string.IsNullOrEmpty(path)) job.ExportingAtMs ??= atMs;
    }

    private static void SweepDocumentFolders()
    {
        try {
            var root = CadV2Document.ExportRoot();
            // The sweep counts are logged only when it found at least one folder.
            var (deleted, kept) = CadV2Document.Sweep(root);
            if (deleted + kept > 0)
                DocumentLog($"export_document: start-up sweep of {root}: {deleted} folder(s) left by an earlier run deleted, " +
                            $"{kept} kept (in use, or not this plug-in's)");
        } catch (Exception ex) {
            DocumentLog($"export_document: the start-up sweep failed ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>
    /// Validates the document and upload URL, builds the model walk and slicer, then hands the job
    /// to ExportSlice; setup failures send one failure receipt and stop.
    /// </summary>
    private void ExportModel(UIApplication app, V2Message m, V2Host host, Stopwatch admitted)
    {
        var commandId = m.CommandId;
        var doc = CallbackChecks(app, m, host, out var code, out var message);
        if (doc is null) {
            Reject(host, m.Id, commandId, "export_model", m.Document, m.Host, code!, message!, true, true);
            return;
        }
        if (!CadV2.TryUploadUrl(m.UploadUrl, out var uri) || uri is null) {
            Reject(host, m.Id, commandId, "export_model", m.Document, m.Host,
                "INVALID_REQUEST", "payload.uploadUrl is not an allowed upload URL; nothing was exported",
                true, true);
            return;
        }
        ExportJob job;
        try {
            // A null view means there is no 3D view to send, which is answered as not retryable
            // NOT_FOUND.
            var view = Ex.RevitModelExport.ViewToExport(doc);
            if (view is null) {
                SendReceipt(m, host, CadV2Export.Failed(commandId, "NOT_FOUND",
                    "There is no 3D view to send. Open a 3D view in Revit and try again.",
                    admitted.ElapsedMilliseconds, false, null), true, true);
                return;
            }
            var key = Key(doc);
            // The last argument is the admission time on the slicer's clock; e.g. NowMs 50000 with
            // 120 ms elapsed gives 49880, so the budget counts from admission.
            var slicer = new ExportSlicer(m.TimeBudgetMs, m.MaxBytes, _tracker.Revision(key), null,
                ExportSlicer.NowMs() - admitted.Elapsed.TotalMilliseconds);
            // The callback logs how long each individual call inside the walk took.
            var walk = new Ex.RevitModelExport(doc, view, m.MaxBytes, (what, callMs) =>
                DraraNex.Utils.DevBuildLog.Write($"v2 export_model {commandId}: one {what} call took {callMs:0} ms"));
            job = new ExportJob {
                M = m, Host = host, Doc = doc, Key = key, View = view, ViewName = view.Name,
                Url = uri, AppVersion = app.Application.VersionNumber, Walk = walk, Slicer = slicer,
                Clock = admitted
            };
        } catch (Exception ex) {
            SendReceipt(m, host, CadV2Export.FailedBy(commandId, ex, m.MaxBytes, admitted.ElapsedMilliseconds, null),
                true, true);
            return;
        }
        DraraNex.Utils.DevBuildLog.Write($"v2 export_model {commandId}: view \"{job.ViewName}\", " +
            $"{admitted.ElapsedMilliseconds} ms after admission, budget {m.TimeBudgetMs} ms, max {m.MaxBytes} bytes, " +
            $"{Ex.RevitModelExport.ExcludedCategoryCount} terrain/site categories left out");
        // The slicing continues from here; the receipts for this export come from ExportSlice and
        // the code it uses.
        ExportSlice(job);
    }
}

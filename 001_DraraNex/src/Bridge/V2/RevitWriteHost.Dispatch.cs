/*
 * Handles each raw bridge message from the web-app pane. It parses and verifies the message
 * against the trust settings and answers any refusal, then either answers cad.hello and
 * cad.receipt.query itself or admits a signed command through the gate and sends it down a route.
 * Compilation runs on a thread-pool task and comes back through the pane's dispatcher, while every
 * step that touches Revit is queued as a work item that ExecutePending drains on the Revit thread.
 * The work queue, the gate and the live document state are mostly read and written under _lock.
 * While work or an undo is pending, the idle-gate timer keeps raising the external event.
 */
using System.Diagnostics;
using System.Windows.Threading;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using DraraNex.UI;
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

/// <summary>
/// The v2 write lane: <c>cad.hello</c>, <c>cad.receipt.query</c> and the signed commands of the
/// bridge contract v2.
///
/// Threading. The web-app thread enqueues work items and raises the external event; every Revit
/// touch runs on the Revit thread inside <see cref="ExecutePending"/>, itself run by the one
/// external event.
/// </summary>
public sealed partial class RevitWriteHost
{
    // ======================================================= dispatch

    public void OnMessage(WebAppPane pane, string raw, V2Host liveHost)
    {
        // The pane is kept so Nudge can find its dispatcher and CallbackChecks can compare against
        // the pane's current host.
        _pane = pane;
        // One timestamp serves both the parser's signing criteria and the later time checks, so
        // both judge the same instant.
        var now = DateTimeOffset.UtcNow;
        var criteria = new CadV2Signing { Trust = _trust, Now = now, LiveHost = liveHost };
        var parsed = CadV2Parser.Parse(raw, criteria);
        // A null Message means parsing or verification refused the input; Code and Error say why.
        if (parsed.Message is null) {
            DevBuildLog.Write($"v2 refused {parsed.RequestType ?? "?"} {parsed.CommandId ?? parsed.Id ?? "-"}{(parsed.CommandId is not null && !parsed.Verified ? " (commandId unverified)" : "")}: {parsed.Code} {parsed.Error}");
            // A receipt-style rejection is possible only when both the command id and the request
            // id are known. The gate records the refusal under the lock, and its result is passed
            // on as the duplicatePending argument. A missing kind falls back to "execute".
            if (parsed.CommandId is not null && parsed.Id is not null) {
                bool duplicatePending;
                lock (_lock) duplicatePending = _gate.RecordRefusal(parsed);
                Reject(
                    liveHost,
                    parsed.Id,
                    parsed.CommandId,
                    parsed.CommandKind ?? "execute",
                    null,
                    liveHost,
                    parsed.Code,
                    parsed.Error,
                    duplicatePending);
            }
            else {
                // Without both ids, the refusal is mapped to a plain error envelope addressed by
                // whatever request id and type were parsed.
                var (errorCode, errorMessage) = CadV2Envelopes.ErrorFor(parsed.Code, parsed.Error);
                Send(CadV2Envelopes.Error(parsed.Id, liveHost, LiveDocument(), errorCode, errorMessage, parsed.RequestType), liveHost);
            }
            return;
        }
        var message = parsed.Message;

        // Hello checks run in a fixed order: the nonce is consumed first, then the time check,
        // then the protocol minor. The first failure wins, so a reused nonce reports BAD_NONCE
        // even if the message is also out of time.
        if (message.Type == "cad.hello") {
            string? helloCode = null;
            string? helloReason = null;
            lock (_lock) {
                if (!_gate.UseNonce(message.Nonce)) {
                    helloCode = "BAD_NONCE";
                    helloReason = "this nonce was already used in this session";
                }
                else {
                    helloCode = CadV2Gate.TimeCheck(message, now, out helloReason);
                }
                if (helloCode is null && !CadV2.HelloMinorAccepted(message.HelloMinor)) {
                    helloCode = "UNSUPPORTED";
                    helloReason = "this host speaks bridge protocol 2.2 (signed commands): send cad.hello with payload {\"minor\": 2}";
                }
                // HelloOk is set only when every check passed, and still inside the lock.
                if (helloCode is null) _gate.HelloOk = true;
            }
            if (helloCode is not null) {
                DevBuildLog.Write("v2 hello refused " + helloCode + ": " + helloReason);
                Send(CadV2Envelopes.Error(message.Id, liveHost, LiveDocument(), helloCode, helloReason, message.Type), liveHost);
                return;
            }
            // The flag is set before the task starts, so the compiler warm-up begins after the
            // first accepted hello and not on later ones.
            if (!_warmed) {
                _warmed = true;
                var warmProfile = Profile();
                Task.Run(() => {
                    var watch = Stopwatch.StartNew();
                    var failure = CSharpCompiler.WarmUp(warmProfile);
                    DevBuildLog.Write($"v2 C# warm-up {(failure is null ? "ok" : "failed: " + failure)} in {watch.ElapsedMilliseconds} ms");
                });
            }
            // The hello result is built on the Revit thread because it reads the active document,
            // and ObserveLive refreshes the live state that later staleness checks use.
            Enqueue(app => {
                var doc = app.ActiveUIDocument?.Document;
                var document = ObserveLive(app, liveHost);
                var snapshotState = SnapshotRules.State(doc is null ? null : DocInfo(doc), ConsentNow());
                Send(CadV2Envelopes.HelloResult(message.Id, liveHost, document, _gate.WriteEnabled, snapshotState, _announceConsequences), liveHost);
            });
            return;
        }
        // A receipt query goes through the same nonce and time checks, then a staleness check
        // against the live host and document, and only then the ledger lookup.
        if (message.Type == "cad.receipt.query") {
            string? queryCode;
            string? queryReason;
            ReceiptPayload? stored = null;
            lock (_lock) {
                if (!_gate.UseNonce(message.Nonce)) {
                    queryCode = "BAD_NONCE";
                    queryReason = "this nonce was already used in this session";
                }
                else {
                    queryCode = CadV2Gate.TimeCheck(message, now, out queryReason);
                }
            }
            if (queryCode is null) {
                var stale = _gate.StaleReason(message, new LiveState { Host = liveHost, Document = LiveDocument() });
                if (stale is not null) {
                    queryCode = "STALE_DOCUMENT";
                    queryReason = stale;
                }
            }
            if (queryCode is null) {
                // The ledger lookup runs only when no earlier check failed. A command id with no
                // record leaves stored null, and a query result is still sent.
                lock (_lock) stored = _gate.Ledger.Stored(message.QueryCommandId);
            }
            if (queryCode is not null) {
                Send(CadV2Envelopes.Error(message.Id, liveHost, LiveDocument(), queryCode, queryReason, message.Type), liveHost);
                return;
            }
            DevBuildLog.Write($"v2 receipt.query {message.QueryCommandId}: found={stored is not null} status={stored?.Status}");
            Send(CadV2Envelopes.QueryResult(message.Id, liveHost, LiveDocument(), message.QueryCommandId, stored), liveHost);
            return;
        }
        // Every other message type is treated as a command, and the gate's Admit decides it under
        // the lock against a snapshot of the live host and document.
        var live = new LiveState { Host = liveHost, Document = LiveDocument() };
        CadV2Gate.Verdict verdict;
        lock (_lock) verdict = _gate.Admit(message, live, now);
        if (!verdict.Accepted) {
            DevBuildLog.Write($"v2 command {message.CommandId} ({message.Kind}) refused {verdict.Code}: {verdict.Message}");
            // A DUPLICATE refusal is answered as a rejected receipt that carries the gate's
            // ledger, with zero duration and no document change. Every other refusal goes through
            // Reject using the message's own document and host.
            if (verdict.Code == "DUPLICATE") {
                SendReceipt(message, liveHost, new ReceiptPayload {
                    CommandId = message.CommandId,
                    Kind = message.Kind,
                    Status = "rejected",
                    ReasonCode = "DUPLICATE",
                    Message = verdict.Message,
                    DurationMs = 0,
                    Ledger = verdict.Ledger,
                    DocumentChanged = false,
                });
            }
            else {
                Reject(liveHost, message.Id, message.CommandId, message.Kind, message.Document, message.Host, verdict.Code, verdict.Message);
            }
            return;
        }
        DevBuildLog.Write($"v2 command {message.CommandId} ({message.Kind}) accepted, signed by {message.SignedBy}: \"{CadV2Envelopes.Truncate(message.Summary, 80, "…[truncated]")}\" plan={message.PlanId ?? "-"} step={message.StepId ?? "-"} snapshot={message.SnapshotPolicy ?? "-"} budget={message.TimeBudgetMs} revision={message.Document?.Revision}{(message.Scope is { } s ? $" scope=[ids {s.Ids.Count}, categories {string.Join("/", s.Categories)}, fromPlans {s.FromPlans.Count}{(s.ModifyPlansPresent ? $", modifyPlans {s.ModifyPlans.Count}, modifyIds {s.ModifyIds.Count} (v2)" : "")}]" : "")}");
        // The route decides where the work runs: compile on a pool thread, everything else queued
        // for the Revit thread.
        switch (CadV2.RouteOf(message.Kind)) {
            case V2Route.Compile: {
                // Compilation is pure: it runs off the Revit thread, so a compile error never
                // blocks Revit; the result hops back through the pane's dispatcher.
                var profile = Profile();
                var code = message.Code!;
                var dispatcher = pane.Dispatcher;
                Task.Run(() => {
                    CompileResult compiled;
                    // A compiler exception is turned into a COMPILE_ERROR result, so AfterCompile
                    // is reached on every path.
                    try { compiled = CSharpCompiler.Compile(code, profile, message.Consents, message.PolicyMode); }
                    catch (Exception e) { compiled = new CompileResult { ReasonCode = "COMPILE_ERROR", Message = "the compiler failed: " + e.Message }; }
                    // BeginInvoke returns the result to the pane's dispatcher thread, from which
                    // AfterCompile queues any Revit work.
                    dispatcher.BeginInvoke(new Action(() => AfterCompile(message, liveHost, compiled)));
                });
                return;
            }
            case V2Route.Undo:
                Enqueue(app => StartUndo(app, message, liveHost));
                return;
            case V2Route.Restore:
                Enqueue(app => Restore(app, message, liveHost));
                return;
            case V2Route.Capture:
                Enqueue(app => Capture(app, message, liveHost));
                return;
            case V2Route.ExportModel: {
                // The stopwatch starts at admission rather than when the work runs, so time spent
                // waiting in the queue counts against the budget.
                var admitted = Stopwatch.StartNew(); // whole-command budget, started at admission
                Enqueue(app => ExportModel(app, message, liveHost, admitted));
                return;
            }
            case V2Route.ExportDocument: {
                // As with the model export, queue wait counts toward this export's budget.
                var documentAdmitted = Stopwatch.StartNew();
                Enqueue(app => ExportDocument(app, message, liveHost, documentAdmitted));
                return;
            }
            default:
                // Any other route: typed and refused, never a silent fallthrough.
                Reject(liveHost, message.Id, message.CommandId, message.Kind ?? "execute", message.Document, message.Host, "UNSUPPORTED", CadV2.UnroutedMessage(message.Kind), true, true);
                return;
        }
    }

    /// <summary>
    /// Runs on the pane's dispatcher thread after compilation. Every outcome is written to the code
    /// policy log first. A failed compile becomes a rejected receipt with no document change and
    /// both snapshot flags set. A successful one is queued as RunQuery for kind "query", otherwise
    /// as ExecuteCode.
    /// </summary>
    private void AfterCompile(V2Message m, V2Host host, CompileResult compiled)
    {
        DevBuildLog.Write($"v2 command {m.CommandId} compile {(compiled.Ok ? "ok" : compiled.ReasonCode)} in {compiled.CompileMs} ms{(compiled.Ok ? "" : ": " + compiled.Message)}");
        CodePolicyLog.Record(m.CommandId!, m.Kind, m.Code, m.Consents, compiled);
        if (!compiled.Ok) {
            SendReceipt(m, host, new ReceiptPayload {
                CommandId = m.CommandId,
                Kind = m.Kind,
                Status = "rejected",
                ReasonCode = compiled.ReasonCode,
                Message = compiled.Message,
                DurationMs = compiled.CompileMs,
                Changed = null,
                Screen = compiled.Screen,
                DocumentChanged = false,
            }, enqueueSnapshot: true, enqueueSnapshotRefreshed: true);
            return;
        }
        if (m.Kind == "query") {
            Enqueue(app => RunQuery(app, m, host, compiled));
            return;
        }
        Enqueue(app => ExecuteCode(app, m, host, compiled));
    }

    // ======================================================= work on the Revit thread

    private void Enqueue(Action<UIApplication> work)
    {
        // The item is queued under the lock before the event is raised. A failed raise is only
        // logged, because the idle-gate timer raised next will retry it.
        lock (_lock) _work.Enqueue(work);
        if (!_raise()) DevBuildLog.Write("v2: the external event could not be raised");
        // Raise the idle gate now; ExecutePending lowers it only once the queue is fully drained
        // and no undo is pending.
        Nudge(true);
    }

    /// <summary>
    /// Raises or lowers the idle gate: while it is up, a timer on the pane's thread raises the
    /// external event again every 250 ms, so queued work and a pending undo are picked up even
    /// when Revit does not call back on its own.
    /// </summary>
    private void Nudge(bool on)
    {
        // Lowering only stops the timer; the instance is kept and restarted on the next raise.
        if (!on) { _nudge?.Stop(); return; }
        if (_nudge is null) {
            // With no pane dispatcher yet, no timer is created, and queued work waits for the next
            // raise of the external event.
            if (_pane?.Dispatcher is not { } dispatcher) return;
            // Background priority with a 250 ms interval; each tick only raises the event, and the
            // draining happens in ExecutePending.
            _nudge = new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => {
                if (!_raise()) DevBuildLog.Write("v2: the external event could not be raised");
            }, dispatcher);
        }
        _nudge.Start();
    }

    /// <summary>The C# profile for the Revit API this process loaded, built once.</summary>
    private CodeProfile Profile() =>
        _profile ??= CodeProfile.Revit(typeof(Document).Assembly.Location, typeof(UIApplication).Assembly.Location);

    /// <summary>Runs pending work and owns the external-event quiescence state machine.</summary>
    public void ExecutePending(UIApplication app)
    {
        // The lock is taken once per item, so items queued while another runs are drained in the
        // same pass.
        while (true) {
            Action<UIApplication> item;
            lock (_lock) {
                if (_work.Count == 0) break;
                item = _work.Dequeue();
            }
            // A failing item is logged and skipped, so the remaining queue still runs.
            try { item(app); } catch (Exception e) { DevBuildLog.Write("v2 work item failed: " + e); }
        }
        // The undo timeout is checked after the queue is drained, on every external-event
        // callback.
        CheckUndoTimeout();
        lock (_lock) {
            // The gate is lowered only when the queue is empty and no undo is pending. Otherwise
            // the timer keeps raising the event.
            if (_work.Count == 0 && _pendingUndo is null) Nudge(false);
        }
    }

    /// <summary>Whether a v2 work item is queued (used to extend the external-event quiescence).</summary>
    public bool HasPendingWork() { lock (_lock) return _work.Count > 0; }

    // ======================================================= shared helpers

    private V2Document? ObserveLive(UIApplication app, V2Host host)
    {
        // With no active document, the live state keeps the host, and both its document and key
        // are cleared.
        var doc = app.ActiveUIDocument?.Document;
        if (doc is null) {
            lock (_lock) { _live = new LiveState { Host = host, Document = null }; _liveKey = null; }
            return null;
        }
        var key = Key(doc);
        // The revision comes from the tracker bound to this document's key, so it changes only as
        // the tracker records changes.
        var tracked = _tracker.Bind(key, DocId(doc));
        var document = new V2Document { Id = DocId(doc), Revision = tracked.Revision };
        lock (_lock) { _live = new LiveState { Host = host, Document = document }; _liveKey = key; }
        return document;
    }

    /// <summary>
    /// The callback-time checks every v2 command re-runs on the Revit thread: expiry, the same
    /// document object, an unchanged revision, the live host, the live connection, and a
    /// non-read-only, transaction-free document. Null means the command must be rejected and why.
    /// </summary>
    private Document? CallbackChecks(UIApplication app, V2Message m, V2Host host, out string? code, out string? message)
    {
        // The document is read before ObserveLive, and the checks run in order: expiry, document
        // id, revision, live session host, then read-only or open transaction. The first failure
        // sets code and message and returns null.
        var doc = app.ActiveUIDocument?.Document;
        var now = ObserveLive(app, host);
        code = message = null;
        var clock = DateTimeOffset.UtcNow;
        if (m.ExpiresAt < clock) { code = "EXPIRED"; message = $"expired before the host could run it (expiresAt {m.ExpiresAt:O}, host time {clock:O})"; return null; }
        if (doc is null || now is null || !now.SameId(m.Document)) { code = "STALE_DOCUMENT"; message = doc is null ? "no document is open" : "the active document is not the command's document"; return null; }
        // For example, a command prepared at revision 3 against a document now at revision 4 is
        // refused as STALE_DOCUMENT and names both revisions.
        if (!now.SameAs(m.Document)) { code = "STALE_DOCUMENT"; message = $"the document changed since this action was prepared (revision {m.Document?.Revision}, now {now.Revision})"; return null; }
        if (_pane?.CurrentV2Host() is not { } currentHost || !currentHost.SameAs(host)) { code = "STALE_DOCUMENT"; message = "the bridge session changed"; return null; }
        // IsModifiable is checked explicitly so a document with an open transaction is refused
        // before any transaction is started.
        if (doc.IsReadOnly || doc.IsModifiable) { code = "INTERNAL"; message = doc.IsReadOnly ? "the document is read-only" : "the document has an open transaction"; return null; }
        return doc;
    }

    private static SnapshotDocInfo DocInfo(Document doc)
    {
        var cloud = false;
        // If reading IsModelInCloud throws, the exception is swallowed and the document is treated
        // as not in the cloud.
        try { cloud = doc.IsModelInCloud; } catch { }
        return new SnapshotDocInfo(DocId(doc), doc.PathName, doc.IsModified, doc.IsWorkshared, cloud, doc.IsReadOnlyFile);
    }
}

/*
 * Runs an agent's compiled query script inside a Revit transaction that is always rolled back,
 * then turns what happened into one receipt, checking in turn for a document revision change or
 * failed rollback, camera moves it could not undo, element ids gained or lost, and script failure.
 * Capture checks the requested views and zoom targets, renders one image, splits it into chunks
 * sent ahead of its receipt, and still fails the capture if the revision changed. Changes and the
 * Physical helpers reduce an undo commit's ids to model elements with a bounding box, counting
 * created ones per category. StartUndo resolves its targets, handles camera-only undo directly,
 * and otherwise stores the pending undo under _lock before posting it. _inCommand holds the
 * command id only while a script or render runs and is cleared in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

public sealed partial class RevitWriteHost
{
    /// <summary>
    /// Ends a transaction group and always disposes it through the using block. A group still
    /// Started is rolled back, and the result is true only if RollBack reports RolledBack. Any
    /// exception is logged and returns false, so callers must treat false as "state unknown".
    /// </summary>
    private bool EndGroup(TransactionGroup group, bool rollBack, string key, string label, string commandId, bool discard)
    {
        try
        {
            using (group)
            {
                TransactionStatus status = group.GetStatus();
                if (status == TransactionStatus.Started)
                {
                    TransactionStatus ended = group.RollBack();
                    // The tracker discards the agent's own entries whether or not RollBack reached
                    // RolledBack.
                    if (discard) _tracker.DiscardOwn(key, label, commandId);
                    return ended == TransactionStatus.RolledBack;
                }
                // A group that already ended counts as rolled back unless it was committed.
                return status != TransactionStatus.Committed;
            }
        }
        catch (Exception ex)
        {
            DevBuildLog.Write("v2 command " + commandId + ": the transaction group could not be rolled back: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Maps each non-type, view-independent element that PhysicalElement accepts to its category
    /// name, keyed by the element id value.
    /// </summary>
    private static Dictionary<long, string> PhysicalIndex(Document doc)
    {
        var index = new Dictionary<long, string>();
        foreach (Element element in new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent())
            if (PhysicalElement(element, out string category)) index[element.Id.Value] = category;
        return index;
    }

    // --- execution -------------------------------------------------------

    private void RunQuery(UIApplication app, V2Message m, V2Host host, CompileResult compiled)
    {
        // Times the whole command, including checks and receipt building, for DurationMs;
        // result.ElapsedMs is only the script run.
        var sw = Stopwatch.StartNew();
        Document? doc = CallbackChecks(app, m, host, out string reason, out string text);
        if (doc == null)
        {
            // Without a usable document nothing ran, but the rejection still marks the state as
            // unknown.
            Reject(host, m.Id, m.CommandId, "query", m.Document, m.Host, reason, text, writeWasDispatched: true, stateUnknown: true);
            return;
        }
        UIDocument uidoc = app.ActiveUIDocument!;
        string key = Key(doc);
        // Revision read before the run and compared afterwards; any difference is a violation even
        // when the rollback succeeded.
        string revBefore = _tracker.Revision(key);
        CameraGuard camera;
        try
        {
            // Cameras are recorded before the script can move them; if they cannot be read, the
            // query is refused and never runs.
            camera = CameraGuard.Take(doc);
        }
        catch (Exception ex)
        {
            Reject(host, m.Id, m.CommandId, "query", m.Document, m.Host, "INTERNAL", "the views' cameras could not be read, nothing ran: " + ex.Message, writeWasDispatched: true, stateUnknown: true);
            return;
        }
        long? activeViewToRestore = null;

        JsonNode? json = null;
        bool jsonTruncated = false;
        // -1 marks a delta that could not be computed; it never triggers the element-change
        // branch, which needs a count above zero.
        int deltaAdded = -1, deltaRemoved = -1;
        // The query runs inside an always-rolled-back transaction, so no
        // element modification survives it. What the script did is checked
        // after it runs, against the document.
        bool transactionRolledBack;
        RunResult result;
        // Cleared in the finally block below, so it is null again even when the run throws.
        _inCommand = m.CommandId;
        try
        {
            // Ids are taken before the transaction starts so the comparison below sees exactly
            // what the script added or removed.
            var idsBefore = AllIds(doc);
            using (var t = new Transaction(doc, "Contoso Assistant query"))
            {
                FailureHandlingOptions options = t.GetFailureHandlingOptions();
                // Failures are collected instead of shown, and cleared after rollback so nothing
                // from the discarded changes is left behind.
                options.SetFailuresPreprocessor(new FailureCollector());
                options.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(options);
                t.Start();
                try
                {
                    // The script receives the document and UI document; its returned value is
                    // serialized through the callback into json and jsonTruncated.
                    result = CSharpCompiler.Run(compiled.Image, new object?[] { doc, uidoc }, m.TimeBudgetMs,
                        value => { var s = SerializeResult(value); json = s.Json; jsonTruncated = s.Truncated; },
                        compiled.Pdb, RevitLibraryFamilies.Hooks(doc, m.Consents));
                }
                catch (Exception ex)
                {
                    // A throwing script becomes a RUNTIME_ERROR result, and execution still falls
                    // through to the camera restore and rollback below.
                    result = new RunResult { ReasonCode = "RUNTIME_ERROR", Message = ex.GetType().Name + ": " + ex.Message + "; rolled back" };
                }

                // resolve the requested view before the rollback
                if (result.Ok && result.ViewRequests > 0)
                {
                    // Only the view id is kept; the view is activated after the receipt is
                    // decided, and only if the query succeeded. A refused request turns the result
                    // into NOT_FOUND.
                    try { activeViewToRestore = RevitViews.ResolveRequest(doc, result.ViewRequest).Id.Value; }
                    catch (RevitCapture.Refusal r) { result = result.Fail("NOT_FOUND", "open_view: " + r.Message); }
                }

                // Camera restore inside the transaction is best effort; a failure is only logged
                // because NotBack checks the cameras again after the transaction.
                try { camera.SetBack(doc); }
                catch (Exception ex) { DevBuildLog.Write("v2 query " + m.CommandId + ": camera put-back failed: " + ex.Message); }

                try
                {
                    // Computed before the rollback so elements the script created still exist.
                    // With ids {1,2,3} before and {1,2,4,5} after, added is 2 and removed is 1,
                    // reported as 3 elements.
                    var idsAfter = AllIds(doc);
                    deltaAdded = idsAfter.Count(id => !idsBefore.Contains(id));
                    deltaRemoved = idsBefore.Count(id => !idsAfter.Contains(id));
                }
                catch { }

                // If the script ended the transaction itself, only a RolledBack status counts; a
                // committed transaction gives false and a violation.
                if (t.GetStatus() == TransactionStatus.Started) transactionRolledBack = t.RollBack() == TransactionStatus.RolledBack;
                else transactionRolledBack = t.GetStatus() == TransactionStatus.RolledBack;
            }
        }
        catch (Exception ex)
        {
            // Exceptions around the transaction, for instance from creating or starting it, are
            // recorded as rolled back with a runtime error.
            result = new RunResult { ReasonCode = "RUNTIME_ERROR", Message = ex.GetType().Name + ": " + ex.Message + "; rolled back" };
            transactionRolledBack = true;
        }
        finally
        {
            _inCommand = null;
        }

        // the camera put-back above is unchecked: a move it could not undo is reported in the receipt
        List<string> notBack;
        try
        {
            // A second restore attempt runs outside the transaction, and only the views still off
            // after it are reported.
            notBack = camera.NotBack(doc);
            if (notBack.Count > 0)
            {
                camera.SetBack(doc);
                notBack = camera.NotBack(doc);
            }
        }
        catch (Exception ex) { notBack = new List<string> { "(unreadable: " + ex.Message + ")" }; }

        string revAfter = _tracker.Revision(key);
        var fullOutput = new OutputInfo(json, result.Text, jsonTruncated || result.TextTruncated);
        ReceiptPayload finalReceipt;
        // Checks run in priority order: revision change or failed rollback, cameras not restored,
        // element delta, script failure, success. DocumentChanged is true when the revision moved
        // despite rollback, and null when rollback itself failed.
        if (!string.Equals(revBefore, revAfter, StringComparison.Ordinal) || !transactionRolledBack)
            finalReceipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "query", Status = "failed", ReasonCode = "READ_ONLY_VIOLATION",
                Message = transactionRolledBack ? $"the document changed although the query was rolled back (revision {revBefore} -> {revAfter}); check the model" : "the query's transaction could not be rolled back; check the model",
                DurationMs = sw.ElapsedMilliseconds, Output = fullOutput, Screen = compiled.Screen, DocumentChanged = transactionRolledBack ? true : null };
        else if (notBack.Count > 0)
        {
            // Names at most the first four views, quoted.
            finalReceipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "query", Status = "failed", ReasonCode = "READ_ONLY_VIOLATION",
                Message = "the query moved the camera of " + string.Join(", ", notBack.Take(4).Select(n => "\"" + n + "\"")) + " and the host could not set it back; check the view",
                DurationMs = sw.ElapsedMilliseconds, Output = fullOutput, Screen = compiled.Screen };
        }
        else if (deltaAdded > 0 || deltaRemoved > 0)
            finalReceipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "query", Status = "failed", ReasonCode = "READ_ONLY_VIOLATION",
                Message = $"the query tried to change {deltaAdded + deltaRemoved} element(s) ({deltaAdded} created, {deltaRemoved} deleted); rolled back",
                DurationMs = sw.ElapsedMilliseconds, Output = fullOutput, Screen = compiled.Screen, DocumentChanged = false };
        else if (!result.Ok)
            finalReceipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "query", Status = "failed", ReasonCode = result.ReasonCode, Message = result.Message,
                DurationMs = sw.ElapsedMilliseconds, Output = result.Text is not null ? new OutputInfo(null, result.Text, result.TextTruncated) : null, Screen = compiled.Screen, DocumentChanged = false };
        else
            finalReceipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "query", Status = "succeeded", Message = "read-only; rolled back", DurationMs = sw.ElapsedMilliseconds, Output = fullOutput, Screen = compiled.Screen, DocumentChanged = false };
        // Activating the requested view only happens on success, and its note is appended to the
        // receipt message.
        if (activeViewToRestore is long opened && finalReceipt.Status == "succeeded")
            finalReceipt = finalReceipt.WithMessage(CadV2Views.WithNotes(new[] { RevitViews.Activate(app, opened) }, finalReceipt.Message ?? ""), null);

        DevBuildLog.Write($"v2 query {m.CommandId} {finalReceipt.Status} {finalReceipt.ReasonCode} in {finalReceipt.DurationMs} ms (run {result.ElapsedMs} ms) revision {revBefore} -> {revAfter}, ids +{deltaAdded} -{deltaRemoved}");
        // Always reported with side effects and a dispatched write, since the script did run
        // against the document.
        SendReceipt(m, host, finalReceipt, sideEffectsOccurred: true, writeWasDispatched: true);
    }

    // Every id in the document, used to compute a query's element delta.
    private static HashSet<long> AllIds(Document doc)
    {
        var ids = new HashSet<long>();
        // Collecting instances and types separately and merging them into one set covers every
        // element id once.
        foreach (ElementId id in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds()) ids.Add(id.Value);
        foreach (ElementId id in new FilteredElementCollector(doc).WhereElementIsElementType().ToElementIds()) ids.Add(id.Value);
        return ids;
    }

    private void Capture(UIApplication app, V2Message m, V2Host host)
    {
        var sw = Stopwatch.StartNew();
        // Same document checks as a query; a failure rejects the capture with unknown state.
        Document? doc = CallbackChecks(app, m, host, out string reason, out string text);
        if (doc == null)
        {
            Reject(host, m.Id, m.CommandId, "capture", m.Document, m.Host, reason, text, writeWasDispatched: true, stateUnknown: true);
            return;
        }
        UIDocument uidoc = app.ActiveUIDocument!;
        string key = Key(doc);

        List<Element> zoom;
        View? namedRequest = null;
        try
        {
            // Zoom targets, plan level and named view are resolved before rendering so a bad
            // request is refused before any view is touched.
            zoom = RevitCapture.Resolve(doc, m.ZoomTo);
            if (m.View == "plan") RevitCapture.PlanView(doc, m.Level);
            if (m.View == "named") namedRequest = RevitCapture.NamedView(doc, m.ViewRef);
            // a capture that frames an element refuses an abstract view instead of moving it
            if (zoom.Count > 0) RevitCapture.CheckZoomable(m.View == "named" ? namedRequest : m.View == "current" ? doc.ActiveView : null);
        }
        catch (RevitCapture.Refusal r)
        {
            // The refusal's own code and message go back to the agent unchanged.
            Reject(host, m.Id, m.CommandId, "capture", m.Document, m.Host, r.Code, r.Message, writeWasDispatched: true, stateUnknown: true);
            return;
        }

        string revBefore = _tracker.Revision(key);
        // Compared with the active view after rendering; a difference only adds a note to a
        // successful receipt, it does not fail it.
        long? activeBefore = doc.ActiveView?.Id.Value;
        RevitCapture.Image? image = null;
        string? failure = null;
        _inCommand = m.CommandId;
        try
        {
            // Render runs outside any transaction, so the revision comparison below is the only
            // check that the document stayed unchanged.
            image = RevitCapture.Render(doc, uidoc, m.View, m.Angle, zoom, m.Level, m.MaxDimension, m.Format, namedRequest);
        }
        catch (Exception ex)
        {
            failure = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            _inCommand = null;
        }

        string revAfter = _tracker.Revision(key);
        // Read again through the application, since the active document or view may have changed
        // during the render.
        long? activeAfter = app.ActiveUIDocument?.Document?.ActiveView?.Id.Value;
        var chunks = new List<string>();

        ReceiptPayload receipt;
        // Checks run in priority order: revision change, render failure, size above 3 MiB (3 ×
        // 1024 × 1024 = 3145728 bytes), success.
        if (!string.Equals(revBefore, revAfter, StringComparison.Ordinal))
            receipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "capture", Status = "failed", ReasonCode = "READ_ONLY_VIOLATION", Message = $"the document changed during the capture (revision {revBefore} -> {revAfter}); check the model", DurationMs = sw.ElapsedMilliseconds, DocumentChanged = true };
        else if (failure != null || image == null)
            receipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "capture", Status = "failed", ReasonCode = "RUNTIME_ERROR", Message = "the capture failed: " + failure, DurationMs = sw.ElapsedMilliseconds, DocumentChanged = false };
        else if (image.Bytes.Length > 3 * 1024 * 1024)
            receipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "capture", Status = "failed", ReasonCode = "RUNTIME_ERROR", Message = $"image larger than 3 MiB ({image.Bytes.Length} bytes, {image.Width}x{image.Height} {image.Format})", DurationMs = sw.ElapsedMilliseconds, DocumentChanged = false };
        else
        {
            var captureId = CaptureData.NewCaptureId();
            // The image bytes are split into chunks of 32768 bytes; the receipt carries the chunk
            // count, byte length and a hash of the whole image so the receiver can verify the
            // reassembled image.
            var parts = CaptureData.Chunks(image.Bytes, 32768);
            for (int i = 0; i < parts.Count; i++)
                chunks.Add(CadV2Envelopes.CaptureChunk(m.Id, m.Host ?? host, m.Document, m.CommandId, captureId, i, parts.Count, parts[i]));
            receipt = new ReceiptPayload { CommandId = m.CommandId, Kind = "capture", Status = "succeeded",
                Message = $"{image.What}, {image.Width}x{image.Height} {image.Format}" + (activeBefore != activeAfter ? "; the active view changed during the capture" : ""),
                DurationMs = sw.ElapsedMilliseconds, DocumentChanged = false,
                Capture = new CaptureInfo(captureId, m.View, image.Format, image.Width, image.Height, image.Bytes.Length, CaptureData.Sha256Hex(image.Bytes), parts.Count) };
        }

        DevBuildLog.Write($"v2 capture {m.CommandId} {receipt.Status} {receipt.ReasonCode} in {receipt.DurationMs} ms: {receipt.Message}; {chunks.Count} chunk(s); revision {revBefore} -> {revAfter}; active view {activeBefore} -> {activeAfter}");
        // Chunks go out before the receipt; on any failure the list is empty.
        SendReceipt(m, host, receipt, sideEffectsOccurred: true, writeWasDispatched: true, preReceiptChunks: chunks);
    }

    /// <summary>
    /// Created and modified ids are kept only for physical model elements, while deleted ids are
    /// kept as they are. byCategory is sorted by ordinal category name, e.g. "created Doors +1,
    /// Walls +2", and is empty when nothing physical was created.
    /// </summary>
    private static ChangedSet Changes(Document doc, UndoTracker.Commit commit, out string byCategory)
    {
        var changes = new ChangedSet();
        var createdByCategory = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (long id in commit.Added)
        {
            if (Physical(doc, id, out string category))
            {
                changes.Created.Add(id.ToString(CultureInfo.InvariantCulture));
                createdByCategory[category] = createdByCategory.TryGetValue(category, out int count) ? count + 1 : 1;
            }
        }
        foreach (long id in commit.Modified)
            if (Physical(doc, id, out _)) changes.Modified.Add(id.ToString(CultureInfo.InvariantCulture));
        foreach (long id in commit.Deleted)
            changes.Deleted.Add(id.ToString(CultureInfo.InvariantCulture));
        changes.CreatedCount = changes.Created.Count;
        changes.ModifiedCount = changes.Modified.Count;
        changes.DeletedCount = changes.Deleted.Count;
        byCategory = createdByCategory.Count == 0 ? "" : "created " + string.Join(", ", createdByCategory.Select(kv => $"{kv.Key} +{kv.Value}"));
        return changes;
    }

    /// <summary>
    /// Looks an id up in the document; any exception during lookup counts as not physical.
    /// </summary>
    private static bool Physical(Document doc, long id, out string category)
    {
        category = string.Empty;
        try
        {
            return PhysicalElement(doc.GetElement(new ElementId(id)), out category);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts a non-null element that is not a type, not view-specific, in a model category other
    /// than sketch lines, and has a model bounding box. The category name drops the OST_ prefix, so
    /// OST_Walls gives "Walls"; an INVALID built-in falls back to the category's name.
    /// </summary>
    private static bool PhysicalElement(Element? e, out string category)
    {
        category = string.Empty;
        try
        {
            if (e == null || e is ElementType || e.ViewSpecific) return false;
            Category? cat = e.Category;
            if (cat == null || cat.CategoryType != CategoryType.Model) return false;
            BuiltInCategory builtIn = cat.BuiltInCategory;
            if (builtIn == BuiltInCategory.OST_SketchLines) return false;
            if (e.get_BoundingBox(null) == null) return false;
            category = builtIn != BuiltInCategory.INVALID ? builtIn.ToString().Replace("OST_", "", StringComparison.Ordinal) : cat.Name;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static (JsonNode? Json, bool Truncated) SerializeResult(object? value)
    {
        // Uses RevitValue to turn Revit objects in the result into JSON.
        return ResultJson.Serialize(value, RevitValue, 40000, 5000);
    }

    /// <summary>
    /// ElementId becomes its number, XYZ and UV become arrays of coordinates, an Element becomes
    /// {id, category, name} with a null name if reading it throws, and anything else becomes its
    /// ToString text.
    /// </summary>
    private static JsonNode? RevitValue(object value)
    {
        switch (value)
        {
            case ElementId id:
                return JsonValue.Create(id.Value);
            case XYZ xyz:
                return new JsonArray(JsonValue.Create(xyz.X), JsonValue.Create(xyz.Y), JsonValue.Create(xyz.Z));
            case UV uv:
                return new JsonArray(JsonValue.Create(uv.U), JsonValue.Create(uv.V));
            case Element element:
            {
                string? name = null;
                try { name = element.Name; }
                catch { }
                return new JsonObject { ["id"] = element.Id.Value, ["category"] = element.Category?.Name, ["name"] = name };
            }
            default:
                return JsonValue.Create(value.ToString());
        }
    }

    private SnapshotRecord? CommandSnapshot(string commandId)
    {
        // Under _lock, returns the snapshot named in the command's ledger outcome, or null if
        // there is no entry, no snapshot id, or the id is not found.
        lock (_lock) { return _gate.Ledger.TryGet(commandId, out CadV2Ledger.Entry entry) && entry.Outcome?.Snapshot?.Id is string sid ? _snapshots.Find(sid) : null; }
    }

    private FallbackInfo Fallback(string reason, SnapshotRecord? record)
    {
        // A record whose file no longer exists is treated as no snapshot, and lost edits are only
        // reported for a usable one.
        SnapshotRecord? usable = record != null && File.Exists(record.Path) ? record : null;
        return new FallbackInfo(usable?.Id, reason, usable is null ? null : _tracker.LostEditsSince(usable.Mark));
    }

    private static string FallbackText(SnapshotRecord? record)
    {
        // Starts with a space so it can be appended directly to a message.
        return record == null || !File.Exists(record.Path)
            ? " No snapshot was taken for it."
            : " Restoring snapshot " + record.Id + " returns the document to before the agent (restore_snapshot).";
    }

    // --- undo ------------------------------------------------------------

    private void StartUndo(UIApplication app, V2Message m, V2Host host)
    {
        Document? doc = CallbackChecks(app, m, host, out string reason, out string text);
        if (doc == null)
        {
            Reject(host, m.Id, m.CommandId, "undo", m.Document, m.Host, reason, text, writeWasDispatched: true, stateUnknown: true);
            return;
        }
        string key = Key(doc);

        List<UndoUnit> units;
        SnapshotRecord snapshot;
        List<CadV2Ledger.Entry> cameraOnly;
        // A Refused target resolution is rejected with its code, message and snapshot fallback.
        try { (units, snapshot, cameraOnly) = UndoTargets(m, key); }
        catch (Refused rf) { Reject(host, m.Id, m.CommandId, "undo", m.Document, m.Host, rf.Code, rf.Message, true, true, fallback: rf.Fallback); return; }

        // With no undo units, only camera changes remain; they are handled here and nothing is
        // posted.
        if (units.Count == 0)
        {
            CameraOnlyUndo(doc, m, host, cameraOnly);
            return;
        }

        var pending = new PendingUndo { M = m, Host = host, Fallback = snapshot, Run = new UndoRun { CommandId = m.CommandId, TrackKey = key, Targets = units }, CameraOnly = cameraOnly };
        // Stored under the lock before posting, replacing any earlier pending undo.
        lock (_lock) _pendingUndo = pending;
        PostUndo(app, pending);
    }
}

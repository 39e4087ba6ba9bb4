/*
 * Turns a view reference, whether a View object, an element id, a sheet number or a name, into one
 * non-template, openable view of the active document, refusing ambiguous or unknown references
 * with a Refusal that lists candidates. Activate then switches Revit's UI to that view by id.
 * Around an edit, CameraGuard.Take snapshots every 3D view's live and saved camera; Moved compares
 * against that snapshot, Save or SetBack act on the moved views, and CheckSaved confirms the
 * saves. Cameras are compared as nine-number arrays from Flat, and CameraRecord values can be
 * passed to Reinstate to put cameras back.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using static DraraNex.Bridge.V2.RevitCapture;

namespace DraraNex.Bridge.V2;

/// <summary>cad_revit_open_view: resolve a view reference and make that view
/// the active one. Also keeps the helpers that flatten, record and put back
/// 3D view cameras.</summary>
internal static class RevitViews
{
    /// <summary>
    /// Entries are compared with the ViewType enum rendered as text, so each must match an enum
    /// name exactly, case included.
    /// </summary>
    private static readonly HashSet<string> NoModelTypes = new(StringComparer.Ordinal)
    {
        // View types that draw no model.
        "Legend", "DraftingView", "DrawingSheet", "Schedule", "PanelSchedule", "ColumnSchedule",
        "Report", "CostReport", "LoadsReport", "PresureLossReport", "SystemsAnalysisReport",
    };

    /// <summary>
    /// Used both to refuse a resolved view in Usable and to keep these types out of the suggestion
    /// list in Resolve.
    /// </summary>
    private static readonly HashSet<string> NotOpenable = new(StringComparer.Ordinal)
    {
        "Internal", "ProjectBrowser", "SystemBrowser", "Undefined",
    };

    /// <summary>
    /// True for sheet, schedule and drafting view classes, and for any other view whose type is in
    /// NoModelTypes.
    /// </summary>
    public static bool ShowsNoModel(View v) =>
        v is ViewSheet or ViewSchedule or ViewDrafting || NoModelTypes.Contains(v.ViewType.ToString());

    /// <summary>
    /// Each property read that can throw is guarded, so a description is always produced, such as
    /// "Site" (id 4021, ThreeD, perspective), with ? standing for an unreadable name.
    /// </summary>
    public static string Describe(View v)
    {
        string name;
        try { name = v.Name; } catch { name = "?"; }
        var perspective = false;
        try { perspective = v is View3D m && !m.IsTemplate && m.IsPerspective; } catch { }
        return $"\"{name}\" (id {v.Id.Value}, {v.ViewType}{(perspective ? ", perspective" : "")})";
    }

    /// <summary>Resolve a view reference to one usable Document View. An
    /// integer (or numeric string) is an ElementId; a string is matched
    /// case-insensitively against view names. An ambiguous name is refused
    /// with its ids, and a miss lists printable view names.</summary>
    public static View Resolve(Document doc, string reference)
    {
        var r = reference.Trim();
        // A numeric reference that matches no element falls through to the name search, so a view
        // literally named 123 is still found; one that matches a non-view element is refused at
        // once.
        if (CadV2Views.TryViewId(r, out var id))
        {
            var element = doc.GetElement(new ElementId(id));
            if (element is View viewOf) return Usable(viewOf);
            if (element is not null) throw new Refusal("NOT_FOUND", $"element {id} is not a view ({element.Category?.Name ?? element.GetType().Name})");
        }
        // Templates are left out here, so a template can only be reached by its id, where Usable
        // refuses it.
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => !v.IsTemplate).ToList();
        var named = views.Where(v => string.Equals(v.Name, r, StringComparison.OrdinalIgnoreCase)).ToList();
        if (named.Count == 1) return Usable(named[0]);
        // Only the first 10 ids are listed, so the caller can retry with one of them.
        if (named.Count > 1) throw new Refusal("NOT_FOUND",
            $"{named.Count} views are named \"{r}\" (ids {string.Join(", ", named.Take(10).Select(v => v.Id.Value))}): pass the id");
        // The hint lists up to 12 printable, openable view names in case-insensitive alphabetical
        // order.
        var near = views.Where(v => v.CanBePrinted && !NotOpenable.Contains(v.ViewType.ToString()))
            .Select(v => v.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).Take(12);
        throw new Refusal("NOT_FOUND", $"no view named or numbered \"{CadV2Envelopes.Truncate(r, 80, "…[truncated]")}\"; views include: {string.Join(", ", near)}");
    }

    /// <summary>Resolve a view reference for the export tools: an id resolves
    /// to its view, a sheet number to its sheet; anything else resolves as
    /// <see cref="Resolve"/> does.</summary>
    public static View ResolveForExport(Document doc, string reference)
    {
        var r = reference.Trim();
        // An id that is not a view falls through to the sheet-number check and then to Resolve,
        // which refuses it as not a view.
        if (CadV2Views.TryViewId(r, out var id)
            && doc.GetElement(new ElementId(id)) is View byId)
            return Usable(byId);
        var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Where(s => string.Equals(s.SheetNumber, r, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sheets.Count == 1) return Usable(sheets[0]);
        if (sheets.Count > 1) throw new Refusal("NOT_FOUND",
            $"{sheets.Count} sheets are numbered \"{CadV2Envelopes.Truncate(r, 80, "…[truncated]")}\" (ids {string.Join(", ", sheets.Take(10).Select(s => s.Id.Value))}): pass the id");
        // The untrimmed reference is passed on; Resolve trims it again.
        return Resolve(doc, reference);
    }

    /// <summary>
    /// Gate applied to every view any resolver returns: templates and types in NotOpenable are
    /// refused as UNSUPPORTED.
    /// </summary>
    private static View Usable(View v)
    {
        if (v.IsTemplate)
            throw new Refusal("UNSUPPORTED", $"\"{v.Name}\" is a view template, not a view");
        if (NotOpenable.Contains(v.ViewType.ToString()))
            throw new Refusal("UNSUPPORTED", $"{Describe(v)} is not a view that can be shown");
        return v;
    }

    /// <summary>Resolve what the tool parameter can send: a View, its
    /// ElementId, its id number or its name. Every refusal is reported as
    /// NOT_FOUND.</summary>
    public static View ResolveRequest(Document doc, object? request)
    {
        // The catch re-raises any Refusal, including the UNSUPPORTED ones from Usable, as
        // NOT_FOUND with the same message.
        try
        {
            return request switch
            {
                View view => view.IsValidObject
                    ? view.Document.IsLinked || !view.Document.Equals(doc)
                        ? throw new Refusal("NOT_FOUND", $"view \"{view.Name}\" belongs to {(view.Document.IsLinked ? "a linked model" : "another document")}; open_view opens views of the active model only")
                        : Usable(view)
                    : throw new Refusal("NOT_FOUND", "the view passed to open_view no longer exists"),
                ElementId id => Resolve(doc, id.Value.ToString(CultureInfo.InvariantCulture)),
                long or int or short => Resolve(doc, Convert.ToInt64(request, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
                string s when !string.IsNullOrWhiteSpace(s) => Resolve(doc, s),
                _ => throw new Refusal("NOT_FOUND", $"open_view takes a View, its ElementId, its id number or its name, not {CadV2Envelopes.Truncate(request?.ToString() ?? "null", 80, "…[truncated]")}"),
            };
        }
        catch (Refusal e)
        {
            throw new Refusal("NOT_FOUND", e.Message);
        }
    }

    /// <summary>Makes the view the active one on Revit's UI thread. When
    /// setting the active view directly fails, a view change is requested
    /// instead.</summary>
    public static string Activate(UIApplication app, long viewId)
    {
        // Every outcome is returned as a message rather than thrown; only the id is taken, so the
        // view is looked up again here.
        var uidoc = app.ActiveUIDocument;
        var doc = uidoc?.Document;
        if (uidoc is null || doc is null) return "open_view: no document is active";
        if (doc.GetElement(new ElementId(viewId)) is not View target || !target.IsValidObject)
            return $"open_view: view {viewId} no longer exists";
        if (uidoc.ActiveView?.Id.Value == viewId) return Describe(target) + " is already the active view";
        try
        {
            // Assigning ActiveView can throw; the fallback RequestViewChange only queues the
            // switch, so that path returns before any check.
            uidoc.ActiveView = target;
        }
        catch (Exception e)
        {
            try
            {
                uidoc.RequestViewChange(target);
                return $"asked Revit to open {Describe(target)}; it switches when it regains control (setting the active view directly failed: {e.Message})";
            }
            catch (Exception e2)
            {
                return "open_view could not open " + Describe(target) + ": " + e2.Message;
            }
        }
        // The active view is read again to confirm the switch actually happened.
        return app.ActiveUIDocument?.ActiveView?.Id.Value == viewId
            ? "the active view is now " + Describe(target)
            : "open_view: Revit did not switch to " + Describe(target);
    }

    /// <summary>
    /// Nine numbers in a fixed order: eye, then up, then forward, each as X, Y, Z; CadV2Views.Same
    /// compares cameras in this form.
    /// </summary>
    public static double[] Flat(ViewOrientation3D o) =>
        [o.EyePosition.X, o.EyePosition.Y, o.EyePosition.Z,
         o.UpDirection.X, o.UpDirection.Y, o.UpDirection.Z,
         o.ForwardDirection.X, o.ForwardDirection.Y, o.ForwardDirection.Z];

    /// <summary>
    /// Inverse of Flat's three parts; each array must hold at least three values.
    /// </summary>
    public static ViewOrientation3D Orientation(double[] eye, double[] up, double[] forward) =>
        new(new XYZ(eye[0], eye[1], eye[2]), new XYZ(up[0], up[1], up[2]), new XYZ(forward[0], forward[1], forward[2]));

    private static double[] Part(XYZ p) => [p.X, p.Y, p.Z];

    /// <summary>Put back every recorded camera and report, per view, whether
    /// Revit now holds it. A record with a saved camera restores and saves
    /// that one first, then sets the live camera, all in one
    /// transaction.</summary>
    public static List<string> Reinstate(Document doc, IEnumerable<CadV2Views.CameraRecord> records)
    {
        var notes = new List<string>();
        foreach (var r in records)
        {
            if (doc.GetElement(new ElementId(r.ViewId)) is not View3D live || !live.IsValidObject)
            { notes.Add($"camera of \"{r.Name}\": the view no longer exists"); continue; }
            var orientation = Orientation(r.Eye, r.Up, r.Forward);
            try
            {
                // For a record whose camera had been saved, the saved camera is set and saved
                // first, which overwrites the view's saved camera, and then the live camera is
                // set, all inside one transaction.
                if (r.SavedWithoutUndo && r.SavedEye is not null && r.SavedUp is not null && r.SavedForward is not null)
                {
                    var saved = Orientation(r.SavedEye, r.SavedUp, r.SavedForward);
                    InTransaction(doc, CameraGuard.PutBackLabel, () => { live.SetOrientation(saved); live.SaveOrientation(); live.SetOrientation(orientation); });
                }
                else
                {
                    // When setting the camera outside a transaction fails,
                    // it is set again inside one.
                    try { live.SetOrientation(orientation); }
                    catch { InTransaction(doc, CameraGuard.PutBackLabel, () => live.SetOrientation(orientation)); }
                }
            }
            catch (Exception e) { notes.Add($"camera of \"{r.Name}\" could not be set back: {e.Message}"); continue; }
            // Success is judged by reading the camera back and comparing it through
            // CadV2Views.Same with a tolerance of 1e-06, since Revit may keep a different camera
            // without throwing.
            var held = false;
            try { held = CadV2Views.Same(Flat(live.GetOrientation()), Flat(orientation), 1e-06); } catch { }
            notes.Add(held ? $"camera of \"{r.Name}\" set back" : $"camera of \"{r.Name}\" could not be set back (Revit kept another camera)");
        }
        return notes;
    }

    /// <summary>
    /// When the document is already modifiable, work runs inside the caller's transaction.
    /// Otherwise a new transaction is started, and if work throws before Commit, the finally block
    /// rolls it back and the exception still propagates.
    /// </summary>
    public static void InTransaction(Document doc, string name, Action work)
    {
        if (doc.IsModifiable) { work(); return; }
        using var t = new Transaction(doc, name);
        t.Start();
        try { work(); t.Commit(); }
        finally { if (t.GetStatus() == TransactionStatus.Started) t.RollBack(); }
    }

    /// <summary>
    /// Saved camera parts are null when no saved camera was read; wasSaved tells whether Save
    /// stored the live camera.
    /// </summary>
    internal static CadV2Views.CameraRecord Record(long id, string name, ViewOrientation3D current, ViewOrientation3D? saved, bool wasSaved) =>
        new(id, name,
            Part(current.EyePosition), Part(current.UpDirection), Part(current.ForwardDirection),
            saved is null ? null : Part(saved.EyePosition), saved is null ? null : Part(saved.UpDirection), saved is null ? null : Part(saved.ForwardDirection),
            wasSaved, false);
}

/// <summary>Every 3D view's camera and saved camera as they were before an
/// edit, to find, save or put back the cameras the edit moved.</summary>
internal sealed class CameraGuard
{
    /// <summary>
    /// Name of the transactions that Reinstate and SetBack open, so these undo steps are labelled.
    /// </summary>
    public const string PutBackLabel = CadV2.LabelPrefix + "camera put back";
    private sealed class Before { public string Name = ""; public ViewOrientation3D? Current, Saved; }
    /// <summary>
    /// Snapshot keyed by view id value. Views that threw while Take read them are absent, so Moved
    /// never reports them and Save treats them as new.
    /// </summary>
    private readonly Dictionary<long, Before> _before = new();

    public static CameraGuard Take(Document doc)
    {
        var g = new CameraGuard();
        foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
        {
            try
            {
                if (v.IsTemplate) continue;
                // A failing saved-camera read leaves Saved null instead of dropping the view.
                ViewOrientation3D? saved = null; try { saved = v.GetSavedOrientation(); } catch { }
                g._before[v.Id.Value] = new Before { Name = v.Name, Current = v.GetOrientation(), Saved = saved };
            }
            catch { }
        }
        return g;
    }

    /// <summary>
    /// Null when the id no longer names a 3D view.
    /// </summary>
    private View3D? View(Document doc, long id) => doc.GetElement(new ElementId(id)) as View3D;

    /// <summary>Views that still exist and whose live camera no longer
    /// matches the one they had before the edit.</summary>
    public List<long> Moved(Document doc)
    {
        var ids = new List<long>();
        foreach (var (vid, b) in _before)
            try
            {
                // A view that was deleted or throws while being read is skipped, not reported as
                // moved.
                if (View(doc, vid) is { IsValidObject: true } v && !CadV2Views.Same(RevitViews.Flat(v.GetOrientation()), RevitViews.Flat(b.Current!), 1e-06)) ids.Add(vid);
            }
            catch { }
        return ids;
    }

    /// <summary>Saves the camera of every moved 3D view Revit lets save and
    /// notes those it cannot (a locked orientation, or a view whose camera
    /// cannot be saved); returns a record per moved view. New 3D views are
    /// saved as well.</summary>
    public List<CadV2Views.CameraRecord> Save(Document doc, List<string> notes)
    {
        var records = new List<CadV2Views.CameraRecord>();
        foreach (var vid in Moved(doc))
            {
                var b = _before[vid];
                var v = View(doc, vid)!;
                var saved = false;
                // A locked view or one whose camera cannot be saved is only noted and recorded
                // with saved false; the record still carries the camera from before the edit.
                if (v.HasBeenLocked())
                    notes.Add($"camera of \"{b.Name}\" moved for this session only: the view has a locked orientation, which saving would overwrite");
                else if (!v.CanSaveOrientation())
                    notes.Add($"camera of \"{b.Name}\" moved for this session only: Revit cannot save this view's camera (the default 3D view; duplicate or rename it first)");
                else { v.SaveOrientation(); saved = true; }
                records.Add(RevitViews.Record(vid, b.Name, b.Current!, b.Saved, saved));
            }
        // A 3D view an operation created is saved as well.
        var added = new List<string>();
        // Every non-template 3D view missing from the snapshot is saved when Revit allows it,
        // whether an operation created it or Take could not read it.
        foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
        {
            if (v.IsTemplate || _before.ContainsKey(v.Id.Value) || v.HasBeenLocked() || !v.CanSaveOrientation()) continue;
            v.SaveOrientation();
            added.Add(v.Name);
        }
        // At most four names are quoted: six new views give four names followed by +2.
        if (added.Count > 0) notes.Add($"camera of new view{(added.Count > 1 ? "s" : "")} {string.Join(", ", added.Take(4).Select(n => $"\"{n}\""))}{(added.Count > 4 ? $" +{added.Count - 4}" : "")} saved");
        return records;
    }

    /// <summary>Pushes back every moved 3D view's camera; true when a
    /// transaction had to carry the push.</summary>
    public bool SetBack(Document doc)
    {
        var failed = new List<long>();
        // Each moved camera is first set back without a transaction, and only failures are
        // retried.
        foreach (var id in Moved(doc))
            try { View(doc, id)!.SetOrientation(_before[id].Current!); }
            catch { failed.Add(id); }
        // Returns false without retrying when nothing failed or when the document is already
        // modifiable; in that case the failed views stay moved and NotBack reports them.
        if (failed.Count == 0 || doc.IsModifiable) return false;
        RevitViews.InTransaction(doc, PutBackLabel, () =>
        {
            foreach (var id in failed)
                try { View(doc, id)!.SetOrientation(_before[id].Current!); } catch { }
        });
        return true;
    }

    /// <summary>The names of the views whose cameras are still moved.</summary>
    public List<string> NotBack(Document doc) => Moved(doc).Select(id => _before[id].Name).ToList();

    /// <summary>
    /// Look again after the edit: a record counts as saved only while its
    /// view's saved camera matches its live camera.
    /// </summary>
    public List<CadV2Views.CameraRecord> CheckSaved(Document doc, List<CadV2Views.CameraRecord> records) =>
        records.Select(r =>
        {
            // Records Save did not save pass through unchanged.
            if (!r.Saved) return r;
            var saved = false;
            try
            {
                var view = View(doc, r.ViewId);
                // A saved record stays saved only if the view still exists and its saved camera
                // equals its live camera; a mismatch or an exception clears both Saved and
                // SavedWithoutUndo.
                saved = view is not null && CadV2Views.Same(RevitViews.Flat(view.GetSavedOrientation()), RevitViews.Flat(view.GetOrientation()), 1e-06);
            }
            catch
            { }
            return r with { Saved = saved, SavedWithoutUndo = saved };
        }).ToList();
}

/*
 * Keeps per-document write state for change plans and receives Revit application events. The
 * constructor reads settings once, and Install creates the single instance, subscribes its
 * handlers, starts a background folder sweep and logs what it resolved. Each open document gets an
 * undo revision in the tracker under a per-instance key, and the user's save consent is read from
 * a settings path unless an override is set. The element helpers sort the ids from a document
 * change into ordered unique ids, annotation kinds and referenced ids, swallowing API exceptions
 * one element at a time so one bad element does not stop the rest. ForgetForeign removes elements
 * from the record of plan-built elements once a commit touches them or their parents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

/// <summary>
/// The protocol v2.1 write side. One process-wide instance, registered by <see cref="Install"/>.
/// </summary>
public sealed partial class RevitWriteHost
{
    /// <summary>The process-wide instance, set in <see cref="Install"/>.</summary>
    public static RevitWriteHost Instance { get; private set; }

    private readonly CadV2Gate _gate = new();
    private readonly Queue<Action<UIApplication>> _work = new();
    private readonly UndoTracker _tracker = new();
    /// <summary>
    /// Holds plan-built element ids per document key; ForgetForeign removes entries when a commit
    /// touches them.
    /// </summary>
    private readonly PlanCreated _planCreated = new();           // elements Ludwig's plans built, which a plan step must name with modifyPlans before changing them
    /// <summary>
    /// Ordinal comparison, so command names match exactly, case included.
    /// </summary>
    private readonly HashSet<string> _undoneCommands = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the gate's session reset and the pair of live document and live key read in
    /// LiveDocument.
    /// </summary>
    private readonly object _lock = new();
    private LiveState _live = new();

    private RevitWriteHost(Func<bool> raise)
    {
        _raise = raise;

        // Settings come from environment variables and the keys file, both passed in as delegates;
        // every field below is fixed from this one result.
        var settings = CadV2HostSettings.Resolve(
            Environment.GetEnvironmentVariable,
            CadV2Trust.ReadKeysFile);

        _trust = settings.Trust;
        _gate.WriteEnabled = settings.WriteEnabled;
        _writesSource = settings.WritesSource;
        _saveBeforePlanOverride = settings.SaveBeforePlanOverride;
        _consentPath = SaveConsent.SettingsPath(settings.Environment);
        _snapshots = new(settings.Environment);
        _announceConsequences = settings.AnnounceConsequences;
        _scopeFaults = settings.ScopeFaults;
    }

    /// <summary>Builds the instance (settings read once, here), wires the document-changed, closing, save, synchronize, reload and export handlers, sweeps the document folders off the Revit thread and logs the resolved settings.</summary>
    public static void Install(UIControlledApplication application, Func<bool> raise)
    {
        // Setting Instance replaces any earlier value.
        var host = new RevitWriteHost(raise);
        Instance = host;
        var controlled = application.ControlledApplication;
        controlled.DocumentChanged += host.OnDocumentChanged;
        controlled.DocumentClosing += host.OnDocumentClosing;
        // Save and save-as share one handler, and synchronize and reload share another; only the
        // label passed along tells the events apart.
        controlled.DocumentSaved += (_, e) => host.OnSaved(e.Document, "saved");
        controlled.DocumentSavedAs += (_, e) => host.OnSaved(e.Document, "saved as");
        controlled.DocumentSynchronizedWithCentral += (_, e) => host.OnHistoryCleared(e.Document, "synchronized with central");
        controlled.DocumentReloadedLatest += (_, e) => host.OnHistoryCleared(e.Document, "reloaded latest");
        controlled.FileExported += host.OnFileExported;
        controlled.FileExporting += host.OnFileExporting;
        // The sweep is not awaited, so Install returns while the sweep runs off the Revit thread.
        _ = Task.Run(SweepDocumentFolders);
        string roots;
        // Root() can throw on a bad snapshot setting; the message is logged in its place so that
        // installing still completes.
        try { roots = host._snapshots.Root(); } catch (Exception ex) { roots = $"(invalid: {ex.Message})"; }
        // The consent source logged is the override variable's name when an override is set,
        // otherwise the consent file path.
        DevBuildLog.Write($"protocol v2.1 handlers installed; writeEnabled={host._gate.WriteEnabled} ({host._writesSource}); " +
            $"saveBeforePlan={host.ConsentNow()} ({(host._saveBeforePlanOverride != null ? $"{"INTERSTITIAL"}_{"DEV"}_SAVE_BEFORE_PLAN set" : host._consentPath)}); snapshots in {roots}; " +
            $"scopeConsequences={host._announceConsequences}{(host._scopeFaults.Count > 0 ? $"; scope faults armed: {string.Join(",", host._scopeFaults)}" : "")}; " + $"signed commands trust {host._trust.Describe()}");
    }

    public bool WriteEnabled => _gate.WriteEnabled;

    /// <summary>
    /// Re-evaluated on every call, so a toggle shows up at once.
    /// </summary>
    public bool ConsentNow() => SaveConsent.Current(_saveBeforePlanOverride, _consentPath);

    public bool ConsentOverridden => _saveBeforePlanOverride != null;

    /// <summary>Flips the save consent and reports the stored value, the effective one and whether a dev-build override decides it.</summary>
    public (bool prefs, bool effective, bool overridden) ToggleConsent()
    {
        // Toggle changes only the stored preference; with an override set, the effective value
        // returned below can differ from next, which is why both are returned.
        var next = SaveConsent.Toggle(_consentPath);
        DevBuildLog.Write($"consent \"Ludwig may save my model before a plan\" set to {next} in {_consentPath}{(_saveBeforePlanOverride != null ? $" (overridden by {"INTERSTITIAL"}_{"DEV"}_SAVE_BEFORE_PLAN for this Revit process: {ConsentNow()})" : "")}");
        return (next, ConsentNow(), _saveBeforePlanOverride != null);
    }

    /// <summary>Resets the write gate's session state.</summary>
    public void OnNewSession()
    {
        // Taken under the same lock as the live-state reads, so a reset never interleaves with
        // them.
        lock (_lock) _gate.ResetSession();
    }

    // ---- undo barrier ----

    private static string DocId(Document doc) =>
        doc.CreationGUID.ToString("D");

    // the hash code prefix tells apart open documents that share a CreationGUID
    private static string Key(Document doc) =>
        doc.GetHashCode().ToString(CultureInfo.InvariantCulture) + ":" + DocId(doc);

    /// <summary>The revision for the probe and the preflight: the tracker's revision for this document, binding it on first use.</summary>
    public string RevisionOf(Document doc) =>
        _tracker.Bind(Key(doc), DocId(doc)).Revision;

    // ---- the record ----

    /// <summary>The live document with its current revision, or null when no document is live or the tracker has no revision for it.</summary>
    private V2Document LiveDocument()
    {
        lock (_lock)
        {
            // Key and document are read together under the lock, so they always belong to the same
            // live document.
            var key = _liveKey;
            var doc = _live.Document;
            if (key is null || doc is null) return null;
            // A document that was never bound in the tracker has no revision, so it yields null
            // instead of a record with an empty revision.
            var revision = _tracker.Revision(key);
            return revision is null ? null : new() { Id = doc.Id, Revision = revision };
        }
    }

    /// <summary>The live document's revision, or null.</summary>
    private string LiveRevision() => LiveDocument()?.Revision;

    // ---- element classification ----

    private static bool ViewSpecific(Element e)
    {
        try
        {
            // Reading ViewSpecific can throw for some elements; they are treated as model
            // elements.
            return e.ViewSpecific;
        }
        catch
        {
            return false;
        }
    }

    private static PlanScope.CreatedKind AnnotationKind(Element e, Func<Dimension, bool> labeledByGlobalParameter)
    {
        try
        {
            // Checked in order: tag classes first, then dimensions, then annotation categories
            // whose built-in name ends in "Tags"; anything else, or any exception, falls back to
            // ViewSpecific.
            if (e is IndependentTag or SpatialElementTag) return PlanScope.CreatedKind.Tag;

            if (e is Dimension dimension)
            {
                // A dimension in OST_Constraints is passed as a constraint, which lets
                // DimensionKind tell it apart from an ordinary dimension.
                var constraint = dimension.Category?.BuiltInCategory == BuiltInCategory.OST_Constraints;
                var labeled = labeledByGlobalParameter(dimension);
                var locks = new List<bool>();
                // A single-segment dimension gives its own lock; a chain gives one entry per
                // segment, so a three-segment chain passes three flags.
                if (dimension.NumberOfSegments <= 1)
                {
                    locks.Add(dimension.IsLocked);
                }
                else
                {
                    foreach (DimensionSegment segment in dimension.Segments)
                        locks.Add(segment.IsLocked);
                }
                // Equal segments count only when there is more than one segment.
                return PlanScope.DimensionKind(constraint, dimension.NumberOfSegments > 1 && dimension.AreSegmentsEqual, labeled, locks);
            }

            var category = e.Category;
            // For example OST_DoorTags matches the name test, while an annotation category such as
            // text notes does not.
            if (category != null && category.CategoryType == CategoryType.Annotation && category.BuiltInCategory != BuiltInCategory.INVALID
                && category.BuiltInCategory.ToString().EndsWith("Tags", StringComparison.Ordinal))
                return PlanScope.CreatedKind.Tag;
        }
        catch
        {
        }
        return PlanScope.CreatedKind.ViewSpecific;
    }

    private static HashSet<long> LabeledDimensions(Document doc)
    {
        try
        {
            var labeled = new HashSet<long>();
            // With global parameters not allowed the result is an empty set; null is returned only
            // when an exception occurs, so callers can tell "none" from "unknown".
            if (!GlobalParametersManager.AreGlobalParametersAllowed(doc)) return labeled;
            foreach (var id in GlobalParametersManager.GetAllGlobalParameters(doc))
            {
                if (doc.GetElement(id) is GlobalParameter parameter)
                {
                    foreach (var dimensionId in parameter.GetLabeledDimensions())
                        labeled.Add(dimensionId.Value);
                }
            }
            return labeled;
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<string> ReferencedIds(Element e)
    {
        var ids = new List<string>();
        try
        {
            if (e is Dimension dimension)
            {
                foreach (Reference reference in dimension.References)
                {
                    // Negative ids, such as the invalid id, are skipped.
                    if (reference?.ElementId != null && reference.ElementId.Value >= 0)
                        ids.Add(S(reference.ElementId.Value));
                }
            }
            else if (e is IndependentTag tag)
            {
                foreach (var id in tag.GetTaggedLocalElementIds())
                {
                    if (id.Value >= 0)
                        ids.Add(S(id.Value));
                }
            }
            else if (e is SpatialElementTag spatialTag)
            {
                if (spatialTag is RoomTag roomTag && roomTag.TaggedLocalRoomId.Value >= 0)
                    ids.Add(S(roomTag.TaggedLocalRoomId.Value));
            }
        }
        catch
        {
        }
        // If an exception occurs partway, the ids gathered before it are still returned.
        return ids;
    }

    private static bool IsDriver(Element e) =>
        e is ElementType or Level or Grid or ReferencePlane or Material;

    /// <summary>
    /// Level, Grid, ReferencePlane and Material are matched first, so only the other drivers, the
    /// ElementType case, get "Types".
    /// </summary>
    private static string DriverLabel(Element e) => e switch
    {
        Level => "Levels",
        Grid => "Grids",
        ReferencePlane => "CLines",
        Material => "Materials",
        _ => "Types",
    };

    /// <summary>
    /// Cameras are accepted by category name whatever their class.
    /// </summary>
    private static bool KnownCreatedClass(Element e, string category) =>
        category == "Cameras"
        || e is Wall or Floor or Ceiling or FootPrintRoof or ExtrusionRoof or FamilyInstance or Level or Grid or ReferencePlane
            or SketchPlane or CurveElement or Room or View or Group or DirectShape or ElementType or Sketch or CurtainGridLine;

    private static (List<string> ids, bool truncated) CreatedUniqueIds(Document doc, IReadOnlyCollection<long> added)
    {
        // Six buckets set the output order: 0 physical elements, 1 datums, 2 types and families, 3
        // materials and filters, 4 physical elements that hang off another added element, 5 views.
        var buckets = Enumerable.Range(0, 6).Select(_ => new List<string>()).ToArray();
        var addedSet = added.ToHashSet();
        foreach (var id in added)
        {
            try
            {
                var element = doc.GetElement(new ElementId(id));
                if (element is null) continue;

                int bucket;
                // A curtain grid line, or a physical element with a parent added in the same
                // change, goes to bucket 4 so it follows the elements it depends on.
                if (PhysicalElement(element, out _))
                    bucket = element is CurtainGridLine || OwnParents(element).Any(p => addedSet.Contains(p.Value)) ? 4 : 0;
                else if (element is Level or Grid or ReferencePlane)
                    bucket = 1;
                else if (element is ElementType or Family)
                    bucket = 2;
                else if (element is Material or FilterElement)
                    bucket = 3;
                else if (element is View)
                    bucket = 5;
                else
                    continue;

                buckets[bucket].Add(element.UniqueId);
            }
            catch
            {
            }
        }
        var all = buckets.SelectMany(x => x).ToList();
        // Capped at 200 after ordering: 150 walls and 80 views give all the walls and the first 50
        // views, with truncated set to true.
        return (all.Take(200).ToList(), all.Count > 200);
    }

    /// <summary>
    /// Maps each U and V curtain grid line id to its wall; if two walls list the same id, the later
    /// wall wins.
    /// </summary>
    private static Dictionary<long, Wall> CurtainGridHosts(Document doc)
    {
        var hosts = new Dictionary<long, Wall>();
        foreach (var wall in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            try
            {
                var grid = wall.CurtainGrid;
                // Walls without a curtain grid are skipped, and an exception on one wall drops
                // only that wall.
                if (grid is null) continue;
                foreach (var id in grid.GetUGridLineIds()) hosts[id.Value] = wall;
                foreach (var id in grid.GetVGridLineIds()) hosts[id.Value] = wall;
            }
            catch
            {
            }
        }
        return hosts;
    }

    /// <summary>
    /// Runs the action and discards any exception it throws.
    /// </summary>
    private static void Try(Action action)
    {
        try
        {
            action();
        }
        catch
        {
        }
    }

    private void ForgetForeign(Document doc, string key, List<long> added, List<long> modified, List<long> deleted)
    {
        try
        {
            // Nothing is recorded for this document, so there is nothing to forget and no elements
            // are loaded.
            if (!_planCreated.Any(key)) return;

            // Modified and deleted ids count as touched directly; added elements count through
            // their parents below.
            var touched = modified.Concat(deleted).Select(id => S(id)).ToList();
            foreach (var id in added)
            {
                Element element = null;
                try { element = doc.GetElement(new ElementId(id)); } catch { }
                if (element is null) continue;

                foreach (var parent in OwnParents(element))
                    touched.Add(S(parent.Value));
                try
                {
                    // Adding a run or landing touches its stairs, so a user edit to a plan-built
                    // stairs releases it.
                    if (element is StairsRun run) touched.Add(S(run.GetStairs().Id.Value));
                    if (element is StairsLanding landing) touched.Add(S(landing.GetStairs().Id.Value));
                }
                catch
                {
                }
            }

            // Forget returns how many recorded ids it removed; only a nonzero count is logged.
            var forgotten = _planCreated.Forget(key, touched);
            if (forgotten > 0)
                DevBuildLog.Write($"v2 scope ledger: a user commit touched {forgotten} element(s) Ludwig's plans built; they leave the plans' records under the v2 rules (a plan step with modifyPlans must name them now; R4: the v2.1 rule is unchanged)");
        }
        catch (Exception ex)
        {
            // Any failure here is logged and dropped so the change handler is not interrupted.
            DevBuildLog.Write("v2 scope ledger hygiene failed: " + ex.Message);
        }
    }
}

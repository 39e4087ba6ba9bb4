/*
 * Builds an index of a Revit document before a scripted run and, after a commit, sorts what
 * changed into the lists that PlanScope works with. PreRunIndex classes every element as physical
 * (keeping the string PhysicalElement gives) or as another class, records child-to-parent links
 * gathered by OwnParents and Children, ties cameras, section boxes and some section or callout
 * dependents to views, and maps view-owned parts to their views. ReadChange re-reads the modified
 * and added ids of an UndoTracker.Commit from the document and lets PlanScope choose candidates,
 * drivers and groups using the optional pre-run index. It also finds modified hosts whose inserts
 * include created elements. Ids are carried as strings made by S and compared ordinally, and
 * LogUnchecked reports any modified id that ended up in none of the lists.
 */
using Autodesk.Revit.DB;
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

public sealed partial class RevitWriteHost
{
    /// <summary>Indexes every element once before a run: the class each id belongs to, its
    /// physical name and category, and the elements it hangs off or that build it. Views are
    /// looked at once each (camera and section box dependents, view-own dependents).</summary>
    private static PlanScope.PreRun PreRunIndex(Document doc, IReadOnlyCollection<string> explicitIds, IReadOnlyCollection<string> categories)
    {
        // The first pass puts each view-independent id into exactly one of physical (id to the
        // PhysicalElement string) or others (id to class and category).
        Dictionary<string, string> physical = new(StringComparer.Ordinal);
        Dictionary<string, PlanScope.Classed> others = new(StringComparer.Ordinal);
        // Maps a child id to its parent ids; the lists are not de-duplicated, so a parent reached
        // by two routes appears twice.
        Dictionary<string, List<string>> parents = new(StringComparer.Ordinal);
        // Ignores null, invalid and self links, so no id is recorded as its own parent.
        void Link(ElementId child, ElementId? parent)
        {
            if (parent == null || parent == ElementId.InvalidElementId || parent == child)
                return;
            if (!parents.TryGetValue(S(child.Value), out List<string>? list))
                parents[S(child.Value)] = list = new();
            list.Add(S(parent.Value));
        }
        // Holds numeric ids from the view-independent pass, so the later pass can pick out only
        // the view-specific elements.
        HashSet<long> elementIds = new();
        HashSet<string> groups = new(StringComparer.Ordinal);
        foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent())
        {
            elementIds.Add(e.Id.Value);
            if (PhysicalElement(e, out string? name))
                physical[S(e.Id.Value)] = name!;
            else
                others[S(e.Id.Value)] = new(ClassOf(e), CategoryName(e));
            if (e is Group)
                groups.Add(S(e.Id.Value));
            // OwnParents and Children catch their own lookups; this catch covers whatever else
            // throws, so one element's failure leaves its classification in place and moves on to
            // the next element.
            try
            {
                foreach (ElementId parent in OwnParents(e))
                    Link(e.Id, parent);
                // Children returns ready-made pairs, so the child here need not be e: a sketch is
                // linked under its owner, and its curves and plane are linked under the sketch.
                foreach ((ElementId child, ElementId parent) in Children(e))
                    Link(child, parent);
            }
            catch { /* a stale reference must not stop the pre-run index */}
        }

        // Element types are not returned by the first pass, so this adds them as class Type with
        // no category instead of overwriting entries.
        foreach (ElementId id in new FilteredElementCollector(doc).WhereElementIsElementType().ToElementIds())
            others[S(id.Value)] = new(PlanScope.ElementClass.Type, null);

        // View-specific elements that the view-independent pass did not see.
        foreach (ElementId id in new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElementIds())
            if (!elementIds.Contains(id.Value))
                others[S(id.Value)] = new(PlanScope.ElementClass.Annotation, null);

        // Cameras and section boxes a 3D view depends on belong to that view.
        Dictionary<string, string> cameraOf = new(StringComparer.Ordinal);
        // A single filter for both categories, reused for every 3D view.
        ElementMulticategoryFilter cameraFilter = new(new List<BuiltInCategory>
        {
            BuiltInCategory.OST_Cameras,
            BuiltInCategory.OST_SectionBox
        });
        // cameraOf maps a dependent id to a view id; if two views report the same dependent, the
        // view reached later replaces the earlier one.
        foreach (View3D? v3d in new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>())
        {
            // Templates are skipped, so no dependent is attributed to a template.
            if (v3d.IsTemplate)
                continue;
            try
            {
                foreach (ElementId camera in v3d.GetDependentElements(cameraFilter))
                    cameraOf[S(camera.Value)] = S(v3d.Id.Value);
            }
            catch { /* the attribution must not stop the index */}
        }

        // Dependents of this category that a section or callout has but another view owns
        // belong to the section or callout.
        ElementCategoryFilter foreignCategoryFilter = new((BuiltInCategory)(-2000278L));
        // Writes into the same cameraOf map as the 3D pass, so an id found by both passes keeps
        // the section or callout view.
        foreach (View? owner in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
        {
            try
            {
                // Only non-template sections and callouts are looked at; each is tried separately,
                // so one failing view does not stop the others.
                if (owner.IsTemplate || (owner is not ViewSection && !owner.IsCallout))
                    continue;
                foreach (ElementId dependent in owner.GetDependentElements(foreignCategoryFilter))
                {
                    Element? hosted = doc.GetElement(dependent);
                    // Dependents that this view owns itself are left to the view-own pass below,
                    // and ids that no longer resolve are dropped.
                    if (hosted == null || hosted.OwnerViewId == owner.Id)
                        continue;
                    cameraOf[S(dependent.Value)] = S(owner.Id.Value);
                }
            }
            catch { /* the attribution must not stop the index */}
        }

        // The elements a view owns: one filtered query per view, resolved to the parts that go
        // with that view.
        Dictionary<string, List<string>> viewPartOf = new(StringComparer.Ordinal);
        // A single filter instance is reused for every view's dependent query.
        ElementOwnerViewFilter viewOwnFilter = new(ElementId.InvalidElementId);
        foreach (View? owner in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
        {
            try
            {
                if (owner.IsTemplate)
                    continue;
                List<PlanScope.ViewDependent> dependents = new();
                foreach (ElementId dependent in owner.GetDependentElements(viewOwnFilter))
                {
                    // Skips the view itself and any id not in others, so physical elements and
                    // unindexed ids are never handed to ViewOwnParts.
                    if (dependent == owner.Id || !others.ContainsKey(S(dependent.Value)))
                        continue;
                    Element? element = doc.GetElement(dependent);
                    if (element == null)
                        continue;
                    string? elementName = null;
                    // Reading the name can throw; in that case the dependent is still passed on,
                    // with a null name.
                    try { elementName = element.Name; } catch { }
                    // The flag is true only when the runtime type is exactly Element and not a
                    // subclass.
                    dependents.Add(new(S(dependent.Value), element.GetType() == typeof(Element), elementName));
                }
                // Each part gets this view's id appended, so a part that goes with several views
                // collects all of their ids.
                foreach (string part in PlanScope.ViewOwnParts(owner.Name, dependents, others))
                {
                    if (!viewPartOf.TryGetValue(part, out List<string>? list))
                        viewPartOf[part] = list = new();
                    list.Add(S(owner.Id.Value));
                }
            }
            catch { /* a view that cannot report dependents must not stop the pre-run index */}
        }

        // Elements the user asked for explicitly.
        HashSet<string> explicitSet = new(explicitIds, StringComparer.Ordinal);

        // The hosted sweeps of the floors, roofs and foundations that were asked for, explicitly
        // or by category, are linked to their host.
        ElementClassFilter? hostedSweepFilter = null;
        // If the filter cannot be built, the hosted-sweep linking below is skipped as a whole.
        try { hostedSweepFilter = new(typeof(HostedSweep)); } catch { }
        if (hostedSweepFilter != null)
            foreach ((string id, string category) in physical)
            {
                // The value stored in physical is matched case-insensitively against the requested
                // categories, unless the id was asked for explicitly.
                if (!explicitSet.Contains(id) && !categories.Any(k => string.Equals(k, category, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Example: a value of "Roofs" goes on to the host lookup, while "Walls" is
                // skipped.
                if (category is not ("Floors" or "Roofs" or "StructuralFoundation"))
                    continue;
                try
                {
                    // The string id is parsed back with the invariant culture to match how S wrote
                    // it; a parse or lookup failure only skips this id.
                    Element? host = doc.GetElement(new ElementId(long.Parse(id, System.Globalization.CultureInfo.InvariantCulture)));
                    // Only Floor and RoofBase hosts are searched, so a match on the third name
                    // reaches this line but links nothing unless the element is one of those
                    // types; each sweep gets the host as parent.
                    if (host is Floor or RoofBase)
                        foreach (ElementId href in host.GetDependentElements(hostedSweepFilter))
                            Link(href, host.Id);
                }
                catch { }
            }

        // The list-valued maps are copied into new ordinal dictionaries that expose their lists as
        // IReadOnlyList; the other collections are passed on as built.
        return new PlanScope.PreRun { Physical = physical, Others = others, CameraOf = cameraOf, Groups = groups, Parents = parents.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal), ViewPartOf = viewPartOf.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal) };
    }

    /// <summary>
    /// The first matching arm wins; a Family is classed as Type, and anything not listed falls to
    /// Other.
    /// </summary>
    private static PlanScope.ElementClass ClassOf(Element e)
    {
        return e switch
        {
            Level or Grid or ReferencePlane => PlanScope.ElementClass.Datum,
            Family => PlanScope.ElementClass.Type,
            View => PlanScope.ElementClass.View,
            Material => PlanScope.ElementClass.Material,
            FilterElement => PlanScope.ElementClass.Filter,
            _ => PlanScope.ElementClass.Other,
        };
    }

    /// <summary>
    /// Returns the built-in enum name without its "OST_" prefix (OST_Walls gives "Walls"), the
    /// category's own name when the built-in value is INVALID, and null when there is no category
    /// or reading it throws.
    /// </summary>
    private static string? CategoryName(Element e)
    {
        try
        {
            Category? category = e.Category;
            if (category == null)
                return null;
            BuiltInCategory bic = category.BuiltInCategory;
            return bic == BuiltInCategory.INVALID ? category.Name : bic.ToString().Replace("OST_", "", StringComparison.Ordinal);
        }
        catch { return null; }
    }

    /// <summary>The elements <paramref name="e"/> is hosted by or belongs to: its group, its
    /// host or host face, its super-component, a railing's, opening's, wall sweep's or rebar's
    /// host - see <see cref="PreRunIndex"/>.</summary>
    private static IEnumerable<ElementId> OwnParents(Element e)
    {
        // Duplicates are kept; for example, a host and a host face on the same element add that id
        // twice.
        List<ElementId> list = new();
        void Add(ElementId? id)
        {
            if (id != null && id != ElementId.InvalidElementId)
                list.Add(id);
        }
        // Negative group ids are excluded, and the invalid id is -1, so an ungrouped element adds
        // nothing here.
        try { if (e.GroupId != null && e.GroupId.Value >= 0) Add(e.GroupId); } catch { }
        // Only the first matching case runs, and each lookup has its own try, so one failed
        // property does not hide the others.
        switch (e)
        {
            case FamilyInstance fi:
                try { Add(fi.Host?.Id); } catch { }
                try { Add(fi.HostFace?.ElementId); } catch { }
                try { Add(fi.SuperComponent?.Id); } catch { }
                break;
            case Autodesk.Revit.DB.Architecture.Railing rl:
                try { Add(rl.HostId); } catch { }
                break;
            case Opening op:
                try { Add(op.Host?.Id); } catch { }
                break;
            case WallSweep sw:
                try { foreach (ElementId id in sw.GetHostIds()) Add(id); } catch { }
                break;
            case Autodesk.Revit.DB.Structure.Rebar rb:
                try { Add(rb.GetHostId()); } catch { }
                break;
        }
        return list;
    }

    /// <summary>A curtain grid's lines, mullions and panels, each a child of the element that hosts the grid.</summary>
    private static void AddCurtainGrid(CurtainGrid? grid, Element e, List<(ElementId, ElementId)> list)
    {
        if (grid is null) return;
        foreach (var id in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds()).Concat(grid.GetMullionIds()).Concat(grid.GetPanelIds()))
            list.Add((id, e.Id));
    }

    private static void AddCurtainGrids(CurtainGridSet? grids, Element e, List<(ElementId, ElementId)> list)
    {
        if (grids is null) return;
        foreach (CurtainGrid grid in grids) AddCurtainGrid(grid, e, list);
    }

    /// <summary>
    /// Whether a global parameter labels the dimension. The labeled set is read from the document
    /// once, on the first call; a set that could not be read counts as labeling nothing.
    /// </summary>
    private static bool IsViewText(Dimension dimension, ref bool read, ref HashSet<long>? labeled, Document doc)
    {
        if (!read) { labeled = LabeledDimensions(doc); read = true; }
        return labeled?.Contains(dimension.Id.Value) == true;
    }

    /// <summary>The elements <paramref name="e"/> generates or is built of, each paired with the
    /// element that built it: curtain grids, a stacked wall's members, a stair's runs, landings,
    /// supports and railings, an in-place family instance's symbol and family, and a sketch's
    /// owner, elements and sketch plane.</summary>
    private static IEnumerable<(ElementId Child, ElementId Parent)> Children(Element e)
    {
        List<(ElementId, ElementId)> list = new();
        // The parent in every pair added here is e itself, except for a sketch, which is added as
        // the child of its owner.
        switch (e)
        {
            case Wall wall:
                try { AddCurtainGrid(wall.CurtainGrid, e, list); } catch { }
                try
                {
                    // The members of a stacked wall become children of the stacked wall.
                    if (wall.IsStackedWall)
                        foreach (ElementId member in wall.GetStackedWallMemberIds())
                            list.Add((member, e.Id));
                }
                catch { }
                break;
            case FootPrintRoof roof:
                try { AddCurtainGrids(roof.CurtainGrids, e, list); } catch { }
                break;
            case ExtrusionRoof roof:
                try { AddCurtainGrids(roof.CurtainGrids, e, list); } catch { }
                break;
            case CurtainSystem curtain:
                try { AddCurtainGrids(curtain.CurtainGrids, e, list); } catch { }
                break;
            case Autodesk.Revit.DB.Architecture.Stairs stairs:
                try { foreach (ElementId run in stairs.GetStairsRuns()) list.Add((run, e.Id)); } catch { }
                try { foreach (ElementId landing in stairs.GetStairsLandings()) list.Add((landing, e.Id)); } catch { }
                try { foreach (ElementId support in stairs.GetStairsSupports()) list.Add((support, e.Id)); } catch { }
                try { foreach (ElementId railing in stairs.GetAssociatedRailings()) list.Add((railing, e.Id)); } catch { }
                break;
            // Only in-place families count: both the symbol and the family are made children of
            // the instance.
            case FamilyInstance fi:
                try
                {
                    Family? fam = fi.Symbol?.Family;
                    if (fam != null && fam.IsInPlace)
                    {
                        list.Add((fi.Symbol!.Id, e.Id));
                        list.Add((fam.Id, e.Id));
                    }
                }
                catch { }
                break;
            case Sketch sketch:
                // The owner is taken only when its value is non-negative, so an invalid owner adds
                // no pair.
                try { ElementId? owner = sketch.OwnerId; if (owner != null && owner.Value >= 0) list.Add((sketch.Id, owner)); } catch { }
                try { foreach (ElementId child in sketch.GetAllElements()) list.Add((child, sketch.Id)); } catch { }
                try { SketchPlane? plane = sketch.SketchPlane; if (plane != null) list.Add((plane.Id, sketch.Id)); } catch { }
                break;
        }
        return list;
    }

    /// <summary>
    /// The ChangeSet returned puts the candidates PlanScope chose next to the raw deleted and added
    /// ids; the string is the first notice about a created element whose links are not read, or
    /// null.
    /// </summary>
    private static (PlanScope.ChangeSet Set, string? CreatedNotice) ReadChange(Document doc, UndoTracker.Commit commit, PlanScope.PreRun? pre)
    {
        HashSet<string> added = commit.Added.Select(S).ToHashSet(StringComparer.Ordinal);
        List<PlanScope.AfterState> modified = new();
        // Repeated ids in Modified are collapsed, so each id yields one AfterState.
        foreach (long id in commit.Modified.Distinct())
        {
            Element? e = null;
            try { e = doc.GetElement(new ElementId(id)); } catch { }
            if (e is null)
            {
                // An id that no longer resolves is recorded with every flag false and no labels,
                // which is how a deleted or unreadable element reaches PlanScope.
                modified.Add(new(S(id), false, false, null, false, null));
                continue;
            }
            bool physical = PhysicalElement(e, out string? plan);
            // Driver status is only checked for non-physical elements; the label falls back to
            // DriverLabel when there is no category name.
            bool driver = !physical && IsDriver(e);
            modified.Add(new(S(id), true, physical, physical ? plan : null, driver, driver ? (CategoryName(e) ?? DriverLabel(e)) : null));
        }
        (List<PlanScope.Changed> changed, List<PlanScope.Changed> drivers) = PlanScope.Candidates(pre, modified, added);

        string? createdNotice = null;
        List<PlanScope.CreatedLinks> createdLinks = new();
        // The two ref variables are shared by every IsViewText call in this loop, for all added
        // elements.
        bool labeledRead = false; HashSet<long>? labeled = null;
        foreach (long id in commit.Added)
        {
            Element? e = null;
            try { e = doc.GetElement(new ElementId(id)); } catch { }
            if (e is null)
                continue;
            bool physical = PhysicalElement(e, out string? plan);
            bool datum = e is Level or Grid or ReferencePlane;
            // Only the first unknown created physical or datum element sets the notice; later ones
            // do not replace it.
            if ((physical || datum) && createdNotice is null && !KnownCreatedClass(e, plan!))
                createdNotice = $"the code created a {e.GetType().Name}" + (plan!.Length > 0 ? $" ({plan})" : "") + ", whose links to other elements the host does not read";
            // Physical takes precedence over datum, then view-specific elements go to
            // AnnotationKind; everything else counts as Other.
            PlanScope.CreatedKind kind = physical ? PlanScope.CreatedKind.Physical : datum ? PlanScope.CreatedKind.Datum : ViewSpecific(e) ? AnnotationKind(e, dimension => IsViewText(dimension, ref labeledRead, ref labeled, doc)) : PlanScope.CreatedKind.Other;
            // A created element's links are its own parents plus the ids it references,
            // de-duplicated ordinally.
            List<string> links = OwnParents(e).Select(x => S(x.Value)).Concat(ReferencedIds(e)).Distinct(StringComparer.Ordinal).ToList();
            createdLinks.Add(new(S(id), kind, links));
        }

        // A modified host whose inserts include created elements is recorded with its inserts;
        // a host that cannot be read is taken to host every created element.
        List<(string, IReadOnlyList<string>)> createdHosts = new();
        // With nothing added, no host can hold created inserts, so the lookup is skipped.
        if (added.Count > 0)
            foreach (PlanScope.Changed candidate in changed)
            {
                // A candidate that was itself created is not treated as a host of created
                // elements.
                if (added.Contains(candidate.Id))
                    continue;
                // A non-HostObject is skipped, but a throw while parsing, looking up or querying
                // inserts makes the candidate a host of every added id.
                try
                {
                    if (doc.GetElement(new ElementId(long.Parse(candidate.Id, System.Globalization.CultureInfo.InvariantCulture))) is not HostObject host)
                        continue;
                    List<string> inserts = host.FindInserts(true, true, true, true).Select(id => S(id.Value)).ToList();
                    // A host is recorded only if at least one insert was created, and then with
                    // all of its inserts, including the ones that already existed.
                    if (inserts.Any(added.Contains))
                        createdHosts.Add((candidate.Id, inserts));
                }
                catch { createdHosts.Add((candidate.Id, added.ToList())); }
            }

        // Group candidates are chosen from the raw Modified ids, not the de-duplicated list built
        // above.
        List<PlanScope.Changed> groups = PlanScope.GroupCandidates(pre, commit.Modified.Select(S), added);
        LogUnchecked(doc, commit, pre, changed, drivers, groups, added);
        // Deleted ids are de-duplicated ordinally; CreatedHosts merges the added ids, each created
        // element's links and the hosts found above.
        return (new PlanScope.ChangeSet { Modified = changed, Deleted = commit.Deleted.Select(S).Distinct(StringComparer.Ordinal).ToList(), Drivers = drivers, Groups = groups, Added = added, CreatedHosts = PlanScope.CreatedHosts(added, createdLinks, createdHosts) }, createdNotice);
    }

    /// <summary>Logs the modified elements that are no candidate, with their type, category and
    /// pre-run class, at most ten of them.</summary>
    private static void LogUnchecked(Document doc, UndoTracker.Commit commit, PlanScope.PreRun? pre, IReadOnlyList<PlanScope.Changed> modified, IReadOnlyList<PlanScope.Changed> drivers, IReadOnlyList<PlanScope.Changed> groups, IReadOnlyCollection<string> added)
    {
        // The whole body is wrapped in a try, so a logging failure cannot escape into ReadChange.
        try
        {
            // An id counts as seen if it is in any candidate list or among the added ids.
            HashSet<string> seen = modified.Concat(drivers).Concat(groups).Select(c => c.Id).Concat(added).ToHashSet(StringComparer.Ordinal);
            List<string> ids = commit.Modified.Select(S).Distinct(StringComparer.Ordinal).Where(id => !seen.Contains(id)).ToList();
            if (ids.Count == 0)
                return;
            List<string> shown = new();
            // Example: with 14 unseen ids, ten are described, the message reports 14, and it ends
            // with "; ...".
            foreach (string id in ids.Take(10))
            {
                // "(gone)" stays when the id no longer resolves, and "(unreadable)" replaces it
                // when the lookup throws.
                string type = "(gone)", category = "?";
                try
                {
                    Element? e = doc.GetElement(new ElementId(long.Parse(id, System.Globalization.CultureInfo.InvariantCulture)));
                    if (e != null)
                    {
                        type = e.GetType().Name;
                        category = CategoryName(e) ?? "(none)";
                    }
                }
                catch { type = "(unreadable)"; }
                shown.Add($"{id} {type} {category} pre-run {pre?.ClassOf(id)?.ToString() ?? "not indexed"}");
            }
            DevBuildLog.Write($"v2 scope: {ids.Count} modified element(s) are no candidate (not checked): {string.Join("; ", shown)}{(ids.Count > 10 ? "; ..." : "")}");
        }
        catch { }
    }
}

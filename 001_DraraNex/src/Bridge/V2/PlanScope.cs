/*
 * Decides, without any Revit type, whether a script's write stayed inside the scope its plan was
 * given. AllowedIds and V2Sets build the id sets a plan owns from the PlanCreated record, the
 * scope, this write's creations and view-owned parts. Candidates, GroupCandidates and CreatedHosts
 * shape after-states into the pieces of a ChangeSet, and Classify sorts that change against the
 * sets and the PreRun snapshot into consequences, violations and pending changes. Classify can be
 * called without fingerprints, which leaves such changes pending, and again with before and after
 * maps to decide them. Reconcile compares a second run's verdict with the first, and the remaining
 * methods turn verdicts into capped counts, one-line notes and millisecond budgets.
 */
namespace DraraNex.Bridge.V2;

/// <summary>
/// The consequence ledger: record before the call, verify against the document after it. The ledger
/// records the ids each call created (keyed by plan id), and a changed element that is neither in this
/// plan nor in its ledger is a finding.
///
/// The check is modified-only: a candidate is an element whose pre-image the host holds -- modified
/// or deleted, minus what this write created -- and it passes when the plan (or its ledger) owns it or
/// its category is one Revit recalculates from elements the plan already changed.
///
/// Everything deterministic lives here without a Revit type: the sets a plan owns, the classification
/// of changes into consequences and violations, the comparison of two runs, the notes and counts
/// reported back, and the step budget. The bridge owns the document gathering and the orchestration.
/// </summary>
public static class PlanScope
{
    /// <summary>
    /// Cap on how many ids of each kind a ScopeViolation lists: with 130 modified offenders only
    /// the first 100 are kept, the truncation flag is set, and the total still reports 130.
    /// </summary>
    public const int ViolationIds = 100;
    /// <summary>
    /// Category that ViewOwnParts compares ordinally and case-sensitively to treat a view's
    /// dependent as the view's own part, whatever its name.
    /// </summary>
    public const string WorkPlaneGridCategory = "IOSSketchGrid";
    /// <summary>
    /// Fallback category that GroupCandidates gives a group whose pre-run category is unknown.
    /// </summary>
    public const string ModelGroupCategory = "IOSModelGroups";

    // The reasons a finding carries; the validator, gate and holder share them.
    public const string ReasonNotInScope = "outside the scope";
    public const string ReasonNoExplicitParent = "not deleted with an element the scope names";
    public const string ReasonDatum = "a level, grid or reference plane outside the scope";
    public const string ReasonType = "a type or family outside the scope";
    public const string ReasonOther =
        "an element outside the scope (a global parameter, a sketch or another non-model element) " +
        "not deleted with an element the scope names";
    /// <summary>
    /// Classify tests strict mode right after the plan's own sets, so in strict mode a change
    /// outside those sets fails without any look at its category or fingerprint.
    /// </summary>
    public const string ReasonStrict = "strict mode: the code uses an API whose changes the host cannot verify";
    public const string ReasonCategory = "not a category Revit only recalculates";
    public const string ReasonHostsCreated = "hosts an element this write created";
    /// <summary>
    /// Used when a fingerprint is missing on either side, and by Reconcile for every change a
    /// second run left pending.
    /// </summary>
    public const string ReasonNoFingerprint = "its state could not be measured";
    public const string ReasonChanged = "its own settings changed";
    public const string ReasonDriverChanged = "a type, level, grid, reference plane or material whose settings changed";
    public const string ReasonGroupChanged = "a model group whose own settings changed (its position, pinned state, type or parameters)";
    /// <summary>
    /// Given by Reconcile to second-run consequences whose pair of id and deleted flag the first
    /// run did not produce.
    /// </summary>
    public const string ReasonNotInFirstRun = "changed differently than in the first run";

    /// <summary>
    /// The ids a call's footprint check accepts: what this plan created, what the scope names, what the
    /// plans in from_plans created, what this write created, and the ids parked on a view the scope owns.
    /// </summary>
    public static HashSet<string> AllowedIds(
        PlanCreated record,
        string documentId,
        string planId,
        V2Scope scope,
        IEnumerable<string> createdByThisWrite,
        Func<string, string> resolve,
        IEnumerable<string>? viewDependents = null)
    {
        // Starts from everything the record lists for this plan, called without the permanentOnly
        // flag that V2Sets passes. The resolve function is handed through to the record.
        var allowed = record.Created(documentId, planId, resolve);
        allowed.UnionWith(scope.Ids);
        // Every plan in from_plans contributes its own created ids, so this plan may touch what
        // those plans built.
        foreach (var peer in scope.FromPlans)
            allowed.UnionWith(record.Created(documentId, peer, resolve));
        allowed.UnionWith(createdByThisWrite);
        // viewDependents is optional; null adds nothing.
        if (viewDependents is not null) allowed.UnionWith(viewDependents);
        return allowed;
    }

    /// <summary>
    /// What a footprint check fails on: every modified or deleted element that is neither among the
    /// allowed ids nor of one of the allowed categories.
    /// </summary>
    public static ScopeViolation? Check(
        IEnumerable<Changed> modified,
        IEnumerable<Changed> deleted,
        ISet<string> allowedIds,
        IReadOnlyCollection<string> categories)
    {
        // An element passes by id or by a case-insensitive category match; an element with a null
        // category can only pass by id.
        bool Allowed(Changed c) => allowedIds.Contains(c.Id) ||
            (c.Category is not null && categories.Any(k =>
                string.Equals(k, c.Category, StringComparison.OrdinalIgnoreCase)));

        // Offenders are de-duplicated ordinally before counting, so an id reported twice counts
        // once.
        var mirror = modified.Where(c => !Allowed(c)).Select(c => c.Id).Distinct(StringComparer.Ordinal).ToList();
        var removed = deleted.Where(c => !Allowed(c)).Select(c => c.Id).Distinct(StringComparer.Ordinal).ToList();
        // Null means the footprint check passed; a violation is built only when something failed.
        if (mirror.Count == 0 && removed.Count == 0) return null;
        // The truncation flag is set when either list exceeds the cap; the last argument is the
        // untruncated total of both lists.
        return new ScopeViolation(mirror.Take(ViolationIds).ToList(), removed.Take(ViolationIds).ToList(),
            mirror.Count > ViolationIds || removed.Count > ViolationIds, mirror.Count + removed.Count);
    }

    /// <summary>The per-kind sets of a plan: its ledger, its explicit ids, its modify-only ids and its categories.</summary>
    /// <param name="viewDependents">Ids parked on a view this script owns, which its deleting counts as made with.</param>
    public static Sets V2Sets(
        PlanCreated record,
        string documentId,
        string planId,
        V2Scope scope,
        IEnumerable<string> resolvedIds,
        IEnumerable<string> resolvedModifyIds,
        IEnumerable<string> createdByThisWrite,
        Func<string, string> resolve,
        IEnumerable<string>? viewDependents = null)
    {
        // The ledger holds only permanent creations, from this plan and from each from_plans plan,
        // plus this write's creations and view-owned dependents. Everything in it may be both
        // modified and deleted.
        var ledger = record.Created(documentId, planId, resolve, underGate: true);
        foreach (var peer in scope.FromPlans)
            ledger.UnionWith(record.Created(documentId, peer, resolve, underGate: true));
        ledger.UnionWith(createdByThisWrite);
        if (viewDependents is not null) ledger.UnionWith(viewDependents);
        // Modify-only ids start from the resolved modify ids and gain the permanent creations of
        // every modify_plans entry except this plan itself. A plan listing itself there therefore
        // adds nothing beyond its ledger.
        var modifyOnly = new HashSet<string>(resolvedModifyIds, StringComparer.Ordinal);
        foreach (var peer in scope.ModifyPlans)
            if (!string.Equals(peer, planId, StringComparison.Ordinal))
                modifyOnly.UnionWith(record.Created(documentId, peer, resolve, underGate: true));
        // Explicit is kept apart from Ledger because ExplicitDeletedAncestor accepts only
        // ancestors the scope names by id or category, not ones the ledger holds.
        return new Sets
        {
            Ledger = ledger,
            Explicit = new HashSet<string>(resolvedIds, StringComparer.Ordinal),
            ModifyOnly = modifyOnly,
            Categories = scope.Categories,
        };
    }

    /// <summary>
    /// The ids a view owns for itself, named by the view's BaseElement dependents: work-plane grids,
    /// and uncategorized dependents that carry the view's own name.
    /// </summary>
    public static IEnumerable<string> ViewOwnParts(
        string viewName,
        IEnumerable<ViewDependent> dependents,
        IReadOnlyDictionary<string, Classed> others)
    {
        // Yields lazily. A dependent counts only when it is a BaseElement dependent, is known in
        // others, and is classed as Other.
        foreach (var d in dependents)
        {
            if (!d.BaseElement || !others.TryGetValue(d.Id, out var c) || c.Class != ElementClass.Other) continue;
            // A work-plane grid belongs to the view whatever its name. An uncategorized dependent
            // belongs only when its name equals the view's name exactly; a null name never
            // matches.
            if (string.Equals(c.Category, WorkPlaneGridCategory, StringComparison.Ordinal))
                yield return d.Id;
            else if (c.Category is null && d.Name is not null && string.Equals(d.Name, viewName, StringComparison.Ordinal))
                yield return d.Id;
        }
    }

    /// <summary>
    /// A top-level model group (it has an element id and its parent has none) that the plan may modify.
    /// </summary>
    public static bool GroupFrame(Sets sets, PreRun pre, string groupId, string? parentGroupId)
        => IsElementId(groupId) && !IsElementId(parentGroupId)
            && sets.InMod(groupId, pre.CategoryOf(groupId));

    /// <summary>
    /// An element id here is a non-empty string of digits that fits a long. NumberStyles.None
    /// rejects signs, spaces and separators, so -1 and the empty string are not ids, and a null
    /// parent id counts as no parent: group 42 with parent null is a top-level frame.
    /// </summary>
    static bool IsElementId(string? id) => !string.IsNullOrEmpty(id)
        && long.TryParse(id, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Keeps each modified id once when it was a model group before the run and this write did not
    /// create it. Its category falls back to ModelGroupCategory when the snapshot has none.
    /// </summary>
    public static List<Changed> GroupCandidates(PreRun pre, IEnumerable<string> modified, IReadOnlyCollection<string> added)
        => modified.Distinct(StringComparer.Ordinal)
            .Where(id => pre.Groups.Contains(id) && !added.Contains(id))
            .Select(id => new Changed(id, pre.CategoryOf(id) ?? ModelGroupCategory))
            .ToList();

    /// <summary>
    /// Splits after-states into physical elements and drivers for Classify. Each id is taken once,
    /// and the first occurrence wins.
    /// </summary>
    public static (List<Changed> Physical, List<Changed> Drivers) Candidates(PreRun pre, IEnumerable<AfterState> modified, IReadOnlyCollection<string> added)
    {
        var physical = new List<Changed>();
        var drivers = new List<Changed>();
        foreach (var m in modified.DistinctBy(x => x.Id))
        {
            // Elements this write created go to physical only when they still exist and are
            // physical. Created drivers and vanished creations are dropped here.
            if (added.Contains(m.Id))
            {
                if (m.Exists && m.Physical) physical.Add(new Changed(m.Id, m.Category));
                continue;
            }

            // A pre-run physical element keeps its pre-run category, even if its after-state
            // reports another one or none.
            if (pre.Physical.TryGetValue(m.Id, out var pc)) { physical.Add(new Changed(m.Id, pc)); continue; }
            // Datums and materials always count as drivers. A type counts only when it is flagged
            // as a driver or no longer exists, so a type that was merely touched is dropped.
            if (pre.Others.TryGetValue(m.Id, out var oc) && (oc.Class is ElementClass.Datum or ElementClass.Material ||
                    (oc.Class is ElementClass.Type && (m.Driver || !m.Exists))))
            {
                // The category comes from the after-state's driver category, then the pre-run
                // category, then a default by class. A material with neither becomes Materials, a
                // type becomes Types, and a datum becomes Levels.
                drivers.Add(new Changed(m.Id, m.DriverCategory ?? oc.Category
                    ?? (oc.Class is ElementClass.Material ? "Materials" : oc.Class is ElementClass.Type ? "Types" : "Levels")));
                continue;
            }

            // Elements unknown before the run are judged by their after-state alone. A missing one
            // is ignored, and one that is neither physical nor a driver is dropped.
            if (!m.Exists) continue;
            if (m.Physical) physical.Add(new Changed(m.Id, m.Category));
            else if (m.Driver) drivers.Add(new Changed(m.Id, m.DriverCategory));
        }
        return (physical, drivers);
    }

    /// <summary>
    /// The holder's dimension classification: only a dimension that could move nothing -- no constraint,
    /// no equal segments, no label and no locked segment -- is an unlocked dimension; every other one is
    /// view-specific.
    /// </summary>
    /// <param name="segmentLocked">One locked-segment flag per segment.</param>
    public static CreatedKind DimensionKind(bool constraint, bool segmentsEqual, bool labeled, IReadOnlyList<bool> segmentLocked) =>
        constraint || segmentsEqual || labeled || segmentLocked.Count == 0 || segmentLocked.Any(l => l)
            ? CreatedKind.ViewSpecific
            : CreatedKind.UnlockedDimension;

    /// <summary>
    /// Which existing elements host one of a write's own creations: the links of each created element
    /// (tags and unlocked dimensions aside) that the write did not create itself, and each existing
    /// element whose inserts include something the write created.
    /// </summary>
    public static HashSet<string> CreatedHosts(
        IReadOnlyCollection<string> added,
        IEnumerable<CreatedLinks> created,
        IEnumerable<(string Id, IReadOnlyList<string> Hosts)> hostInserts)
    {
        // The set is ordinal, so an existing host reached from both directions is reported once.
        var hosts = new HashSet<string>(StringComparer.Ordinal);
        // Tags and unlocked dimensions are left out. For every other creation, each linked id the
        // write did not create counts as a host: a created door linking an existing wall marks
        // that wall.
        foreach (var c in created)
            if (c.Kind is not (CreatedKind.Tag or CreatedKind.UnlockedDimension))
                foreach (var h in c.Links)
                    if (!added.Contains(h)) hosts.Add(h);
        // This is the reverse direction: an existing element counts when any id in its list of
        // inserts was added by this write.
        foreach (var (id, hh) in hostInserts)
            if (!added.Contains(id) && hh.Any(added.Contains)) hosts.Add(id);
        return hosts;
    }

    /// <summary>Builds the violation of a set of findings, for the write response and audit.</summary>
    public static ScopeViolation ViolationOf(IReadOnlyCollection<Finding> findings)
    {
        // Findings are split by their Deleted flag. ByCategory works over all findings before the
        // cap, so it can name categories of ids that the capped lists omit.
        var mirror = findings.Where(f => !f.Deleted).Select(f => f.Id).Distinct(StringComparer.Ordinal).ToList();
        var removed = findings.Where(f => f.Deleted).Select(f => f.Id).Distinct(StringComparer.Ordinal).ToList();
        return new ScopeViolation(mirror.Take(ViolationIds).ToList(), removed.Take(ViolationIds).ToList(),
            mirror.Count > ViolationIds || removed.Count > ViolationIds, mirror.Count + removed.Count,
            ByCategory(findings));
    }

    /// <summary>
    /// Sorts a write's changes into consequences, violations and changes still waiting for their
    /// fingerprints, and counts the deleted annotation, views, materials and filters.
    /// </summary>
    public static Verdict Classify(Sets sets, PreRun pre, ChangeSet change, bool strict,
        IReadOnlyDictionary<string, string>? fpBefore = null, IReadOnlyDictionary<string, string>? fpAfter = null)
    {
        // Strict is copied onto the verdict so that CountsOf can report it later.
        var verdict = new Verdict { Strict = strict };
        // A set removes duplicate deletions and gives fast lookups for the camera, view-part and
        // ancestor checks.
        var deleted = new HashSet<string>(change.Deleted, StringComparer.Ordinal);
        int annotation = 0, views = 0, materials = 0, filters = 0;

        foreach (var id in deleted)
        {
            // Physical elements in the plan's deletion sets pass silently. A camera whose view was
            // deleted counts as a deleted view. One deleted under an explicitly named deleted
            // ancestor is a consequence, and any other is a violation.
            if (pre.Physical.TryGetValue(id, out var category))
            {
                if (sets.InDel(id, category)) continue;
                if (pre.CameraOf.TryGetValue(id, out var cameraView) && deleted.Contains(cameraView))
                    views++;
                else if (ExplicitDeletedAncestor(id, sets, pre, deleted))
                    verdict.Consequences.Add(new Finding(id, category, true, ""));
                else
                    verdict.Independent.Add(new Finding(id, category, true, ReasonNoExplicitParent));
                continue;
            }

            // Ids absent from both pre-run maps have no pre-image and are skipped.
            if (!pre.Others.TryGetValue(id, out var other)) continue;
            switch (other.Class)
            {
                // Datums never become consequences: a datum outside the deletion sets is a
                // violation even when its parent was deleted.
                case ElementClass.Datum:
                    if (!sets.InDel(id, other.Category))
                        verdict.Independent.Add(new Finding(id, other.Category ?? "Levels", true, ReasonDatum));
                    break;
                // Types follow the physical rule without the camera case.
                case ElementClass.Type:
                    if (sets.InDel(id, other.Category)) break;
                    if (ExplicitDeletedAncestor(id, sets, pre, deleted))
                        verdict.Consequences.Add(new Finding(id, other.Category ?? "Types", true, ""));
                    else
                        verdict.Independent.Add(new Finding(id, other.Category ?? "Types", true, ReasonType));
                    break;
                // Annotation, views, materials and filters are only counted, never judged;
                // DeletedByClassNote reports the counts.
                case ElementClass.Annotation:
                    annotation++;
                    break;
                case ElementClass.View:
                    views++;
                    break;
                case ElementClass.Material:
                    materials++;
                    break;
                case ElementClass.Filter:
                    filters++;
                    break;
                // Other elements that go with a deleted view, as its camera or as a part parked on
                // it, count as views. One under an explicit deleted ancestor passes but is not
                // recorded as a consequence, and the rest are violations.
                case ElementClass.Other:
                    if (sets.InDel(id, other.Category)) break;
                    if (pre.CameraOf.TryGetValue(id, out var view) && deleted.Contains(view))
                        views++;
                    else if (pre.ViewPartOf.TryGetValue(id, out var owners) && owners.Any(deleted.Contains))
                        views++;
                    else if (!ExplicitDeletedAncestor(id, sets, pre, deleted))
                        verdict.Independent.Add(new Finding(id, other.Category, true, ReasonOther));
                    break;
            }
        }
        verdict.DeletedByClass = new DeletedByClass(annotation, views, materials, filters);

        // Each modified element is judged once, with the tests in a fixed order: plan sets, strict
        // mode, regenerating category, hosting a creation, then fingerprints. An out-of-scope wall
        // with equal fingerprints is a consequence, while a Furniture element hosting a created
        // door is a violation even with equal fingerprints.
        foreach (var m in change.Modified.DistinctBy(c => c.Id))
        {
            // Anything the plan may modify, through its tree, ledger or modify-only ids, is
            // neither reported nor counted.
            if (sets.InMod(m.Id, m.Category)) continue;
            // Without fpBefore, a change that passed the category and host tests is parked in
            // Pending. With it, a fingerprint missing on either side is a violation, a differing
            // one means the element's own settings changed, and an equal one makes it a
            // consequence.
            if (strict)
                verdict.Independent.Add(new Finding(m.Id, m.Category, false, ReasonStrict));
            else if (m.Category is null || !RegeneratingCategories.Contains(m.Category))
                verdict.Independent.Add(new Finding(m.Id, m.Category, false, ReasonCategory));
            else if (change.CreatedHosts.Contains(m.Id))
                verdict.Independent.Add(new Finding(m.Id, m.Category, false, ReasonHostsCreated));
            else if (fpBefore is null)
                verdict.Pending.Add(m);
            else if (!fpBefore.TryGetValue(m.Id, out var before) || fpAfter is null || !fpAfter.TryGetValue(m.Id, out var after))
                verdict.Independent.Add(new Finding(m.Id, m.Category, false, ReasonNoFingerprint));
            else if (!string.Equals(after, before, StringComparison.Ordinal))
                verdict.Independent.Add(new Finding(m.Id, m.Category, false, ReasonChanged));
            else
                verdict.Consequences.Add(new Finding(m.Id, m.Category, false, ""));
        }

        // Drivers and groups the write did not create: only a measured change of their own settings counts.
        void OwnSettings(IReadOnlyList<Changed> changed, string reason)
        {
            // Drivers and groups skip the category and host tests and are never recorded as
            // consequences: equal fingerprints simply drop them. Elements this write added are
            // skipped as well.
            foreach (var c in changed.DistinctBy(x => x.Id))
            {
                if (sets.InMod(c.Id, c.Category) || change.Added.Contains(c.Id)) continue;
                if (strict)
                    verdict.Independent.Add(new Finding(c.Id, c.Category, false, ReasonStrict));
                else if (fpBefore is null)
                    verdict.Pending.Add(c);
                else if (!fpBefore.TryGetValue(c.Id, out var before) || fpAfter is null || !fpAfter.TryGetValue(c.Id, out var after))
                    verdict.Independent.Add(new Finding(c.Id, c.Category, false, ReasonNoFingerprint));
                else if (!string.Equals(after, before, StringComparison.Ordinal))
                    verdict.Independent.Add(new Finding(c.Id, c.Category, false, reason));
            }
        }

        // Each list is de-duplicated on its own, so an id present in both Drivers and Groups is
        // judged twice.
        OwnSettings(change.Drivers, ReasonDriverChanged);
        OwnSettings(change.Groups, ReasonGroupChanged);
        return verdict;
    }

    /// <summary>
    /// Whether a deleted element went with a deleted ancestor the scope names explicitly; the walk goes
    /// up through deleted parents only and stops at datums, types, views and unknown elements.
    /// </summary>
    static bool ExplicitDeletedAncestor(string id, Sets sets, PreRun pre, HashSet<string> deleted)
    {
        // The start id is marked seen up front, so a cycle back to it cannot enqueue it again.
        var seen = new HashSet<string>(StringComparer.Ordinal) { id };
        var queue = new Queue<string>();

        // Parents come from the pre-run map; a child with no entry ends that branch.
        void Up(string child)
        {
            if (!pre.Parents.TryGetValue(child, out var parents)) return;
            foreach (var parent in parents)
                if (seen.Add(parent)) queue.Enqueue(parent);
        }

        // The walk is breadth-first, starting from the deleted element's direct parents.
        Up(id);
        while (queue.Count > 0)
        {
            var ancestor = queue.Dequeue();
            // A parent that survived the write stops its branch, because only a chain of deleted
            // elements can explain a deletion.
            if (!deleted.Contains(ancestor)) continue;
            // Unknown, datum, type and view ancestors neither count nor are climbed through, so
            // deleting a level does not excuse what was hosted on it.
            if (pre.ClassOf(ancestor) is null or ElementClass.Datum or ElementClass.Type or ElementClass.View) continue;
            // Explicit means named by id or by category; membership in the ledger is not enough.
            if (sets.IsExplicit(ancestor, pre.CategoryOf(ancestor))) return true;
            // Otherwise the walk climbs above this deleted but unnamed ancestor; the seen set
            // keeps any element from being visited twice.
            Up(ancestor);
        }
        return false;
    }

    /// <summary>
    /// Compares a second run with the first: every violation and unmeasured change of the second run,
    /// and every consequence the first run did not have, is a difference.
    /// </summary>
    public static (string? Message, List<Finding> Findings) Reconcile(Verdict run1, Verdict run2)
    {
        // First-run consequences are keyed by id and deleted flag, so an element modified in run
        // one but deleted in run two is a difference.
        var first = new HashSet<(string, bool)>(run1.Consequences.Select(f => (f.Id, f.Deleted)));
        // Every second-run violation and pending change counts whatever the first run did, since a
        // pending change was never measured.
        var differences = run2.Independent
            .Concat(run2.Pending.Select(c => new Finding(c.Id, c.Category, false, ReasonNoFingerprint)))
            .Concat(run2.Consequences
                .Where(f => !first.Contains((f.Id, f.Deleted)))
                .Select(f => f with { Reason = ReasonNotInFirstRun }))
            .ToList();
        // A null message means the two runs agree.
        if (differences.Count == 0) return (null, differences);
        return ($"the code changed different elements on its second run ({differences.Count} outside the scope that the first run did not change that way)",
            differences);
    }

    /// <summary>The twelve categories with the most findings, modified and deleted counted apart.</summary>
    public static List<CategoryCount> ByCategory(IEnumerable<Finding> findings) =>
        findings.GroupBy(f => string.IsNullOrEmpty(f.Category) ? "(none)" : f.Category, StringComparer.Ordinal)
            .Select(g => new CategoryCount(g.Key, g.Count(f => !f.Deleted), g.Count(f => f.Deleted)))
            .OrderByDescending(c => c.Modified + c.Deleted)
            .ThenBy(c => c.Category, StringComparer.Ordinal)
            .Take(12)
            .ToList();

    /// <summary>A one-line account of the consequences, per category.</summary>
    public static string Summary(IReadOnlyCollection<Finding> consequences)
    {
        // Builds one clause per kind, with categories sorted by count and then by name. The first
        // eight are listed and the rest are summarised: eleven modified categories give eight
        // entries followed by ", 3 more categories".
        string Part(bool deleted, string verb)
        {
            var groups = consequences.Where(f => f.Deleted == deleted)
                .GroupBy(f => f.Category ?? "(none)", StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .ToList();
            if (groups.Count == 0) return string.Empty;
            var listed = string.Join(", ", groups.Take(8).Select(g => $"{g.Key} {g.Count()}"));
            var more = groups.Count <= 8 ? "" : $", {groups.Count - 8} more categor{(groups.Count - 8 == 1 ? "y" : "ies")}";
            return verb + " " + listed + more;
        }

        // Empty input yields an empty string rather than a sentence with no parts, and a kind with
        // no findings is left out of the joined parts.
        if (consequences.Count == 0) return string.Empty;
        var parts = new[] { Part(false, "modified"), Part(true, "deleted") }.Where(p => p.Length > 0);
        return $"Revit also changed {consequences.Count} element(s) as consequences: {string.Join("; ", parts)}";
    }

    /// <summary>The violations, grouped by kind and reason, with their main categories and a few ids.</summary>
    public static string DescribeIndependent(IReadOnlyCollection<Finding> independent) =>
        string.Join("; ", independent
            .GroupBy(f => (f.Deleted, f.Reason))
            .OrderByDescending(g => g.Count())
            .Take(6)
            .Select(g =>
            {
                // Groups are keyed by deleted flag and reason, and only the six largest appear;
                // each group names its four most frequent categories with counts.
                var categories = string.Join(", ", g
                    .GroupBy(f => f.Category ?? "(none)", StringComparer.Ordinal)
                    .OrderByDescending(c => c.Count())
                    .Take(4)
                    .Select(c => $"{c.Key} {c.Count()}"));
                // Up to three ids are shown, in finding order, with an ellipsis when the group has
                // more.
                var ids = string.Join(", ", g.Select(f => f.Id).Take(3));
                return $"{(g.Key.Deleted ? "deleted" : "modified")} {categories} ({ids}{(g.Count() > 3 ? ", …" : "")}): {g.Key.Reason}";
            }));

    /// <summary>
    /// What this write deleted of what earlier steps built: the count, per category, and per referenced
    /// plan how many of its elements were modified or deleted.
    /// </summary>
    public static (int Erased, List<CategoryCount> ByCategory, List<PlanCount> ByPlan) LedgerCounts(
        PlanCreated record, string documentId, string planId, V2Scope scope, PreRun pre, ChangeSet change,
        Func<string, string> resolve)
    {
        // The positional true is permanentOnly, as in V2Sets.
        var own = record.Created(documentId, planId, resolve, true);
        // Peers are the from_plans and modify_plans entries together, without this plan and
        // without duplicates; each keeps its own created ids for the per-plan counts.
        var peers = scope.FromPlans.Concat(scope.ModifyPlans)
            .Where(p => !string.Equals(p, planId, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList()
            .Select(p => (Plan: p, Ids: record.Created(documentId, p, resolve, true)))
            .ToList();
        // built gathers everything this plan and its peers created.
        var built = new HashSet<string>(own, StringComparer.Ordinal);
        foreach (var peer in peers) built.UnionWith(peer.Ids);

        // Only pre-run physical elements can count as erased.
        var deletedPhysical = change.Deleted.Where(pre.Physical.ContainsKey).Distinct(StringComparer.Ordinal).ToList();
        var erased = deletedPhysical.Where(built.Contains)
            .Select(id => new Finding(id, pre.Physical[id], true, ""))
            .ToList();
        // Per-plan counts use modified ids and deleted physical ids, drop plans with neither, and
        // stop at twenty. This plan's own creations count towards erased but never get a per-plan
        // row.
        var modified = change.Modified.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
        var byPlan = peers
            .Select(p => new PlanCount(p.Plan, p.Ids.Count(modified.Contains), deletedPhysical.Count(p.Ids.Contains)))
            .Where(p => p.Modified + p.Deleted > 0)
            .Take(20)
            .ToList();
        return (erased.Count, ByCategory(erased), byPlan);
    }

    /// <summary>
    /// Counts come from consequences only; violations and pending changes are not part of them, and
    /// unknown plans are capped at twenty.
    /// </summary>
    public static ScopeConsequences CountsOf(Verdict v, bool reran, bool planKnown, IReadOnlyList<string> unknownPlans) => new()
    {
        Modified = v.Consequences.Count(f => !f.Deleted),
        Deleted = v.Consequences.Count(f => f.Deleted),
        ByCategory = ByCategory(v.Consequences),
        DeletedByClass = v.DeletedByClass,
        Strict = v.Strict,
        Reran = reran,
        PlanKnown = planKnown,
        UnknownPlans = unknownPlans.Take(20).ToList(),
    };

    /// <summary>The counts of a refused run: its consequences without the offending elements.</summary>
    public static (ScopeConsequences Counts, Verdict Verdict) RefusalCounts(
        Verdict verdict, IReadOnlyCollection<Finding> offending, RefusedRun run, bool planKnown, IReadOnlyList<string> unknownPlans)
    {
        // Offending ids are matched by id alone, so a consequence sharing an id with an offending
        // finding is dropped whether it was a modification or a deletion.
        var bad = offending.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        // A new verdict is built instead of editing the given one. Violations and pending changes
        // carry over unchanged, and Reran is reported false.
        var kept = new Verdict { Strict = verdict.Strict, DeletedByClass = verdict.DeletedByClass };
        kept.Independent.AddRange(verdict.Independent);
        kept.Pending.AddRange(verdict.Pending);
        kept.Consequences.AddRange(verdict.Consequences.Where(f => !bad.Contains(f.Id)));
        return (CountsOf(kept, false, planKnown, unknownPlans), kept);
    }

    /// <summary>
    /// Parts appear only for nonzero counts, with views first. When every count is zero the result
    /// is an empty string, so callers can skip the note.
    /// </summary>
    public static string DeletedByClassNote(DeletedByClass d)
    {
        var parts = new List<string>();
        if (d.Views > 0) parts.Add($"{d.Views} view(s)");
        if (d.Annotation > 0) parts.Add($"{d.Annotation} annotation element(s) (tags, dimensions, text)");
        if (d.Materials > 0) parts.Add($"{d.Materials} material(s)");
        if (d.Filters > 0) parts.Add($"{d.Filters} filter(s)");
        return parts.Count == 0 ? string.Empty : "also deleted " + string.Join(", ", parts);
    }

    /// <summary>
    /// Names at most the first four categories of the list it is given, each with its deleted
    /// count.
    /// </summary>
    public static string ErasureNote(int erased, IReadOnlyList<CategoryCount> byCategory) =>
        erased > 0
            ? $"this write deleted {erased} element(s) that earlier steps built ({string.Join(", ", byCategory.Take(4).Select(c => $"{c.Category} {c.Deleted}"))}): undo it with cad_undo if that was not intended"
            : string.Empty;

    /// <summary>The referenced plans whose creations the host does not know.</summary>
    public static List<string> UnknownPlans(PlanCreated record, string documentId, string planId, V2Scope scope) =>
        scope.FromPlans.Concat(scope.ModifyPlans)
            .Where(p => !string.Equals(p, planId, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .Where(p => !record.Knows(documentId, p))
            .Take(20)
            .ToList();

    /// <summary>
    /// The message shows up to four plans, while the plural wording follows the full count.
    /// </summary>
    public static string RestartNote(IReadOnlyList<string> unknown) =>
        unknown.Count != 0
            ? $"the host does not know what plan{(unknown.Count == 1 ? "" : "s")} {string.Join(", ", unknown.Take(4))} built (Revit was restarted, or the model was reopened or restored): name those elements by id or category"
            : string.Empty;

    /// <summary>Categories Revit recalculates from the elements they depend on.</summary>
    public static readonly IReadOnlyCollection<string> RegeneratingCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Rooms", "Areas", "MEPSpaces", "Walls", "Floors", "Roofs", "Ceilings", "Doors", "Windows", "CurtainWallPanels", "CurtainWallMullions",
        "CurtainGridsWall", "CurtainGridsRoof", "CurtainGridsSystem", "Furniture", "PlumbingFixtures", "LightingFixtures",
    };

    /// <summary>
    /// An element id with its category, which may be null.
    /// </summary>
    public readonly record struct Changed(string Id, string? Category);

    public readonly record struct Classed(ElementClass Class, string? Category);

    /// <summary>
    /// The membership tests nest, IsExplicit inside InDel inside InMod, so anything deletable is
    /// also modifiable, while a modify-only id may be changed but not deleted.
    /// </summary>
    public sealed class Sets
    {
        /// <summary>
        /// Matching is case-insensitive, as in Check, and a null category never matches.
        /// </summary>
        public bool CategoryMatch(string? category) => category is not null &&
            Categories.Any(k => string.Equals(k, category, StringComparison.OrdinalIgnoreCase));

        public bool IsExplicit(string id, string? category) => Explicit.Contains(id) || CategoryMatch(category);

        /// <summary>In this plan's coordinate: its tree or its ledger.</summary>
        public bool InDel(string id, string? category) => IsExplicit(id, category) || Ledger.Contains(id);

        public bool InMod(string id, string? category) => InDel(id, category) || ModifyOnly.Contains(id);

        public HashSet<string> Ledger { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> Explicit { get; init; } = new(StringComparer.Ordinal);
        /// <summary>Cross-plan references outside from_plans: modified, not deleted.</summary>
        public HashSet<string> ModifyOnly { get; init; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Categories default to empty, so without them only ids decide.
        /// </summary>
        public IReadOnlyCollection<string> Categories { get; init; } = Array.Empty<string>();
    }

    public readonly record struct ViewDependent(string Id, bool BaseElement, string? Name);

    /// <summary>
    /// Snapshot taken before the write. Physical maps an id to its category, Others maps an id to
    /// its class and category, and lookups try Physical first.
    /// </summary>
    public sealed class PreRun
    {
        public string? CategoryOf(string id) => Physical.TryGetValue(id, out var c) ? c : Others.TryGetValue(id, out var o) ? o.Category : null;
        /// <summary>
        /// Null means the id had no pre-image in either map.
        /// </summary>
        public ElementClass? ClassOf(string id) => Physical.ContainsKey(id) ? ElementClass.Physical
            : Others.TryGetValue(id, out var o) ? o.Class : null;

        public IReadOnlyDictionary<string, string> Physical { get; init; } = new Dictionary<string, string>();
        public IReadOnlyDictionary<string, Classed> Others { get; init; } = new Dictionary<string, Classed>();
        /// <summary>
        /// Parents lists each element's parents, which ExplicitDeletedAncestor climbs.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> Parents { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
        /// <summary>A view's saved location: camera -> the only element it depends on.</summary>
        public IReadOnlyDictionary<string, string> CameraOf { get; init; } = new Dictionary<string, string>();
        /// <summary>Parts parked on a view: filters, parameters, overrides, view-locked details and the
        /// line of a grid the view manages exclusively.</summary>
        public IReadOnlyDictionary<string, IReadOnlyList<string>> ViewPartOf { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
        /// <summary>
        /// Groups holds the ids that were model groups before the run; GroupCandidates reads it.
        /// </summary>
        public IReadOnlySet<string> Groups { get; init; } = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Input to Classify. Its Modified, Drivers, Groups and CreatedHosts lists have the shapes that
    /// Candidates, GroupCandidates and CreatedHosts return.
    /// </summary>
    public sealed class ChangeSet
    {
        public IReadOnlyList<Changed> Modified { get; init; } = Array.Empty<Changed>();
        public IReadOnlyList<string> Deleted { get; init; } = Array.Empty<string>();
        public IReadOnlyList<Changed> Drivers { get; init; } = Array.Empty<Changed>();
        public IReadOnlyList<Changed> Groups { get; init; } = Array.Empty<Changed>();
        public IReadOnlyCollection<string> Added { get; init; } = Array.Empty<string>();
        /// <summary>Existing ids that host an element this write created: a created door inserted into a wall adds one.</summary>
        public IReadOnlyCollection<string> CreatedHosts { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// An id's state after the write as Candidates reads it; Exists false means the element is
    /// gone.
    /// </summary>
    public readonly record struct AfterState(
        string Id,
        bool Exists,
        bool Physical,
        string? Category,
        bool Driver,
        string? DriverCategory);

    /// <summary>A created element: the ids it inserts or hosts, classified by kind.</summary>
    public readonly record struct CreatedLinks(string Id, CreatedKind Kind, IReadOnlyList<string> Links);

    /// <summary>A change the script made to an element its scope did not name, with the reason it counts.</summary>
    public readonly record struct Finding(string Id, string? Category, bool Deleted, string Reason);

    public sealed class Verdict
    {
        public bool Strict { get; init; }
        /// <summary>
        /// Null when there are no violations; pending changes alone never produce one.
        /// </summary>
        public ScopeViolation? Violation() => Independent.Count == 0 ? null : ViolationOf(Independent);
        public List<Finding> Independent { get; } = new();
        /// <summary>Consequences: allowed by category, so the write proceeds and the result counts them.</summary>
        public List<Finding> Consequences { get; } = new();
        /// <summary>Changes that are decided once the fingerprints are taken.</summary>
        public List<Changed> Pending { get; } = new();
        /// <summary>
        /// Starts at DeletedByClass.None until Classify sets the counts.
        /// </summary>
        public DeletedByClass DeletedByClass { get; set; } = DeletedByClass.None;
    }

    public sealed class PhaseTimes
    {
        public IReadOnlyList<(string Name, long Ms)> Phases => _phases;

        /// <summary>
        /// Negative durations are stored as zero, so they cannot lower the sum and inflate the
        /// remainder.
        /// </summary>
        public void Add(string phase, long ms) => _phases.Add((phase, Math.Max(0L, ms)));

        /// <summary>
        /// The timing line the bridge emits: the run's status, its reason code when one applies, the
        /// measured phases, what remains of the total, and the budget. "other" is the remainder.
        /// </summary>
        public string Line(string status, string? reasonCode, long totalMs, int budgetMs)
        {
            var phases = string.Join(", ", _phases.Select(p => $"{p.Name} {p.Ms} ms"));
            // other is the total minus the measured phases, clamped at zero. A 500 ms total with
            // phases of 120 and 300 ms gives other 80 ms, and phases summing past the total give
            // 0.
            var other = Math.Max(0L, totalMs - _phases.Sum(p => p.Ms));
            return $"scope v2 timings ({status}{(reasonCode is not null ? " " + reasonCode : "")}): " +
                   $"{phases}; other {other} ms; total {totalMs} ms of a {budgetMs} ms budget";
        }

        readonly List<(string Name, long Ms)> _phases = new();
    }

    /// <summary>
    /// Pure arithmetic on milliseconds. For RunBudget, a budget of 10000 with 12000 elapsed gives
    /// 0, and the upper clamp keeps a negative elapsed time from raising the result above 10000.
    /// </summary>
    public static class StepBudget
    {
        /// <summary>
        /// The remaining budget handed to each step: the budget minus the elapsed time, clamped at zero
        /// and never above the budget.
        /// </summary>
        public static int RunBudget(int budgetMs, long elapsedMs) =>
            (int)Math.Clamp(budgetMs - elapsedMs, 0L, budgetMs);

        /// <summary>
        /// The second run's eligibility: the elapsed time plus the first run's measured time fits the budget.
        /// </summary>
        public static bool SecondRunFits(int budgetMs, long elapsedMs, long run1Ms) =>
            elapsedMs + run1Ms <= budgetMs;

        /// <summary>
        /// The second dispatch's own budget: what remains after the elapsed time and the fingerprint time
        /// are taken off the budget, when that still covers the first run's cost (at least one
        /// millisecond), capped at the budget. Null means no second dispatch may run.
        /// </summary>
        public static int? SecondRunBudget(int budgetMs, long elapsedMs, long run1Ms, long fingerprintMs)
        {
            // With a budget of 10000, 6000 elapsed and 1500 of fingerprints, 2500 remains. A 2000
            // ms first run fits and 2500 is returned, while a 3000 ms first run returns null.
            var remaining = budgetMs - elapsedMs - fingerprintMs;
            // A first run measured at zero still needs at least one millisecond left. The cap at
            // budgetMs takes effect only when elapsed and fingerprint times sum to less than zero.
            return remaining >= Math.Max(1L, run1Ms) ? (int)Math.Min(remaining, budgetMs) : null;
        }
    }

    /// <summary>Elements a created model element inserts or hosts, classified.</summary>
    public enum CreatedKind
    {
        Physical,
        Datum,
        ViewSpecific,
        Other,
        /// <summary>A tag: a view's annotation of the element it marks.</summary>
        Tag,
        /// <summary>A dimension that moves nothing: no constraint, no equal segments, no label, no locked segment.</summary>
        UnlockedDimension,
    }

    /// <summary>
    /// Physical is what PreRun.ClassOf reports for ids in its Physical map; the other classes come
    /// from Others.
    /// </summary>
    public enum ElementClass { Physical, Datum, Type, Annotation, View, Material, Filter, Other }

    public enum RefusedRun { First, Second }
}

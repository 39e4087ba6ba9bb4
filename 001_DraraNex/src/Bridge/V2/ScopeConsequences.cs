/*
 * Immutable records describe the consequences of an edit that reached outside its allowed scope,
 * with counts held as plain integers and lists. CategoryCount and PlanCount each pair a key, a
 * Revit category or a raw earlier-phase stamp, with modified and deleted counts. ScopeConsequences
 * collects these lists alongside the totals, the deleted breakdown by captured class, flags and
 * created ids. Its properties are init-only, so a value is fixed once built, and a changed copy
 * needs a `with` expression. Lists start empty, DeletedByClass starts as the shared all-zero None
 * and Strict starts true, so a consumer never meets null on these members unless a builder sets
 * it.
 */
using System.Collections.Generic;

namespace DraraNex.Bridge.V2;

/// <summary>One category's count of out-of-scope elements.</summary>
public sealed record CategoryCount(string Category, int Modified, int Deleted);

/// <summary>Out-of-scope element counts attributed to an earlier phase. <paramref name="PlanId"/>
/// is the raw stamp (<c>phase-3</c>).</summary>
public sealed record PlanCount(string PlanId, int Modified, int Deleted);

/// <summary>The deleted set broken into the four captured classes.</summary>
public sealed record DeletedByClass(int Annotation, int Views, int Materials, int Filters)
{
    /// <summary>An all-zero breakdown.</summary>
    public static readonly DeletedByClass None = new(0, 0, 0, 0);

    /// <summary>
    /// Total is computed on each read and has no backing field, so it takes no part in record
    /// equality; for example, (2, 1, 0, 3) gives 6, and None gives 0.
    /// </summary>
    public int Total => Annotation + Views + Materials + Filters;
}

/// <summary>Recipe D — capture consequences, grouped so the panel can show each signal distinctly.</summary>
public sealed record ScopeConsequences
{
    /// <summary>Count of already-captured modified elements.</summary>
    public int Modified { get; init; }

    /// <summary>Count of deleted captured ids.</summary>
    public int Deleted { get; init; }

    /// <summary>Modified+Deleted counts per Revit category.</summary>
    public IReadOnlyList<CategoryCount> ByCategory { get; init; } = System.Array.Empty<CategoryCount>();

    /// <summary>Count of erased elements among the off-scope modified/deleted items.</summary>
    public int Erased { get; init; }

    /// <summary>Out-of-scope elements attributed to an earlier plan; <see cref="PlanCount.PlanId"/>
    /// is the raw <c>phase-{n}</c> stamp.</summary>
    public IReadOnlyList<PlanCount> EarlierPlans { get; init; } = System.Array.Empty<PlanCount>();

    /// <summary>The deleted set by captured class; <see cref="DeletedByClass.None"/> when nothing was read.</summary>
    public DeletedByClass DeletedByClass { get; init; } = DeletedByClass.None;

    /// <summary>Strictness in effect.</summary>
    public bool Strict { get; init; } = true;

    /// <summary>True when the server changed viewer state to answer this request.</summary>
    public bool Reran { get; init; }

    /// <summary>Whether the plan scope's membership was read back cleanly.</summary>
    public bool PlanKnown { get; init; }

    /// <summary>The distinct raw earlier-stamp plan ids that could not be resolved.</summary>
    public IReadOnlyList<string> UnknownPlans { get; init; } = System.Array.Empty<string>();

    /// <summary>Element ids Revit created while the primary op ran.</summary>
    public IReadOnlyList<string> CreatedIds { get; init; } = System.Array.Empty<string>();

    /// <summary>True when <see cref="CreatedIds"/> could not be read in full.</summary>
    public bool CreatedTruncated { get; init; }
}

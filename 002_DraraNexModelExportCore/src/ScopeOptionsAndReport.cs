/*
 * Option flags for which elements an export keeps, and a report holding a building footprint size
 * and per-category kept and dropped counts keyed by string.
 */
using System.Collections.Generic;

namespace DraraNex.ModelExport.Core;

public sealed record ScopeOptions
{
    public bool BuildingOnly { get; init; } = true;
    public bool IncludeSiteGeometry { get; init; }
    public bool ExcludeEntourage { get; init; } = true;
}

/// <summary>
/// The footprint is nullable, so a report can carry category counts without any footprint size.
/// </summary>
public sealed record ScopeReport(
    FootprintSize? BuildingFootprint,
    IReadOnlyDictionary<string, CategoryCount> Categories);

public readonly record struct FootprintSize(double WidthMetres, double DepthMetres);

public readonly record struct CategoryCount(
    ElementRole Role,
    int Kept,
    int Dropped);

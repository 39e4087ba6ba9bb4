using System.Collections.Generic;

namespace DraraNex.ModelExport.Core;

/// <summary>
/// What came out.
/// </summary>
/// <param name="Glb">The binary file, ready to write to disk or upload.</param>
/// <param name="Stats">Counts for the log line and the export summary.</param>
public sealed record GlbBuildResult(byte[] Glb, GlbBuildStats Stats);

/// <summary>
/// Measurements of the model that is returned from the function.
/// </summary>
public sealed record GlbBuildStats
{
    /// <summary>
    /// Triangles written.
    /// </summary>
    public required int TriangleCount { get; init; }

    /// <summary>
    /// Distinct vertex records written.
    /// </summary>
    public required int VertexCount { get; init; }

    /// <summary>
    /// How many materials the builder deduplicated the incoming geometry into
    /// </summary>
    public required int MaterialCount { get; init; }

    /// <summary>
    /// How many embedded images the file carries.
    /// </summary>
    public required int ImageCount { get; init; }

    /// <summary>
    /// Size of all those images in bytes.
    /// </summary>
    public required long ImageBytes { get; init; }

    /// <summary>Triangles received from the source.</summary>
    public required int SourceTriangleCount { get; init; }

    /// <summary>Zero-area triangles that were skipped.</summary>
    public required int DegenerateSkipped { get; init; }

    /// <summary>
    /// Triangles with NaN or infinite coordinates that were skipped.
    /// </summary>
    public required int NonFiniteSkipped { get; init; }

    /// <summary>
    /// Axis aligned box in metres.
    /// </summary>
    public required Double3 BoundingBoxMetres { get; init; }

    /// <summary>
    /// The translation subtracted from every vertex to reduce float precision issues.
    /// </summary>
    public required Double3 OriginalOffsetMetres { get; init; }

    /// <summary>
    /// Triangles written per category.
    /// </summary>
    public required IReadOnlyDictionary<string, int> TrianglesByCategory { get; init; }
}

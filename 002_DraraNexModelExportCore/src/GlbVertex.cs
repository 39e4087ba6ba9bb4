namespace DraraNex.ModelExport.Core;

/// <summary>
/// Represents one stored vertex. UV is optional.
/// </summary>
public readonly record struct GlbVertex(Double3 Position, Double3 Normal, Uv? Uv = null);

/// <summary>
/// Represents one colour from floats.
/// </summary>
public readonly record struct Rgb(double Red, double Green, double Blue);

namespace DraraNex.ModelExport.Core;

/// <summary>
/// Where a CAD face's surface lives inside the shared texture image.
/// </summary>
/// <remarks>
/// Offset, then rotate, then divide by the size. <c>Width</c> can be negative, whose
/// meaning (mirroring) the mapping below deliberately leaves alone.
/// </remarks>
public readonly record struct TexturePlacement(
  double Width, double Height, double OffsetX = 0, double OffsetY = 0, double Angle = 0)
{
  /// <summary>Where a feet-space point lands in the image, as glTF UV; (0, 0) when the result
  /// is not a finite number.</summary>
  internal (float U, float V) Map(Uv uv)
  {
    var x = uv.U - OffsetX;
    var y = uv.V - OffsetY;
    // Degrees to radians; the rotation turns the offset point back into the image's own axes.
    var a = Angle * Math.PI / 180.0;
    var cos = Math.Cos(a);
    var sin = Math.Sin(a);
    // Example: Width 10, OffsetX 2, U 7, Angle 0 gives s = 0.5. A zero Width gives infinity or
    // NaN, which the last line turns into (0, 0).
    var s = (x * cos + y * sin) / Width;   // 0 left at Angle 0
    var t = (-x * sin + y * cos) / Height; // 0 bottom at Angle 0
    var u = (float)s;
    float v = (float)(1.0 - t);            // glTF's V is flipped: 0 is the top
    // Both coordinates must be finite, or the point falls back to (0, 0) as a whole.
    return float.IsFinite(u) && float.IsFinite(v) ? (u, v) : (0, 0);
  }
}

/// <summary>A point on a face's surface, in feet.</summary>
public readonly record struct Uv(double U, double V);

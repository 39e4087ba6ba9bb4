/*
 * Builds a comparable text for a component from key/value pairs and hashes it. Doubles become
 * integer counts of 1e-9 units, and longs and bools get fixed invariant text. Points can be
 * expressed first in a wall-local frame or relative to a group origin or level elevation, so
 * moving the whole host does not change them. Entries live in an ordinal sorted dictionary, where
 * a later Add with the same key replaces the earlier value. Hash then writes them in key order,
 * length-prefixed, and returns lowercase SHA-256 hex.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

/// <summary>
/// Builds the structural fingerprint of a component: a sorted key=value encoding with
/// doubles quantized at 1 nm, hashed to sha256.
/// </summary>
/// <remarks>
/// Adding or removing a key changes the hash for every existing deployment.
/// </remarks>
public sealed class FingerprintBuilder
{
    // 1 nm quantization.
    public const double Step = 1e-9;

    // AwayFromZero: banker's rounding differs at .5 ties.
    // Guarded: at or beyond 9e18 steps the long conversion would overflow, so the
    // round-trip text of the raw value is used instead.
    public static string Num(double v)
    {
        // NaN and the infinities have no step count, so they get fixed tokens instead of going
        // through the long cast.
        if (double.IsNaN(v)) return "nan";
        if (double.IsInfinity(v)) return v > 0 ? "inf" : "-inf";
        // Rounds to whole steps: 0.25 gives 250000000 steps. Away-from-zero rounding sends an
        // exact tie of 2.5 steps to 3 and -2.5 to -3.
        double d = Math.Round(v / Step, MidpointRounding.AwayFromZero);
        // 9e18 steps, which is 9e9 units, stays below long.MaxValue (about 9.22e18). Larger
        // magnitudes keep their raw round-trip text rather than a step count.
        if (Math.Abs(d) >= 9e18) return v.ToString("R", CultureInfo.InvariantCulture);
        return ((long)d).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Wall-local frame: the wall's baseline start is the origin, its direction u the
    /// x-axis, v its left normal. Rotation is taken relative to u and canonicalized to
    /// [0, 2π). A wall that collapses to a point keeps absolute coordinates and rotation.
    /// </summary>
    public static (double U, double V, double Z, double Rot) WallFrame(
        double px, double py, double pz,
        double ax, double ay, double bx, double by,
        double levelZ, double rotation)
    {
        // Baseline vector from start to end. Its length decides whether a wall frame exists.
        var dx = bx - ax;
        var dy = by - ay;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // A baseline shorter than one step gives no direction: x and y stay absolute, rotation is
        // unchanged, and z is still made relative to the level.
        if (len < Step) return (px, py, pz - levelZ, rotation);
        // Unit direction u; the left normal used below is (-uy, ux).
        var (ux, uy) = (dx / len, dy / len);
        var (relX, relY) = (px - ax, py - ay);
        // Canonical in [0, 2π).
        var rot = (rotation - Math.Atan2(uy, ux)) % (2 * Math.PI);
        if (rot < 0) rot += 2 * Math.PI;
        // Values within one step of either end of the range collapse to 0.
        if (rot < Step || rot > 2 * Math.PI - Step) rot = 0;
        // Projects the offset onto u and the left normal. For a wall from (0,0) to (2,0), the
        // point (1,3) gives U = 1 and V = 3.
        return (relX * ux + relY * uy, -relX * uy + relY * ux, pz - levelZ, rot);
    }

    /// <summary>The association key behind a parameter bound to a global parameter;
    /// nothing is added when the global parameter id is negative.</summary>
    public FingerprintBuilder AddParameterAssociation(long parameterId, long globalParameterId)
    {
        // A negative global id means no association, and the builder comes back unchanged.
        if (globalParameterId < 0) return this;
        // The key carries the parameter id and the value is the global parameter id in invariant
        // text.
        return Add("pg." + parameterId.ToString(CultureInfo.InvariantCulture), globalParameterId);
    }

    // Ordinal (via the sorted dictionary, which owns the ordering everywhere).
    private readonly SortedDictionary<string, string> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Null is stored as a fixed placeholder so it still contributes to the hash; an existing key
    /// is overwritten.
    /// </summary>
    public FingerprintBuilder Add(string key, string value) { _entries[key] = value ?? "∅"; return this; }
    public FingerprintBuilder Add(string key, double value) => Add(key, Num(value));
    public FingerprintBuilder Add(string key, long value) => Add(key, value.ToString(CultureInfo.InvariantCulture));
    public FingerprintBuilder Add(string key, bool value) => Add(key, value ? "1" : "0");
    /// <summary>
    /// Three coordinates each go through Num and are joined with commas into one value.
    /// </summary>
    public FingerprintBuilder Add(string key, double x, double y, double z) => Add(key, Num(x) + "," + Num(y) + "," + Num(z));

    /// <summary>
    /// A grid line, in wall-local coordinates when a host wall is in hand (the same
    /// reason <see cref="AddPoint"/> exists), else in absolute coordinates.
    /// </summary>
    public FingerprintBuilder AddGridLine(
        double ax, double ay, double az, double bx, double by, double bz,
        (double Wax, double Way, double Wbx, double Wby, double LevelZ)? wall)
    {
        // With no wall, absolute points go under cgl.c* keys. Wall-local points use cgl.wall*
        // keys, so the two forms never share a key.
        if (wall is not var (wax, way, wbx, wby, levelZ))
            return Add("cgl.c0", ax, ay, az).Add("cgl.c1", bx, by, bz);
        // Rotation 0 is passed because only the position from the wall frame is kept.
        var a = WallFrame(ax, ay, az, wax, way, wbx, wby, levelZ, 0);
        var b = WallFrame(bx, by, bz, wax, way, wbx, wby, levelZ, 0);
        return Add("cgl.wall0", a.U, a.V, a.Z).Add("cgl.wall1", b.U, b.V, b.Z);
    }

    public int Count => _entries.Count;

    /// <summary>
    /// A point relative to the group's origin when there is one, else relative to the
    /// level's elevation.
    /// </summary>
    public static (double X, double Y, double Z)? InFrame(
        double x, double y, double z, double levelZ, (double X, double Y, double Z)? group) =>
        group is (var gx, var gy, var gz)
            ? (x - gx, y - gy, z - gz)
            : (x, y, z - levelZ);

    /// <summary>
    /// The g. prefix keeps group-relative points under different keys from level-relative ones.
    /// </summary>
    public static string FramePrefix((double X, double Y, double Z)? group) =>
        group is null ? "" : "g.";

    public FingerprintBuilder AddPoint(string key, double x, double y, double z, double levelZ, (double X, double Y, double Z)? group)
    {
        // Both branches of InFrame return a value, so .Value does not throw here.
        var p = InFrame(x, y, z, levelZ, group)!.Value;
        return Add(FramePrefix(group) + key, p.X, p.Y, p.Z);
    }

    public string Hash()
    {
        var sb = new StringBuilder();
        foreach (var (k, v) in _entries)
            sb.Append(k.Length).Append(':').Append(k).Append('=').Append(v.Length).Append(':').Append(v).Append('\n');
        // The whole encoding is hashed as UTF-8 bytes.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}

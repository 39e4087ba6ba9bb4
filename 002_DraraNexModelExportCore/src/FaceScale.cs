using System;
using System.Collections.Generic;
using System.Linq;

namespace DraraNex.ModelExport.Core
{
    /// How much texture one unit of face UV is worth in feet, worked out from the
    /// polygons as they stand.
    public readonly record struct FaceScale(double U, double V)
    {
        /// <summary>
        /// The scale that leaves UVs unchanged: one UV unit is one foot on both axes.
        /// </summary>
        public static readonly FaceScale Unit = new(1, 1);

        /// <summary>
        /// Relative spread allowed for U and V (10%), and absolute spread allowed for skew, before
        /// a triangle counts as stray.
        /// </summary>
        public const double Tolerance = 0.1;

        /// A stray, thin triangle pulls every average it touches. If that kind
        /// of triangle carries a real share of the geometry, trust nothing.
        const double StrayArea = 0.01;

        /// A scale off from one by less than this is taken as exactly one;
        /// anything a meaningful distance from one is kept.
        const double UnitTolerance = 1e-6;

        /// <summary>
        /// Turns face UVs into feet; with U = 2, a UV of (3, 1) becomes (6, 1 × V).
        /// </summary>
        public Uv InFeet(Uv uv) => new(uv.U * U, uv.V * V);

        /// The scale over all the triangles, where the polygons carry it.
        ///
        /// Each triangle's scale is its UV edge lengths against its 3-D ones.
        /// They are averaged weighted by 3-D area: the eye sees the surface, so
        /// it is the surface that should decide, and a long thin sliver should
        /// not count as a full strip of ground.
        ///
        /// Where they agree, that number is the scale. Where they do not, there
        /// is no single scale, and none is returned.
        public static FaceScale? Of(
            IReadOnlyList<Double3> points,
            IReadOnlyList<Uv> uvs,
            IReadOnlyList<(int A, int B, int C)> triangles)
        {
            // UVs that do not belong to the points that were passed in prove
            // nothing about them.
            if (uvs.Count != points.Count) return null;

            // Degenerate triangles are dropped here, so they add neither area nor weight to the
            // averages.
            var measures = new List<(double A, double U, double V, double Skew)>(triangles.Count);
            foreach (var (a, b, c) in triangles)
                if (Measure(points[a], points[b], points[c], uvs[a], uvs[b], uvs[c]) is { } t)
                    measures.Add(t);

            // All triangles degenerate, or no triangles at all, leaves area at zero; the negated
            // test also turns away NaN.
            var area = measures.Sum(m => m.A);
            if (!(area > 0)) return null;

            double Mean(Func<(double A, double U, double V, double Skew), double> pick)
                => measures.Sum(x => x.A * pick(x)) / area;

            var u = Mean(x => x.U);
            var v = Mean(x => x.V);
            // Skew is averaged only to spot triangles that disagree; it never enters the result.
            var skew = Mean(x => x.Skew);

            // The area of the triangles that stray from the average by more
            // than the tolerance in any measure.
            var stray = measures.Where(m => Math.Abs(m.U / u - 1) > Tolerance || Math.Abs(m.V / v - 1) > Tolerance || Math.Abs(m.Skew - skew) > Tolerance).Sum(m => m.A);

            // Stray triangles may hold at most 1% of the area; with 100 sq ft in all, 1.5 sq ft of
            // stray triangles already returns null.
            return stray > StrayArea * area ? null : new FaceScale(
                Math.Abs(u - 1) < UnitTolerance ? 1 : u,
                Math.Abs(v - 1) < UnitTolerance ? 1 : v);
        }

        /// Null where the triangle has no area, its UVs are degenerate, or the
        /// result is not a finite, non-zero length.
        static (double Area, double U, double V, double Skew)? Measure(
            Double3 pa, Double3 pb, Double3 pc, Uv ta, Uv tb, Uv tc)
        {
            // Edges from the first corner, in 3-D and in UV, for solving the UV-to-position map.
            var d1 = Minus(pb, pa); var d2 = Minus(pc, pa);
            var e1 = tb.U - ta.U; var e2 = tb.V - ta.V;
            var f1 = tc.U - ta.U; var f2 = tc.V - ta.V;

            // The UV triangle's doubled signed area; zero means the three UVs are collinear and
            // the map cannot be inverted.
            var det = e1 * f2 - f1 * e2;
            var area = Length(Cross(d1, d2)) / 2;
            if (!(Math.Abs(det) > 0) || !(area > 0)) return null;

            // (∂position/∂u, ∂position/∂v) for this triangle, in feet per unit.
            var sU = Scale(Plus(Scale(d1, f2), Scale(d2, -e2)), 1 / det);
            // Inverting the 2×2 UV edge matrix: with UV edges (1,0) and (0,1), sU = d1 and sV =
            // d2.
            var sV = Scale(Plus(Scale(d2, e1), Scale(d1, -f1)), 1 / det);
            var lU = Length(sU); var lV = Length(sV);
            // Tiny det can give infinite or zero lengths; such triangles are dropped rather than
            // letting them skew the means.
            if (!double.IsFinite(lU) || !double.IsFinite(lV) || lU == 0 || lV == 0) return null;

            // 0 where the two axes are square to each other.
            return (area, lU, lV, Dot(sU, sV) / (lU * lV));
        }

        static Double3 Minus(Double3 a, Double3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        static Double3 Plus(Double3 a, Double3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        static Double3 Scale(Double3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        static double Dot(Double3 a, Double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        static double Length(Double3 a) => Math.Sqrt(Dot(a, a));
        static Double3 Cross(Double3 a, Double3 b) => new(
            a.Y * b.Z - a.Z * b.Y,
            a.Z * b.X - a.X * b.Z,
            a.X * b.Y - a.Y * b.X);
    }
}

using System;

namespace DraraNex.ModelExport.Core
{
    /// <summary>
    /// A double-precision 3-vector. Positions arrive as doubles (feet) and stay double to
    /// avoid compounding error across hundreds of thousands of triangles.
    /// </summary>
    public readonly record struct Double3(double X, double Y, double Z)
    {
        /// <summary>
        /// The invariant culture keeps the decimal point fixed whatever the machine's locale.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"({X}, {Y}, {Z})");
    }
}

using DraraNex.ModelExport.Core;
using Xunit;

namespace DraraNex.Tests;

/// <summary>The GLB the model export sends: what the builder keeps, and the frame it writes in.</summary>
public class GlbBuilderTests
{
    private static GlbVertex V(double x, double y, double z) => new(new Double3(x, y, z), new Double3(0, 0, 1));

    [Fact]
    public void Degenerate_and_non_finite_triangles_are_skipped_and_the_box_is_in_metres()
    {
        var builder = new GlbBuilder(new Double3(0, 0, 0));
        var grey = builder.AddMaterial(new GlbMaterial("Grey", 0.5, 0.5, 0.5));

        var kept = builder.AddTriangle(grey, "OST_Walls", V(0, 0, 0), V(10, 0, 0), V(0, 20, 5));
        var flat = builder.AddTriangle(grey, "OST_Walls", V(0, 0, 0), V(1, 1, 1), V(2, 2, 2));
        var broken = builder.AddTriangle(grey, "OST_Walls", V(0, 0, 0), V(double.NaN, 0, 0), V(0, 1, 0));
        var stats = builder.Build("test").Stats;

        Assert.True(kept);
        Assert.False(flat);
        Assert.False(broken);
        Assert.Equal((1, 1, 1), (stats.TriangleCount, stats.DegenerateSkipped, stats.NonFiniteSkipped));
        Assert.Equal(10 * 0.3048, stats.BoundingBoxMetres.X, 6);
        Assert.Equal(5 * 0.3048, stats.BoundingBoxMetres.Y, 6);   // Revit's Z is the GLB's up axis
        Assert.Equal(20 * 0.3048, stats.BoundingBoxMetres.Z, 6);
        Assert.Throws<InvalidOperationException>(() => new GlbBuilder(new Double3(0, 0, 0)).Build("empty"));
    }
}

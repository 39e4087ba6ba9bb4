using Autodesk.Revit.DB;
using DraraNex.ExampleHost;
using Xunit;

namespace DraraNex.Tests;

/// <summary>The V2 export_model walk: the 3D view's elements, collected and walked in steps into one GLB.</summary>
public class ModelWalkTests
{
    [Fact]
    public void The_walk_writes_every_model_element_but_terrain_into_the_glb()
    {
        var doc = StandInModel.Open();
        StandInModel.Box(doc, "Ground", BuiltInCategory.OST_Topography, null, -50, -50, -2, 100, 100, -1);
        var view = Export.RevitModelExport.ViewToExport(doc)!;
        var walk = new Export.RevitModelExport(doc, view, 10_000_000);

        var steps = 0;
        while (!walk.Done && steps++ < 1000) walk.Step(() => false);
        var glb = walk.Writer.Build();

        Assert.True(walk.Done);
        Assert.Equal(7 * 12, walk.Writer.TriangleCount);   // the house and the tree; the ground is left out
        Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(glb.Bytes, 0, 4));
    }
}

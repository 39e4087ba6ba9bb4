using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DraraNex.Bridge.V2;
using DraraNex.ExampleHost;
using Xunit;

namespace DraraNex.Tests;

/// <summary>A capture: the view exported as an image zoomed onto the elements asked for, read back
/// for its format and size and sent in chunks; elements that are not in the document are refused.</summary>
public class CaptureTests
{
    [Fact]
    public void A_view_zoomed_to_an_element_comes_back_as_an_image_in_chunks_and_an_unknown_element_is_refused()
    {
        var doc = StandInModel.Open();
        var wall = doc.Elements.First(e => e.Name == "Wall A");

        var zoom = RevitCapture.Resolve(doc, new[] { wall.Id.Value.ToString() });
        var image = RevitCapture.Render(doc, new UIDocument(doc), "active", null!, zoom, null!, 800, "png");

        Assert.Equal(("png", image.Width, image.Height), CaptureData.ImageInfo(image.Bytes));
        Assert.Equal("jpeg", RevitCapture.Render(doc, new UIDocument(doc), "active", null!, zoom, null!, 800, "jpeg").Format);
        Assert.Contains("zoomed to 1 element(s)", image.What);
        var chunks = CaptureData.Chunks(image.Bytes, 64);
        Assert.Equal(image.Bytes, chunks.SelectMany(Convert.FromBase64String).ToArray());

        var refused = Assert.Throws<RevitCapture.Refusal>(() => RevitCapture.Resolve(doc, new[] { "999999", "wall" }));
        Assert.Equal("NOT_FOUND", refused.Code);
        Assert.Contains("999999, wall", refused.Message);
    }

    [Fact]
    public void A_plan_whose_crop_box_is_turned_is_cropped_around_the_whole_element()
    {
        var doc = StandInModel.Open();
        var wall = doc.Elements.First(e => e.Name == "Wall A");
        var level = doc.Add(new Level { Name = "Level 1" });
        var plan = doc.Add(new ViewPlan { Name = "Level 1", GenLevel = level });
        double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
        plan.CropBox = new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 100),
            Transform = new Transform { BasisX = new XYZ(c, s, 0), BasisY = new XYZ(-s, c, 0), BasisZ = XYZ.BasisZ } };

        RevitCapture.Render(doc, new UIDocument(doc), "plan", null!, new() { wall }, null!, 800, "png");

        // The stand-in's rollback restores the element table only, so the crop the capture set stays readable.
        var crop = plan.CropBox;
        foreach (var x in new[] { wall.Box.Min.X, wall.Box.Max.X })
            foreach (var y in new[] { wall.Box.Min.Y, wall.Box.Max.Y })
            {
                var p = crop.Transform.Inverse.OfPoint(new XYZ(x, y, 0));
                Assert.InRange(p.X, crop.Min.X, crop.Max.X);
                Assert.InRange(p.Y, crop.Min.Y, crop.Max.Y);
            }
    }
}

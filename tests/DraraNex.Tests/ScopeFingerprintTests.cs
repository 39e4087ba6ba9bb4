using Autodesk.Revit.DB;
using DraraNex.Bridge.V2;
using DraraNex.ExampleHost;
using Xunit;

namespace DraraNex.Tests;

/// <summary>The scope check's before/after fingerprints: what a plan changes only in a material, a datum or a
/// global-parameter association is seen; a curtain grid line moved with its wall is not.</summary>
public class ScopeFingerprintTests
{
    [Fact]
    public void A_material_a_datum_or_a_global_parameter_association_changed_alone_changes_the_fingerprint()
    {
        var doc = StandInModel.Open();
        var brick = (Material)doc.Elements.First(e => e.Name == "Brick");
        var wall = doc.Elements.First(e => e.Name == "Wall A");
        // The wall starts with a Comments parameter that has no global parameter, so assigning one
        // later is the wall's only change.
        wall.Parameters["Comments"] = new Parameter { Name = "Comments", Id = new ElementId(-1001L) };
        var global = doc.Add(new GlobalParameter { Name = "Height" });
        var plane = doc.Add(new ReferencePlane { Name = "Axis", FreeEnd = new XYZ(10, 0, 0) });
        var curtain = doc.Add(new Wall { Name = "Curtain", Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(0, 0, 0), new XYZ(10, 0, 0)) } });
        var line = doc.Add(new CurtainGridLine { FullCurve = Line.CreateBound(new XYZ(5, 0, 0), new XYZ(5, 0, 10)) });
        curtain.CurtainGrid = new CurtainGrid();
        curtain.CurtainGrid.VGridLines.Add(line.Id);
        // The assertions rely on this order, with ids[0] to ids[4] being brick, wall, plane, grid
        // line and floor; the curtain wall itself is not fingerprinted.
        var ids = new[] { brick, wall, plane, line, doc.Elements.First(e => e.Name == "Floor") }.Select(e => e.Id.Value.ToString()).ToArray();
        // The callback passed in returns false for every call.
        Dictionary<string, string> Prints() => RevitWriteHost.Fingerprints(doc, ids, (_, _) => false);
        var before = Prints();

        brick.Color = new Color(10, 20, 30);
        wall.Parameters["Comments"].GlobalParameter = global.Id;
        plane.FreeEnd = new XYZ(10, 5, 0);
        // The wall's start moves from (0,0) to (3,4), an offset of (3,4,0).
        curtain.Location = new LocationCurve { Curve = Line.CreateBound(new XYZ(3, 4, 0), new XYZ(13, 4, 0)) };
        // The grid line moves by the same offset (x 5 to 8, y 0 to 4), so it keeps its place on
        // the wall and is expected to keep its fingerprint.
        line.FullCurve = Line.CreateBound(new XYZ(8, 4, 0), new XYZ(8, 4, 10));
        var after = Prints();

        Assert.Equal(5, before.Count);
        Assert.NotEqual(before[ids[0]], after[ids[0]]);
        Assert.NotEqual(before[ids[1]], after[ids[1]]);
        Assert.NotEqual(before[ids[2]], after[ids[2]]);
        Assert.Equal(before[ids[3]], after[ids[3]]);
        // The floor is never edited, so it is expected to keep its fingerprint.
        Assert.Equal(before[ids[4]], after[ids[4]]);
    }
}

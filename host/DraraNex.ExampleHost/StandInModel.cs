// The example host's stand-in model: a small building (walls, floor, roof, a door) and a tree, put
// into an in-memory stand-in document with a 3D view, as Revit would have them open.
using Autodesk.Revit.DB;

namespace DraraNex.ExampleHost;

public static class StandInModel
{
    public static Document Open(string title = "Example House")
    {
        var doc = new Document(title) { PathName = "/tmp/" + title + ".rvt" };
        var brick = doc.Add(new Material { Name = "Brick", Color = new Color(170, 74, 68) });
        var concrete = doc.Add(new Material { Name = "Concrete", Color = new Color(180, 180, 180) });
        Box(doc, "Wall A", BuiltInCategory.OST_Walls, brick, 0, 0, 0, 30, 1, 10);
        Box(doc, "Wall B", BuiltInCategory.OST_Walls, brick, 0, 19, 0, 30, 20, 10);
        Box(doc, "Wall C", BuiltInCategory.OST_Walls, brick, 0, 0, 0, 1, 20, 10);
        Box(doc, "Floor", BuiltInCategory.OST_Floors, concrete, 0, 0, -1, 30, 20, 0);
        Box(doc, "Roof", BuiltInCategory.OST_Roofs, concrete, 0, 0, 10, 30, 20, 11);
        Box(doc, "Door", BuiltInCategory.OST_Doors, null, 10, -0.2, 0, 13, 1.2, 7);
        Box(doc, "Tree", BuiltInCategory.OST_Planting, null, 50, 50, 0, 53, 53, 15);
        var view = doc.Add(new View3D { Name = "{3D}" });
        doc.ActiveView = view;
        // The element types and the solid fill pattern come after, so the elements above keep their ids.
        foreach (var (type, names) in new[] { ("Brick Wall", new[] { "Wall A", "Wall B", "Wall C" }), ("Slab", new[] { "Floor" }),
            ("Flat Roof", new[] { "Roof" }), ("Single Door", new[] { "Door" }), ("Oak", new[] { "Tree" }) })
        {
            var symbol = doc.Add(new FamilySymbol { Name = type });
            foreach (var e in doc.Elements.OfType<FamilyInstance>().Where(e => names.Contains(e.Name)).ToList()) e.Symbol = symbol;
        }
        doc.Add(new FillPatternElement { Name = "<Solid fill>", Pattern = new FillPattern { IsSolidFill = true } });
        return doc;
    }

    /// <summary>An axis-aligned box element: twelve triangles, outward-facing.</summary>
    public static Element Box(Document doc, string name, BuiltInCategory category, Material? material,
        double x0, double y0, double z0, double x1, double y1, double z1)
    {
        var e = doc.Add(new FamilyInstance { Name = name, Category = new Category(category, category.ToString()[4..]) });
        if (material != null) e.MaterialId = material.Id;
        e.Box = new BoundingBoxXYZ { Min = new XYZ(x0, y0, z0), Max = new XYZ(x1, y1, z1) };
        XYZ P(int i) => new((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
        int[][] quads = { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
        foreach (var q in quads)
        {
            e.Triangles.Add(new[] { P(q[0]), P(q[1]), P(q[2]) });
            e.Triangles.Add(new[] { P(q[0]), P(q[2]), P(q[3]) });
        }
        return e;
    }
}

/*
 * The fingerprints a plan step compares before and after a run (see ExecuteStepV2): for each
 * element, its category, name, type, level, bounding box, location point (relative to its group or
 * level), global-parameter associations and the elements it is hosted by or belongs to, and what
 * a reference plane, curtain grid line or material holds, encoded by FingerprintBuilder. An owner
 * the plan may have made in this run is recorded without its id, because a second run gives it
 * another one.
 */
using System.Globalization;
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

partial class RevitWriteHost
{
    /// <summary>One hash per id that resolves; an id that does not, or cannot be read, has none,
    /// which the classification treats as not measured.</summary>
    internal static Dictionary<string, string> Fingerprints(Document doc, IEnumerable<string> ids, Func<string, ElementId, bool> phantom)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        Dictionary<long, Wall>? gridHosts = null;
        foreach (string id in ids)
        {
            if (!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value)) continue;
            try
            {
                Element? e = doc.GetElement(new ElementId(value));
                if (e == null) continue;
                var b = new FingerprintBuilder()
                    .Add("category", CategoryName(e) ?? "")
                    .Add("name", e.Name)
                    .Add("type", e.GetTypeId().Value)
                    .Add("level", e.LevelId.Value);
                if (e.get_BoundingBox(null) is { } box)
                    b.Add("min", box.Min.X, box.Min.Y, box.Min.Z).Add("max", box.Max.X, box.Max.Y, box.Max.Z);
                if (e.Location is LocationPoint { Point: { } point })
                    b.AddPoint("point", point.X, point.Y, point.Z, (doc.GetElement(e.LevelId) as Level)?.ProjectElevation ?? 0d,
                        doc.GetElement(e.GroupId) is Group { Location: LocationPoint { Point: { } origin } } ? (origin.X, origin.Y, origin.Z) : null);
                switch (e)
                {
                    case ReferencePlane plane: AddReferencePlane(b, plane); break;
                    case CurtainGridLine line:
                        AddCurtainGridLine(b, doc, line, (gridHosts ??= CurtainGridHosts(doc)).GetValueOrDefault(line.Id.Value));
                        break;
                    case Material material:
                        AddMaterialColor(b, material);
                        AddMaterialTransparency(b, material);
                        AddMaterialAppearance(b, material);
                        break;
                }
                foreach (Parameter parameter in e.GetOrderedParameters())
                    b.AddParameterAssociation(parameter.Id.Value, parameter.GetAssociatedGlobalParameter()?.Value ?? -1);
                int n = 0;
                foreach (ElementId owner in OwnParents(e))
                    b.Add("owner." + n++, phantom(id, owner) ? "phantom" : S(owner.Value));
                result[id] = b.Hash();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
        return result;
    }

    private static void AddReferencePlane(FingerprintBuilder f, ReferencePlane plane)
    {
        var bubble = plane.BubbleEnd;
        var free = plane.FreeEnd;
        f.Add("rp.bubble", bubble.X, bubble.Y, bubble.Z);
        f.Add("rp.free", free.X, free.Y, free.Z);
    }

    /// <summary>Records the grid line's full curve and, when its host is a
    /// straight wall, the wall's plan segment and base height.</summary>
    private static void AddCurtainGridLine(FingerprintBuilder f, Document doc, CurtainGridLine gridLine, Wall? wall)
    {
        var curve = gridLine.FullCurve;
        var start = curve.GetEndPoint(0);
        var end = curve.GetEndPoint(1);
        (double, double, double, double, double)? host = null;
        // Only a wall located by a straight Line yields a host tuple; no wall, or a wall on an
        // arc or other curve, passes null.
        if (wall is not null && wall.Location is LocationCurve { Curve: Line line })
        {
            var wallStart = line.GetEndPoint(0);
            var wallEnd = line.GetEndPoint(1);
            // Height is the level's project elevation plus the base offset, each 0 when
            // absent: a level at 10 with an offset of 2 gives 12.
            var elevation = (doc.GetElement(wall.LevelId) as Level)?.ProjectElevation ?? 0d;
            elevation += wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0d;
            host = (wallStart.X, wallStart.Y, wallEnd.X, wallEnd.Y, elevation);
        }
        f.AddGridLine(start.X, start.Y, start.Z, end.X, end.Y, end.Z, host);
    }

    private static void AddMaterialColor(FingerprintBuilder f, Material material)
    {
        var color = material.Color;
        // An invalid colour is written as the text invalid, otherwise as R,G,B, such as
        // 255,0,0.
        f.Add("mat.color", color.IsValid ? $"{color.Red},{color.Green},{color.Blue}" : "invalid");
    }

    private static void AddMaterialTransparency(FingerprintBuilder f, Material material)
    {
        f.Add("mat.transparency", (long)material.Transparency);
    }

    private static void AddMaterialAppearance(FingerprintBuilder f, Material material)
    {
        // A missing appearance asset id is recorded as -1.
        f.Add("mat.appearance", material.AppearanceAssetId?.Value ?? -1L);
    }

    /// <summary>An owner that no longer resolves, or one of a category the plan may create and not
    /// named by id in its scope.</summary>
    private static bool IsPhantom(Document doc, ElementId owner, V2Scope scope)
    {
        Element? e = doc.GetElement(owner);
        return e == null
            || (CategoryName(e) is { } category && scope.Categories.Contains(category) && !scope.Ids.Contains(S(owner.Value)));
    }
}

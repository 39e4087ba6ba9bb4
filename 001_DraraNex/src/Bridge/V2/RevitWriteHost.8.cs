/*
 * Copies values from avx, avy and avz into awa.f: reference plane end points as coordinate
 * triples, a curtain grid line's end points with an optional host wall segment, and a material's
 * colour, transparency and appearance asset id.
 */
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

public sealed partial class RevitWriteHost
{
    private sealed partial class hm
    {
        internal void AddReferencePlane()
        {
            var bubble = avx.BubbleEnd;
            var free = avx.FreeEnd;
            awa.f.Add("rp.bubble", bubble.X, bubble.Y, bubble.Z);
            awa.f.Add("rp.free", free.X, free.Y, free.Z);
        }

        /// <summary>Records the grid line's full curve and, when its host is a
        /// straight wall, the wall's plan segment and base height.</summary>
        internal void AddCurtainGridLine()
        {
            var curve = avy.FullCurve;
            var start = curve.GetEndPoint(0);
            var end = curve.GetEndPoint(1);
            (double, double, double, double, double)? host = null;
            var wall = awa.gridHost(avy);
            // Only a wall located by a straight Line yields a host tuple; no wall, or a wall on an
            // arc or other curve, passes null.
            if (wall is not null && wall.Location is LocationCurve { Curve: Line line })
            {
                var wallStart = line.GetEndPoint(0);
                var wallEnd = line.GetEndPoint(1);
                // Height is the level's project elevation plus the base offset, each 0 when
                // absent: a level at 10 with an offset of 2 gives 12.
                var elevation = (awa.doc.GetElement(wall.LevelId) as Level)?.ProjectElevation ?? 0d;
                elevation += wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0d;
                host = (wallStart.X, wallStart.Y, wallEnd.X, wallEnd.Y, elevation);
            }
            awa.f.AddGridLine(start.X, start.Y, start.Z, end.X, end.Y, end.Z, host);
        }

        internal void AddMaterialColor()
        {
            var color = avz.Color;
            // An invalid colour is written as the text invalid, otherwise as R,G,B, such as
            // 255,0,0.
            awa.f.Add("mat.color", color.IsValid ? $"{color.Red},{color.Green},{color.Blue}" : "invalid");
        }

        internal void AddMaterialTransparency()
        {
            awa.f.Add("mat.transparency", (long)avz.Transparency);
        }

        internal void AddMaterialAppearance()
        {
            // A missing appearance asset id is recorded as -1.
            awa.f.Add("mat.appearance", avz.AppearanceAssetId?.Value ?? -1L);
        }
    }
}

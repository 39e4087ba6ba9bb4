using System.Globalization;
using System.Text.Json.Nodes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DraraNex.Bridge.V2;
using DraraNex.ModelExport;
using DraraNex.ModelExport.Core;
using DraraNex.ModelExport.Core.Sending;
using DraraNex.Utils;
using Color = Autodesk.Revit.DB.Color;

namespace DraraNex.Commands;

/// <summary>
/// The ribbon's Extract 3D View button: renders the active 3D view as an image, in the Settings
/// window's display style and without the environment unless the view's own settings apply, with
/// its masks (each visible element, or each element type, in a flat colour of its own), and sends
/// both to the web app in the pane through the cards the model send uses.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class Extract3DView : IExternalCommand
{
    /// <summary>The longer side of the image, in pixels.</summary>
    private const int MaxDimension = 2048;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uidoc = commandData.Application.ActiveUIDocument;
        if (uidoc?.Document.ActiveView is not View3D view)
        {
            TaskDialog.Show("Extract 3D View", "Open a 3D view and try again.");
            return Result.Cancelled;
        }
        try
        {
            Extract3DModel.ShowPane(commandData.Application);
            return Send(uidoc, view, new RevitModelSend.Pane()) ? Result.Succeeded : Result.Cancelled;
        }
        catch (Exception ex)
        {
            Logger.Error("Extract 3D View failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    /// <summary>One mask: its colour, the elements it covers, their category and type, and the share
    /// of the image it covers, in percent.</summary>
    internal sealed record Mask(Color Color, IReadOnlyList<long> ElementIds, string Category, string TypeName, double Percent);

    internal sealed record Extraction(RevitCapture.Image Image, RevitCapture.Image MaskImage, DisplayStyle Style,
        IReadOnlyList<long> Hidden, IReadOnlyList<Mask> Masks);

    /// <summary>Renders the view and its masks and posts them to the pane (kind "view"); false when the
    /// pane is not ready, which is refused before anything is rendered.</summary>
    internal static bool Send(UIDocument uidoc, View3D view, IPane pane)
    {
        if (!pane.IsLoaded)
        {
            pane.Post("extractionError", ModelSender.Card(new JsonObject { ["error"] = ModelSender.PaneStillLoading }, "view"));
            return false;
        }
        pane.Post("extractionProgress", ModelSender.Card(new JsonObject { ["progress"] = 10, ["status"] = "Rendering" }, "view"));
        Extraction done;
        try { done = Extract(uidoc, view); }
        catch (Exception ex)
        {
            pane.Post("extractionError", ModelSender.Card(new JsonObject { ["error"] = "Could not render this view: " + ex.Message }, "view"));
            throw;
        }
        Logger.Info($"Extract 3D View: {view.Name} in {done.Style}, {done.Hidden.Count} hidden, {done.Image.Width}x{done.Image.Height}, {done.Masks.Count} masks");
        pane.Post("extractionComplete", ModelSender.Card(new JsonObject
        {
            ["view"] = view.Name, ["displayStyle"] = done.Style.ToString(), ["hidden"] = new JsonArray(done.Hidden.Select(id => (JsonNode)id).ToArray()),
            ["format"] = done.Image.Format, ["width"] = done.Image.Width, ["height"] = done.Image.Height,
            ["image"] = Convert.ToBase64String(done.Image.Bytes), ["maskImage"] = Convert.ToBase64String(done.MaskImage.Bytes),
            ["maskColorMode"] = PluginConfig.CurrentMaskColorMode.ToString(),
            ["masks"] = new JsonArray(done.Masks.Select(m => (JsonNode)new JsonObject
            {
                ["color"] = Hex(m.Color), ["elementIds"] = new JsonArray(m.ElementIds.Select(id => (JsonNode)id).ToArray()),
                ["category"] = m.Category, ["typeName"] = m.TypeName, ["percent"] = Math.Round(m.Percent, 3),
            }).ToArray()),
        }, "view"));
        return true;
    }

    /// <summary>
    /// Works on a temporary copy of the view, inside a transaction that is rolled back, so the
    /// user's view is left as it was: the image, then the masks drawn in flat colours.
    /// </summary>
    internal static Extraction Extract(UIDocument uidoc, View3D view)
    {
        var doc = uidoc.Document;
        Extraction? done = null;
        RevitCapture.InRolledBack(doc, "Extract 3D View", () =>
        {
            var copy = (View3D)doc.GetElement(view.Duplicate(ViewDuplicateOption.Duplicate));
            var hidden = new List<ElementId>();
            if (!PluginConfig.UseCurrentViewSettings)
            {
                copy.DisplayStyle = PluginConfig.GetRevitDisplayStyle();
                if (PluginConfig.HideEnvironmentObjects)
                {
                    hidden = Visible(doc, copy).Where(e => ElementRoles.Of(e.Category.BuiltInCategory.ToString()) is ElementRole.SiteGeometry or ElementRole.Entourage)
                        .Select(e => e.Id).ToList();
                    if (hidden.Count > 0) copy.HideElements(hidden);
                }
            }
            doc.Regenerate();
            var image = RevitCapture.Render(doc, uidoc, "named", null!, new List<Element>(), null!, MaxDimension, "png", copy);
            var style = copy.DisplayStyle;

            var visible = Visible(doc, copy);
            var masks = Masks(doc, copy.GetOrientation(), visible, PluginConfig.CurrentMaskColorMode, PluginConfig.MinMaskSizePercent);
            // The mask image: each mask's elements in its colour, everything else hidden.
            copy.DisplayStyle = DisplayStyle.FlatColors;
            var solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(p => p.GetFillPattern().IsSolidFill);
            var masked = new HashSet<long>();
            foreach (var mask in masks)
            {
                var colour = new OverrideGraphicSettings().SetSurfaceForegroundPatternColor(mask.Color);
                if (solid != null) colour.SetSurfaceForegroundPatternId(solid.Id);
                foreach (var id in mask.ElementIds) { copy.SetElementOverrides(new ElementId(id), colour); masked.Add(id); }
            }
            var unmasked = visible.Where(e => !masked.Contains(e.Id.Value)).Select(e => e.Id).ToList();
            if (unmasked.Count > 0) copy.HideElements(unmasked);
            doc.Regenerate();
            var maskImage = RevitCapture.Render(doc, uidoc, "named", null!, new List<Element>(), null!, MaxDimension, "png", copy);
            done = new Extraction(image, maskImage, style, hidden.Select(id => id.Value).ToList(), masks);
            return image;
        });
        return done!;
    }

    /// <summary>The model elements the view shows that have an extent.</summary>
    private static List<Element> Visible(Document doc, View view) =>
        new FilteredElementCollector(doc, view.Id).WhereElementIsNotElementType().ToElements()
            .Where(e => e.Category is { CategoryType: CategoryType.Model } && e is not Group && e.get_BoundingBox(null) != null)
            .OrderBy(e => e.Id.Value).ToList();

    /// <summary>
    /// A mask per element (PerElement) or per element type (PerType). Its size is measured on the
    /// elements' boxes projected onto the view's plane, against the extent of all the visible
    /// elements, which the fitted image frames; a mask under the minimum percent is left out.
    /// </summary>
    internal static List<Mask> Masks(Document doc, ViewOrientation3D orientation, IReadOnlyList<Element> visible,
        PluginConfig.MaskColorMode mode, double minPercent)
    {
        var right = orientation.ForwardDirection.CrossProduct(orientation.UpDirection);
        var up = orientation.UpDirection;
        var boxes = visible.ToDictionary(e => e.Id.Value, e => Projected(e.get_BoundingBox(null), right, up));
        if (boxes.Count == 0) return new List<Mask>();
        var extent = boxes.Values.Aggregate((a, b) => (Math.Min(a.U0, b.U0), Math.Min(a.V0, b.V0), Math.Max(a.U1, b.U1), Math.Max(a.V1, b.V1)));
        double Area((double U0, double V0, double U1, double V1) r) => (r.U1 - r.U0) * (r.V1 - r.V0);
        var whole = Math.Max(Area(extent), 1e-9);

        var groups = mode == PluginConfig.MaskColorMode.PerType
            ? visible.GroupBy(e => e.GetTypeId().Value + "|" + e.Category.Name).Select(g => g.ToList()).ToList()
            : visible.Select(e => new List<Element> { e }).ToList();
        var masks = new List<Mask>();
        foreach (var group in groups)
        {
            var percent = Math.Min(100, group.Sum(e => Area(boxes[e.Id.Value])) / whole * 100);
            if (percent < minPercent) continue;
            var first = group[0];
            masks.Add(new Mask(Colour(masks.Count), group.Select(e => e.Id.Value).ToList(), first.Category.Name,
                doc.GetElement(first.GetTypeId())?.Name ?? "", percent));
        }
        return masks;
    }

    private static (double U0, double V0, double U1, double V1) Projected(BoundingBoxXYZ box, XYZ right, XYZ up)
    {
        var corners = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? box.Min.X : box.Max.X,
            (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z)).ToList();
        var u = corners.Select(c => c.DotProduct(right)).ToList();
        var v = corners.Select(c => c.DotProduct(up)).ToList();
        return (u.Min(), v.Min(), u.Max(), v.Max());
    }

    /// <summary>The n-th mask colour: hues a golden angle apart, so neighbours differ.</summary>
    private static Color Colour(int n)
    {
        var h = n * 0.618033988749895 % 1 * 6;
        var x = 1 - Math.Abs(h % 2 - 1);
        (double R, double G, double B) rgb = (int)h switch { 0 => (1, x, 0), 1 => (x, 1, 0), 2 => (0, 1, x), 3 => (0, x, 1), 4 => (x, 0, 1), _ => (1, 0, x) };
        byte Scale(double c) => (byte)Math.Round(40 + c * 200);
        return new Color(Scale(rgb.R), Scale(rgb.G), Scale(rgb.B));
    }

    private static string Hex(Color c) => string.Create(CultureInfo.InvariantCulture, $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}");
}

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DraraNex.Bridge.V2;
using DraraNex.Utils;

namespace DraraNex.Commands;

/// <summary>
/// The ribbon's Extract 3D View button: renders the active 3D view as an image and sends it to the
/// web app in the pane.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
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
            var image = RevitCapture.Render(uidoc.Document, uidoc, "current", null!, new List<Element>(), null!, MaxDimension, "png");
            Logger.Info($"Extract 3D View: {view.Name}, {image.Width}x{image.Height}, {image.Bytes.Length} bytes");
            Send(view.Name, image);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Extract 3D View failed", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }

    private static void Send(string viewName, RevitCapture.Image image) =>
        _ = Main.GetWebAppPane()?.SendMessage("viewExtracted", new
        {
            view = viewName, format = image.Format, width = image.Width, height = image.Height,
            image = Convert.ToBase64String(image.Bytes),
        });
}

/*
 * Shows the dockable pane registered under Main.DockablePaneId when the ribbon button runs; any
 * exception is logged and returned to Revit as a failed command with its message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using DraraNex.Utils;

namespace DraraNex.Commands;

/// <summary>The ribbon's Open Web App button: shows the web app pane.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class ShowWebAppCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            DockablePane pane = commandData.Application.GetDockablePane(Main.DockablePaneId);
            pane.Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Could not open the web app pane", ex);
            // Revit shows this text to the user when the command returns Failed.
            message = ex.Message;
            return Result.Failed;
        }
    }
}

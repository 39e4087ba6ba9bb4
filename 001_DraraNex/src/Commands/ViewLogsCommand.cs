using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using DraraNex.UI;
using DraraNex.Utils;

namespace DraraNex.Commands;

/// <summary>The ribbon's Settings button: the export settings window, which also opens the log folder.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class ViewLogsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            new SettingsWindow().ShowDialog();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Logger.Error("Could not open the settings window", ex);
            message = ex.Message;
            return Result.Failed;
        }
    }
}

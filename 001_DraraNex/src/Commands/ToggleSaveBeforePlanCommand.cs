using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using DraraNex.Bridge.V2;

namespace DraraNex.Commands;

/// <summary>
/// The ribbon's save-before-plan toggle: flips the stored consent and relabels the button with the
/// setting that now applies.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class ToggleSaveBeforePlanCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var host = RevitWriteHost.Instance;
        if (host == null)
        {
            message = "The plan bridge is not running.";
            return Result.Failed;
        }
        var (_, effective, overridden) = host.ToggleConsent();
        Main.UpdateConsentButton(effective, overridden);
        return Result.Succeeded;
    }
}

/*
 * Collects what Revit reports while a command's transaction commits, instead of showing it:
 * warnings are removed and kept for the receipt, errors roll the transaction back and are kept for
 * its message.
 */
using Autodesk.Revit.DB;

namespace DraraNex.Bridge.V2;

public sealed class FailureCollector : IFailuresPreprocessor
{
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();

    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (var failure in failuresAccessor.GetFailureMessages()) {
            var text = failure.GetDescriptionText();
            if (failure.GetSeverity() == FailureSeverity.Warning) {
                Warnings.Add(text);
                failuresAccessor.DeleteWarning(failure);
            }
            else Errors.Add(text);
        }
        return Errors.Count > 0 ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
    }

    /// <summary>The errors Revit reported, for the rolled-back receipt.</summary>
    public string Describe() => Errors.Count == 0 ? "no error was reported" : string.Join(" | ", Errors.Take(3));
}

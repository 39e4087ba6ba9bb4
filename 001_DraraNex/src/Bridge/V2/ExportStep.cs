/*
 * Seven results a single export step can report, Next through TooSlow.
 */
namespace DraraNex.Bridge.V2;

public enum ExportStep
{
    Next,
    Yield,
    Finished,
    TimeBudget,
    TooLarge,
    Changed,
    TooSlow,
}

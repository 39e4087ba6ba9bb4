/*
 * The results a single export step can report, Next through TooSlow, and Collecting: a slice
 * that may go on walking.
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
    Collecting,
}

/*
 * The export_document wait: what one check of the PDF export sees (DocumentWaitInput), the view it
 * exports (DocumentView), and Decide, which turns a check into the next DocumentWaitStep.
 */
namespace DraraNex.Bridge.V2;

/// <summary>The view or sheet one export_document prints, as the job and its log carry it.</summary>
public sealed record DocumentView(long Id, string Name, string ViewType, string? SheetNumber, string Paper, bool ToScale);

/// <summary>One check of the export: times in ms since admission; EventAtMs is the first FileExported after the call.</summary>
public sealed record DocumentWaitInput(double NowMs, int TimeBudgetMs, bool Answered, double AnsweredAtMs,
    bool Complete, bool Present, double? EventAtMs, bool EventSucceeded);

public static partial class CadV2Document
{
    /// <summary>How long after FileExported a PDF may still appear.</summary>
    public const double GraceMs = 3000;
    /// <summary>How long after the receipt the worker is waited for.</summary>
    public const double LingerMs = 120000;

    /// <summary>
    /// Before the receipt: a complete PDF is Ready; a failed FileExported is EventFailed; a
    /// FileExported with no PDF after the grace is NotWritten; past the budget is TimeBudget. After
    /// the receipt the wait only learns when the worker ends: a complete PDF, or FileExported plus
    /// the grace with no PDF, is WorkerEnded, and LingerMs after the receipt is LingerOver.
    /// </summary>
    public static DocumentWaitStep Decide(DocumentWaitInput w)
    {
        var silentAfterEvent = w.EventAtMs is { } e && !w.Present && w.NowMs - e >= GraceMs;
        if (w.Answered)
            return w.Complete || silentAfterEvent ? DocumentWaitStep.WorkerEnded
                : w.NowMs - w.AnsweredAtMs >= LingerMs ? DocumentWaitStep.LingerOver
                : DocumentWaitStep.Wait;
        if (w.Complete) return DocumentWaitStep.Ready;
        if (w.EventAtMs.HasValue && !w.EventSucceeded) return DocumentWaitStep.EventFailed;
        if (silentAfterEvent) return DocumentWaitStep.NotWritten;
        return w.NowMs >= w.TimeBudgetMs ? DocumentWaitStep.TimeBudget : DocumentWaitStep.Wait;
    }
}

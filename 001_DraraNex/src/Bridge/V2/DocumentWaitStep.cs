/*
 * Seven states that a wait on a document can report.
 */
namespace DraraNex.Bridge.V2;

public enum DocumentWaitStep
{
    Wait,
    Ready,
    EventFailed,
    NotWritten,
    TimeBudget,
    WorkerEnded,
    LingerOver,
}

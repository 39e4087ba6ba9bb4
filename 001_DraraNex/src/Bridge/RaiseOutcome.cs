/*
 * Four possible answers when a request tries to raise it.
 */
namespace DraraNex.Bridge;

// The dispatch decision for the external event.
public enum RaiseOutcome
{
    Accepted,
    Pending,
    Denied,
    TimedOut,
}

/*
 * Carries one snippet run's outcome: the returned value, a reason code and message, captured text,
 * timing and view requests. Success depends only on ReasonCode being null. Fail copies the
 * observed fields into a new failed result, but the returned value is not among them.
 */
namespace DraraNex.Bridge.V2;

public sealed class RunResult
{
    public object? Value { get; init; }

    /// <summary>Null when the run succeeded.</summary>
    public string? ReasonCode { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Independent of Value, so a run that returned null still counts as successful.
    /// </summary>
    public bool Ok => ReasonCode == null;

    /// <summary>Re-labels a completed outcome. Everything observed survives the relabel:
    /// text, timing, and the view request(s).</summary>
    public RunResult Fail(string code, string message) => new()
    {
        ReasonCode = code, Message = message, Text = Text, TextTruncated = TextTruncated,
        ElapsedMs = ElapsedMs, ViewRequest = ViewRequest, ViewRequests = ViewRequests,
    };

    /// <summary>Captured output text of the run.</summary>
    public string? Text { get; init; }

    public bool TextTruncated { get; init; }
    public long ElapsedMs { get; init; }

    /// <summary>The view request captured from the run, if any.</summary>
    public object? ViewRequest { get; init; }

    /// <summary>How many view requests the run constructed.</summary>
    public int ViewRequests { get; init; }
}

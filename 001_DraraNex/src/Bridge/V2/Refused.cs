/*
 * An undo target the write host refuses to resolve: the reason code and message go into the
 * rejection, with the snapshot fallback when one is offered.
 */
namespace DraraNex.Bridge.V2;

public sealed class Refused : Exception
{
    public Refused(string code, string message, FallbackInfo? fallback = null) : base(message)
    {
        Code = code;
        Fallback = fallback;
    }

    public string Code { get; }
    public FallbackInfo? Fallback { get; }
}

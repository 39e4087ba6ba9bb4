/*
 * Carries one compile attempt's outcome; success means an emitted image exists, with reason,
 * timing, screen result and facts alongside.
 */
namespace DraraNex.Bridge.V2;

public sealed class CompileResult
{
    public string? ReasonCode { get; init; }
    public string? Message { get; init; }
    public bool Ok => Image != null;

    public byte[]? Image { get; init; }
    public byte[]? Pdb { get; init; }

    public long CompileMs { get; init; }

    public ScreenResult Screen { get; init; } = new(false, []);

    public ScreenFacts Facts { get; init; } = ScreenFacts.Unknown;
}

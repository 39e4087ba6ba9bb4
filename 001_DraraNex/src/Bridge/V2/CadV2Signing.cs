/*
 * What a signed command is checked against (the trusted keys, the clock and the live host) and
 * what the check answers. None holds no keys, so nothing signed passes under it.
 */
namespace DraraNex.Bridge.V2;

/// <summary>The criteria CadV2Parser hands to CadV2Token.Verify.</summary>
public sealed class CadV2Signing
{
    public static CadV2Signing None { get; } = new();

    public CadV2TrustSet? Trust { get; init; }
    public DateTimeOffset Now { get; init; }
    public V2Host? LiveHost { get; init; }
}

/// <summary>The result of checking a signed command: the command JSON and its signer on success,
/// otherwise the refusal code and message.</summary>
public sealed record TokenVerdict(bool Ok, string Code, string Message, string CommandJson,
    string? Kid, CyriTra.PolicyMode? PolicyMode);

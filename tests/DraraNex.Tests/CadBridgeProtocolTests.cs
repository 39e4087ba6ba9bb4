/*
 * Checks that CadBridgeProtocol tells a client-ready envelope apart from a v1 request, reads their
 * ids, and refuses expired envelopes or ones that are not v1.
 */
using DraraNex.Bridge;
using Xunit;

namespace DraraNex.Tests;

/// <summary>The v1 envelopes the pane admits: the facade's client-ready message and v1 requests.</summary>
public class CadBridgeProtocolTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// issuedAt is always 30 s before expiresAt. The default gives issuedAt = Now and expiresAt =
    /// Now + 30 s, while -1 gives Now - 31 s and Now - 1 s, which is expired. extra is spliced in
    /// raw, so it must begin with a comma.
    /// </summary>
    private static string Envelope(string type, int expiresInSeconds = 30, string extra = "") =>
        $"{{\"v\":1,\"type\":\"{type}\",\"id\":\"r-1\",\"issuedAt\":\"{Now.AddSeconds(expiresInSeconds - 30):O}\",\"expiresAt\":\"{Now.AddSeconds(expiresInSeconds):O}\"{extra}}}";

    [Fact]
    public void Client_ready_and_requests_are_told_apart_and_refused_once_expired()
    {
        Assert.True(CadBridgeProtocol.TryParseClientReady(Envelope("cad.client.ready"), Now, out var ready, out _));
        Assert.Equal("r-1", ready!.Id);
        // The same client-ready envelope is refused when parsed as a request.
        Assert.False(CadBridgeProtocol.TryParseRequest(Envelope("cad.client.ready"), Now, out _, out _));

        Assert.True(CadBridgeProtocol.TryParseRequest(
            Envelope("cad.select", extra: ",\"host\":{\"bridgeInstanceId\":\"b-1\"},\"document\":{\"id\":\"d-1\"}"), Now, out var request, out _));
        Assert.Equal(("b-1", "d-1"), (request!.BridgeInstanceId, request.DocumentId));

        Assert.False(CadBridgeProtocol.TryParseClientReady(Envelope("cad.client.ready", -1), Now, out _, out var error));
        Assert.Equal("expired", error);
        Assert.False(CadBridgeProtocol.TryParseRequest("{\"v\":2}", Now, out _, out _));
    }
}

/*
 * Fixed V2 cad.command messages, sharing one clock, host and document revision, go through
 * CadV2Gate.Admit against a matching LiveState, and each test checks Accepted or the refusal Code.
 * Gates made by Gate() start with HelloOk set, so each refusal comes from the one field a test
 * changes.
 */
using DraraNex.Bridge.V2;
using Xunit;

namespace DraraNex.Tests;

/// <summary>Whether a V2 command may run: the gate's checks in their order.</summary>
public class CadV2GateTests
{
    private static readonly DateTimeOffset Now = new(2026, 12, 24, 8, 0, 0, TimeSpan.Zero);
    private static readonly V2Host Host = new() { BridgeInstanceId = "bridge-1", SessionId = "session-1" };
    private static readonly V2Document Doc = new() { Id = "doc-1", Revision = "r0000abcd-3" };
    /// <summary>
    /// Incremented atomically and formatted "x64", so each default nonce is 64 hex digits,
    /// zero-padded: 1 becomes sixty-three zeros followed by "1". No two commands share one unless a
    /// test passes it explicitly.
    /// </summary>
    private static int _nonce;

    /// <summary>
    /// Each message is issued 100 ms before Now and by default expires 10,000 ms after it. Its
    /// document id and revision match Live unless revision is overridden.
    /// </summary>
    private static V2Message Command(string id, string kind = "execute", string language = "csharp", string revision = "r0000abcd-3",
        string? nonce = null, int expiresInMs = 10_000) => new()
    {
        Type = "cad.command", Id = Guid.NewGuid().ToString(), CommandId = id, Kind = kind, Language = language,
        Nonce = nonce ?? Interlocked.Increment(ref _nonce).ToString("x64"),
        IssuedAt = Now.AddMilliseconds(-100), ExpiresAt = Now.AddMilliseconds(expiresInMs),
        Host = Host, Document = new V2Document { Id = Doc.Id, Revision = revision },
    };

    private static CadV2Gate Gate(bool writes = true) => new() { WriteEnabled = writes, HelloOk = true };
    private static readonly LiveState Live = new() { Host = Host, Document = Doc };

    [Fact]
    public void An_id_runs_once_a_nonce_is_spent_once_and_one_command_runs_at_a_time()
    {
        var gate = Gate();
        // Sixty-four 'a' characters: c2 reuses this nonce under a new command id and is refused as
        // BAD_NONCE, not DUPLICATE.
        var first = Command("c1", nonce: new string('a', 64));

        var accepted = gate.Admit(first, Live, Now);
        var again = gate.Admit(first, Live, Now);
        var replayed = gate.Admit(Command("c2", nonce: new string('a', 64)), Live, Now);
        // c1 still holds the gate, so c3 is BUSY until Release("c1") lets c4 in.
        var busy = gate.Admit(Command("c3"), Live, Now);
        gate.Release("c1");
        var next = gate.Admit(Command("c4"), Live, Now);

        Assert.True(accepted.Accepted);
        Assert.Equal("DUPLICATE", again.Code);
        Assert.Equal("BAD_NONCE", replayed.Code);
        Assert.Equal("BUSY", busy.Code);
        Assert.True(next.Accepted);
    }

    [Fact]
    public void Expired_stale_read_only_and_foreign_language_commands_are_refused()
    {
        Assert.Equal("EXPIRED", Gate().Admit(Command("e1", expiresInMs: -1), Live, Now).Code);
        // A lifetime of 40,000 ms is refused as INVALID_REQUEST rather than accepted or called
        // expired.
        Assert.Equal("INVALID_REQUEST", Gate().Admit(Command("e2", expiresInMs: 40_000), Live, Now).Code);
        Assert.Equal("STALE_DOCUMENT", Gate().Admit(Command("s1", revision: "r0000abcd-4"), Live, Now).Code);
        // Without HelloOk the gate answers STALE_DOCUMENT, even though the revision matches.
        Assert.Equal("STALE_DOCUMENT", new CadV2Gate { WriteEnabled = true }.Admit(Command("s2"), Live, Now).Code);
        Assert.Equal("WRITES_DISABLED", Gate(writes: false).Admit(Command("w1"), Live, Now).Code);
        // Turning writes off blocks execute commands but still lets a query through.
        Assert.True(Gate(writes: false).Admit(Command("q1", kind: "query"), Live, Now).Accepted);
        Assert.Equal("UNSUPPORTED", Gate().Admit(Command("l1", language: "python"), Live, Now).Code);
        // An unknown kind is UNSUPPORTED, just like a language other than csharp.
        Assert.Equal("UNSUPPORTED", Gate().Admit(Command("a1", kind: "archicad"), Live, Now).Code);
    }
}

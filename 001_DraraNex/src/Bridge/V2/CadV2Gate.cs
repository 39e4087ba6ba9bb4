/*
 * Decides whether an incoming command message may run, and keeps a ledger of every command id
 * received. Admit records the id in the ledger first. It then checks the nonce, the time window,
 * the live host and document, the write switch, the single in-flight slot and the language. On
 * acceptance it claims InFlight, which Release clears. Outcomes are stored into ledger entries
 * through Settle, and Stored and Info answer lookups from them. ResetSession clears nonces and the
 * handshake but keeps the ledger, and RecordRefusal claims an id without running it.
 */
using System.Text.Json;

namespace DraraNex.Bridge.V2;

/// The acceptance ledger. A commandId is the one key that can bind the
/// host to an effect, so every command id the host has ever received is
/// recorded, and a second send of the same id is DUPLICATE, never a
/// second run.
///
/// Outputs are the only part that grows, so the oldest settled rows shed
/// theirs past KeepOutputs: the row (CommandId, status, reasonCode) stays
/// answerable and the id is still never re-run, but the stored outcome
/// no longer carries its output.
public sealed class CadV2Ledger
{
    public sealed class Entry
    {
        public string CommandId { get; init; } = string.Empty;
        public string Kind { get; init; } = "execute";
        public ReceiptPayload? Outcome { get; set; }     // null while running
        public string? PlanId { get; init; }
        public string? Label { get; set; }
        public string ReceivedAt { get; init; } = CadV2.Now();
        public string? DocumentId { get; init; }
        /// Cameras a write created.
        public List<CadV2Views.CameraRecord>? Cameras { get; set; }
    }

    /// <summary>
    /// Ordinal keys, so ids differing only in case are distinct commands.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids in arrival order; trimming, ForPlan and Position walk this list.
    /// </summary>
    private readonly List<string> _order = new();

    public int Count => _entries.Count;

    public bool TryGet(string commandId, out Entry entry) =>
        _entries.TryGetValue(commandId, out entry!);

    /// Record receipt of a new id. Returns the existing entry untouched
    /// when the id is already known (the caller must NOT run the body).
    public Entry Receive(string commandId, string kind, string? planId, string? documentId)
    {
        if (_entries.TryGetValue(commandId, out var existing)) return existing;
        var entry = new Entry { CommandId = commandId, Kind = kind, PlanId = planId, DocumentId = documentId };
        _entries[commandId] = entry;
        _order.Add(commandId);
        // Trimming on receive because each new row can push an older settled row past the
        // KeepOutputs limit.
        TrimOutputs();
        return entry;
    }

    public void Settle(string commandId, ReceiptPayload outcome)
    {
        // Only the first outcome for a known id is kept; later calls for the same id, or calls for
        // an unknown id, change nothing.
        if (_entries.TryGetValue(commandId, out var e) && e.Outcome == null)
        {
            e.Outcome = outcome;
            TrimOutputs();
        }
    }

    /// Release the oldest settled outputs once more than KeepOutputs
    /// exist. Running entries never have an output to release.
    public const int KeepOutputs = 500;
    /// <summary>
    /// Index into _order below which rows have already been visited by trimming; it only moves
    /// forward, so each row is visited once.
    /// </summary>
    private int _trimmedUpTo;
    private void TrimOutputs()
    {
        // With 503 ids received, overflow is 3 and rows at positions 0 to 2 are visited; below 500
        // ids overflow is negative and the loop does nothing.
        var overflow = _order.Count - KeepOutputs;
        while (_trimmedUpTo < overflow)
        {
            var entry = _entries[_order[_trimmedUpTo]];
            if (entry.Outcome?.Output != null)
                entry.Outcome = entry.Outcome.With(dropOutput: true);
            _trimmedUpTo++;
        }
    }

    /// The stored outcome or, while still running, an "unknown" row.
    public ReceiptPayload? Stored(string commandId) =>
        _entries.TryGetValue(commandId, out var e) ? e.Outcome ?? new ReceiptPayload
        {
            CommandId = e.CommandId, Kind = e.Kind, Status = "unknown",
            Message = "received; no outcome recorded yet",
        } : null;

    public LedgerInfo Info(string commandId)
    {
        // Throws for an unknown id; Admit calls this only after TryGet found the id.
        var e = _entries[commandId];
        // A row with no outcome yet reports status "unknown" and null reason and change flag.
        return new LedgerInfo(e.Outcome?.Status ?? "unknown",
            e.Outcome?.ReasonCode, e.ReceivedAt, e.Outcome?.DocumentChanged);
    }

    /// Every command id the host has received for one plan.
    public IEnumerable<Entry> ForPlan(string planId) =>
        _order.Select(id => _entries[id]).Where(e => e.PlanId == planId);

    /// <summary>
    /// Returns -1 for an unknown id; a linear scan over every received id.
    /// </summary>
    public int Position(string commandId) => _order.IndexOf(commandId);
}

/// <summary>
/// Snapshot of what the bridge currently sees; a null Host or Document makes StaleReason refuse.
/// </summary>
public sealed class LiveState
{
    public V2Host? Host { get; init; }
    public V2Document? Document { get; init; }
}

/// The pre-execution gate: host identity, live document revision, expiry,
/// ledger and the read-only switch. Pure over (message, live state, clock),
/// so every refusal is reachable from a plain test.
public sealed class CadV2Gate
{
    public CadV2Ledger Ledger { get; } = new();
    public bool WriteEnabled { get; set; }
    public bool HelloOk { get; set; }
    /// <summary>
    /// Id of the one accepted command; set only by Admit and cleared only by Release with the same
    /// id.
    /// </summary>
    public string? InFlight { get; private set; }

    public sealed record Verdict(string? Code, string Message, LedgerInfo? Ledger = null)
    {
        public bool Accepted => Code == null;
    }

    /// Forget per-bridge-session state: nonces and handshake. The ledger
    /// survives (it must — DUPLICATE is answered from it); only the
    /// replay window resets with the new session.
    public void ResetSession()
    {
        _nonces.Clear();
        _nonceOrder.Clear();
        HelloOk = false;
    }

    // Bounded: without the cap the set grows by one entry per command for
    // the whole session.
    public const int NonceCapacity = 20_000;

    public bool UseNonce(string nonce)
    {
        // A repeated nonce returns false and leaves the queue unchanged.
        if (!_nonces.Add(nonce)) return false;
        _nonceOrder.Enqueue(nonce);
        while (_nonceOrder.Count > NonceCapacity) _nonces.Remove(_nonceOrder.Dequeue());
        return true;
    }

    /// <summary>
    /// Query only; unlike UseNonce it records nothing.
    /// </summary>
    public bool SeenNonce(string nonce) => _nonces.Contains(nonce);

    private readonly HashSet<string> _nonces = new(StringComparer.Ordinal);
    private readonly Queue<string> _nonceOrder = new();

    public static string? TimeCheck(V2Message m, DateTimeOffset now, out string message)
    {
        message = string.Empty;
        // Expiry is tested first, so an expired message with a bad window reports EXPIRED.
        if (m.ExpiresAt < now)
        {
            message = $"expired at {m.ExpiresAt:O} (host time {now:O})";
            return "EXPIRED";
        }
        var window = m.ExpiresAt - m.IssuedAt;
        // Issued at t and expiring at t + 31 s gives 31000 ms and is refused; equal times are
        // refused too.
        if (m.ExpiresAt <= m.IssuedAt || window.TotalMilliseconds > 30000)
        {
            message = "expiresAt - issuedAt must be 1 ms to 30000 ms";
            return "INVALID_REQUEST";
        }
        // Tolerates up to 5 s of clock skew between sender and host.
        if (m.IssuedAt > now.AddMilliseconds(5000))
        {
            message = "issuedAt is more than 5 s in the future";
            return "INVALID_REQUEST";
        }
        return null;
    }

    /// Staleness is the live-state half: a model that moved since the
    /// plan was prepared must refuse rather than act on old facts.
    public string? StaleReason(V2Message m, LiveState live)
    {
        // Checks run host, handshake, open document, document id, then revision, and the first
        // failure is the reason given.
        if (live.Host == null || !live.Host.SameAs(m.Host))
            return "host or session differs from the live bridge; send cad.hello again";
        if (!HelloOk)
            return "this bridge session has not completed a protocol 2.1 hello " +
                   "(send cad.hello with payload {\"minor\": 2})";
        if (live.Document == null) return "no document is open";
        if (!live.Document.SameId(m.Document))
            return "the document differs from the open one; send cad.hello again";
        // Ordinal comparison, so any difference in the revision string counts as a change.
        if (!string.Equals(live.Document.Revision, m.Document!.Revision, StringComparison.Ordinal))
            return $"the document changed since this action was prepared " +
                   $"(revision {m.Document.Revision}, now {live.Document.Revision})";
        return null;
    }

    /// <summary>
    /// The first failing check decides the verdict. The ledger entry made below stays for refused
    /// commands too, so resending a refused id answers DUPLICATE. Nothing here settles that entry.
    /// </summary>
    public Verdict Admit(V2Message m, LiveState live, DateTimeOffset now)
    {
        var cmdId = m.CommandId;

        // 1. The id is the key: a second send never runs the body again.
        if (Ledger.TryGet(cmdId, out _))
            return new Verdict("DUPLICATE",
                "this commandId was already received; it is never executed twice",
                Ledger.Info(cmdId));
        // Recorded up front so a duplicate arriving before the first
        // outcome settles still dedups.
        Ledger.Receive(cmdId, m.Kind ?? "execute", m.PlanId, m.Document?.Id);

        // 2. Replay before anything side-visible.
        if (!UseNonce(m.Nonce))
            return new Verdict("BAD_NONCE", "this nonce was already used in this session");

        // 3. Time.
        var timeCode = TimeCheck(m, now, out var timeMessage);
        // The nonce is already spent at this point, so a corrected resend needs a new nonce as
        // well as a new id.
        if (timeCode != null) return new Verdict(timeCode, timeMessage);

        // 4. Live state.
        if (StaleReason(m, live) is { } stale)
            return new Verdict("STALE_DOCUMENT", stale);

        // 5. Read-only mode refuses the write kinds.
        if (!WriteEnabled && CadV2.WriteKinds.Contains(m.Kind!))
            return new Verdict("WRITES_DISABLED",
                "host writes are off: Revit was not started with INTERSTITIAL_DEV_HOST_WRITES=1; nothing ran");

        // 6. One serial queue.
        if (InFlight != null) return new Verdict("BUSY", "another command is in flight (" + InFlight + ")");

        // 7. Language: Revit speaks csharp.
        if (m.Kind == "archicad")
            return new Verdict("UNSUPPORTED", "Revit runs csharp code, not ARCHICAD commands");
        // The is-pattern binds before &&: only execute and query kinds are language-checked; kind
        // "query" with language "python" is UNSUPPORTED.
        if (m.Kind is "execute" or "query" && m.Language != "csharp")
            return new Verdict("UNSUPPORTED", "Revit runs csharp, not " + m.Language);

        // Every later command answers BUSY until Release is called with this id.
        InFlight = cmdId;
        return new Verdict(null, "accepted");
    }

    public void Release(string commandId)
    {
        // A Release for any other id leaves the current claim in place.
        if (InFlight == commandId) InFlight = null;
    }

    /// Record a verified parse result's command id as a refusal so the id
    /// is taken: the same id is never run later. Returns false when the
    /// result is unverified, has no commandId or the id is already known.
    public bool RecordRefusal(V2Parse parse)
    {
        if (!parse.Verified || parse.CommandId == null ||
            Ledger.TryGet(parse.CommandId, out _)) return false;
        // Stored reports this row as "unknown" until an outcome is settled for it.
        Ledger.Receive(parse.CommandId, parse.CommandKind ?? "execute", parse.PlanId, null);
        return true;
    }
}

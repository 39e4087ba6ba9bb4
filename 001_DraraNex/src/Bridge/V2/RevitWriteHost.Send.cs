/*
 * Posts the write host's envelopes to the pane. Send hands one serialized envelope to the pane for
 * the host's bridge instance. SendReceipt settles a command's ledger row, frees the in-flight slot
 * and posts the receipt, with any capture chunks first. Reject does the same for a command refused
 * before or instead of running, building the "rejected" payload itself.
 */
using DraraNex.Utils;

namespace DraraNex.Bridge.V2;

public sealed partial class RevitWriteHost
{
    /// <summary>Posts one envelope; the pane drops it when the host's bridge instance is no longer current.</summary>
    private void Send(string envelope, V2Host host) =>
        _pane?.SendCadEnvelope(envelope, host.BridgeInstanceId);

    /// <summary>
    /// A DUPLICATE answer leaves the first send's ledger row and in-flight slot alone. With
    /// sideEffectsOccurred the live revision is stamped as the revision after; with
    /// writeWasDispatched the envelope names the live document rather than the command's. With
    /// enqueueSnapshot the receipt goes out from the Revit thread, after the live document was
    /// observed again when enqueueSnapshotRefreshed is set.
    /// </summary>
    private void SendReceipt(V2Message m, V2Host host, ReceiptPayload payload, bool sideEffectsOccurred = false,
        bool writeWasDispatched = false, IReadOnlyList<string>? preReceiptChunks = null, V2Document? document = null,
        bool enqueueSnapshot = false, bool enqueueSnapshotRefreshed = false)
    {
        if (payload.ReasonCode != "DUPLICATE") Settle(m.CommandId, payload);
        if (enqueueSnapshot) {
            Enqueue(app => {
                if (enqueueSnapshotRefreshed) ObserveLive(app, host);
                PostReceipt(m, host, payload, sideEffectsOccurred, writeWasDispatched, preReceiptChunks, document);
            });
            return;
        }
        PostReceipt(m, host, payload, sideEffectsOccurred, writeWasDispatched, preReceiptChunks, document);
    }

    private void PostReceipt(V2Message m, V2Host host, ReceiptPayload payload, bool sideEffectsOccurred,
        bool writeWasDispatched, IReadOnlyList<string>? preReceiptChunks, V2Document? document)
    {
        if (sideEffectsOccurred) payload.DocumentRevisionAfter ??= LiveRevision();
        foreach (var chunk in preReceiptChunks ?? Array.Empty<string>()) Send(chunk, host);
        var named = document ?? (writeWasDispatched ? LiveDocument() ?? m.Document : m.Document);
        Send(CadV2Envelopes.Receipt(m.Id, host, named, payload), host);
    }

    /// <summary>
    /// writeWasDispatched marks a command that holds its ledger row and may hold the in-flight
    /// slot: both are settled and freed here. stateUnknown leaves documentChanged null instead of
    /// false.
    /// </summary>
    private void Reject(V2Host host, string id, string commandId, string kind, V2Document? document, V2Host? messageHost,
        string code, string message, bool writeWasDispatched = false, bool stateUnknown = false,
        SnapshotInfo? snapshot = null, FallbackInfo? fallback = null, LostEdits? lostEdits = null)
    {
        var payload = new ReceiptPayload {
            CommandId = commandId,
            Kind = kind,
            Status = "rejected",
            ReasonCode = code,
            Message = message,
            DurationMs = 0,
            Snapshot = snapshot,
            Fallback = fallback,
            LostEdits = lostEdits,
            DocumentChanged = stateUnknown ? null : false,
        };
        if (writeWasDispatched) Settle(commandId, payload);
        DevBuildLog.Write($"v2 {kind} {commandId} rejected {code}{(messageHost is null || messageHost.SameAs(host) ? "" : " (sent for another bridge session)")}: {message}");
        Send(CadV2Envelopes.Receipt(id, host, document ?? LiveDocument(), payload), host);
    }

    /// <summary>Stores the command's outcome in the ledger and frees the in-flight slot it holds.</summary>
    private void Settle(string commandId, ReceiptPayload payload)
    {
        lock (_lock) {
            _gate.Ledger.Settle(commandId, payload);
            _gate.Release(commandId);
        }
    }
}

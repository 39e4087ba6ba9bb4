/*
 * The one external event that carries work from the web pane to the Revit API thread. The V2 write
 * host raises it through RaiseForV2 and drains its own queue when Revit runs it. v1 requests are
 * queued too; no v1 command is served, so each is answered with a cad.error when the event runs.
 */
using System.Collections.Concurrent;
using Autodesk.Revit.UI;
using DraraNex.Bridge.V2;
using DraraNex.UI;
using DraraNex.Utils;

namespace DraraNex.Bridge;

public sealed class CadBridgeExternalEventHandler : IExternalEventHandler, IDisposable
{
    private readonly ExternalEvent _event;
    private readonly ConcurrentQueue<CadBridgeProtocol.Request> _requests = new();
    private WebAppPane? _pane;

    public CadBridgeExternalEventHandler()
    {
        _event = ExternalEvent.Create(this);
    }

    public void Attach(WebAppPane pane) => _pane = pane;

    public void Enqueue(CadBridgeProtocol.Request request)
    {
        _requests.Enqueue(request);
        Raise();
    }

    public void EnqueueClientReady(CadBridgeProtocol.ClientReady ready) =>
        Logger.Info($"CAD bridge client ready ({ready.Id})");

    /// <summary>True when the event is queued to run, newly or already.</summary>
    public bool RaiseForV2() => Raise() is RaiseOutcome.Accepted or RaiseOutcome.Pending;

    private RaiseOutcome Raise() => (RaiseOutcome)(int)_event.Raise();

    public void Execute(UIApplication app)
    {
        while (_requests.TryDequeue(out var request))
        {
            Logger.Warning($"CAD bridge request {request.Type} is not supported");
            _pane?.SendCadError(request, "UNSUPPORTED");
        }
        RevitWriteHost.Instance?.ExecutePending(app);
    }

    public string GetName() => "DraraNex CAD bridge";

    public void Dispose() => _event.Dispose();
}

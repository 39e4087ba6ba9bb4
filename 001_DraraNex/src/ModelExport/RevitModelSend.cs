/*
 * Wires a single ModelSender to the Revit host through small adapters. Each adapter looks the web
 * app pane up again on every call, so a pane that is absent or not ready gives no token, no post
 * or a false IsLoaded instead of an error. Token refreshes are asked on the pane's dispatcher in a
 * timed loop. Outcome dialogs are queued and shown from a Revit external event.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using DraraNex.ModelExport.Core.Sending;
using DraraNex.UI;
using DraraNex.Utils;

namespace DraraNex.ModelExport;

/// <summary>
/// The Revit-hosted half of sending a model upstream: the pane, token, dialog and log that <see cref="ModelSender"/>
/// works through.
/// </summary>
internal static class RevitModelSend
{
    /// <summary>
    /// Built on the first read of Sender and reused after that.
    /// </summary>
    private static ModelSender? _sender;

    /// <summary>One sender for the whole add-in, created on first use.</summary>
    public static ModelSender Sender => _sender ??= new(
        new HttpClientUploadHttp(),
        new PaneToken(),
        new Pane(),
        new IdleDialog(),
        TimeProvider.System,
        new SendLog());

    /// <summary>The pane, which counts as loaded only once it is ready.</summary>
    internal sealed class Pane : IPane
    {
        /// <summary>
        /// False both when there is no pane and when the pane exists but is not ready.
        /// </summary>
        public bool IsLoaded => Main.GetWebAppPane() is { } pane && pane.IsReady();

        /// <summary>
        /// With no pane the post does nothing.
        /// </summary>
        public void Post(string action, JsonObject data) => Main.GetWebAppPane()?.SendMessage(action, data);
    }

    /// <summary>The signed-in user's token, read from the pane.</summary>
    private sealed class PaneToken : IAuthToken
    {
        /// <summary>
        /// With no pane there is no token, and null is returned.
        /// </summary>
        public string? Read() => Main.GetWebAppPane() is { } pane ? FirebaseTokenManager.GetTokenOnceReady(pane) : null;

        /// <summary>
        /// Asks the pane for a fresh token until the refresh wait runs out. The rejected token is never handed back as
        /// the answer.
        /// </summary>
        public async Task<string?> RefreshAsync(string? rejected)
        {
            if (Main.GetWebAppPane() is not { } pane)
                return null;

            // Each read is asked on the pane's dispatcher and capped by what is left of the wait, since the call can sit
            // queued while the pane's thread is busy.
            Stopwatch waited = Stopwatch.StartNew();
            while (waited.Elapsed < FirebaseTokenManager.RefreshWait)
            {
                // InvokeAsync hands back an operation whose result is itself a task, so Unwrap
                // yields the token read itself.
                Task<string?> read = pane.Dispatcher.InvokeAsync(() => FirebaseTokenManager.GetTokenAsync(pane)).Task.Unwrap();
                TimeSpan left = FirebaseTokenManager.RefreshWait - waited.Elapsed;
                // If the delay wins, the loop gives up and the read that is still pending is left
                // unobserved.
                if (left <= TimeSpan.Zero || await Task.WhenAny(read, Task.Delay(left)).ConfigureAwait(false) != read)
                    break;

                string? result = await read.ConfigureAwait(false);
                // An empty answer or the rejected token is retried after the pause below rather
                // than returned.
                if (!string.IsNullOrEmpty(result) && result != rejected)
                    return result;

                await Task.Delay(AskEvery).ConfigureAwait(false);
            }

            // Reached when the wait has run out or the pane's read outlasted it.
            return null;
        }

        /// <summary>The beat between asks, so an empty answer is not retried in a tight loop for the whole window.</summary>
        private static readonly TimeSpan AskEvery = TimeSpan.FromMilliseconds(250);
    }

    /// <summary>
    /// Shows the result through an external event, so the dialog appears when Revit is ready to run it.
    /// </summary>
    private sealed class IdleDialog : IOutcomeDialog, IExternalEventHandler
    {
        /// <summary>
        /// One event is created per dialog adapter and raised for every outcome.
        /// </summary>
        private readonly ExternalEvent _event;

        private readonly ConcurrentQueue<string> _texts = new();

        public IdleDialog()
        {
            _event = ExternalEvent.Create(this);
        }

        public void Show(string text)
        {
            // The text is queued before the raise, so the handler is sure to find it when it runs.
            _texts.Enqueue(text);

            // A raise that is already pending is enough, because the handler drains the queue; one that timed out is
            // retried a few times.
            ExternalEventRequest request = _event.Raise();
            // At most four retries 100 ms apart follow the first raise, and they block the calling
            // thread while they sleep.
            for (int attempt = 1; request == ExternalEventRequest.TimedOut && attempt < 5; attempt++)
            {
                Thread.Sleep(100);
                request = _event.Raise();
            }

            // Only a refused raise is logged, and its text stays queued, so a later raise that
            // does run shows it too.
            if (request is not (ExternalEventRequest.Accepted or ExternalEventRequest.Pending))
                Logger.Error($"Extract 3D Model: could not queue the dialog ({request}): {text}");
        }

        /// <summary>Drains the queue, so a second outcome queued before the event ran is not dropped.</summary>
        public void Execute(UIApplication app)
        {
            // Each dialog is modal and shown in turn, and a failure on one does not stop the rest
            // from showing.
            while (_texts.TryDequeue(out string? text))
            {
                try { new TaskDialog("Northwind Studio") { MainContent = text }.Show(); }
                catch (Exception exc) { Logger.Error("Extract 3D Model: could not show the dialog", exc); }
            }
        }

        public string GetName() => "Northwind Studio: Extract 3D Model outcome";
    }

    /// <summary>
    /// Forwards the sender's messages to the add-in log at the same level.
    /// </summary>
    private sealed class SendLog : ISendLog
    {
        public void Info(string message) => Logger.Info(message);

        public void Error(string message) => Logger.Error(message);
    }
}

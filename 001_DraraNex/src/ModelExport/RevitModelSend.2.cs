using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using DraraNex.ModelExport.Core.Sending;
using DraraNex.UI;
using DraraNex.Utils;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace DraraNex.ModelExport;

// The implementations the ModelSender is handed: the pane's post and the pane's Firebase
// token, a TaskDialog raised on the Revit thread, and the plugin log.

/// <summary>The one ModelSender of the add-in, built on first use.</summary>
internal static class RevitModelSend
{
    private static ModelSender? _sender;

    /// <summary>
    /// Built lazily without a lock, so the first use is expected on one thread.
    /// </summary>
    public static ModelSender Sender => _sender ??= new ModelSender(
        new HttpClientUploadHttp(), new PaneToken(), new Pane(), new IdleDialog(), TimeProvider.System, new SendLog());

    /// <summary>Whether the web app pane is ready, and the messages posted to it.</summary>
    private sealed class Pane : IPane
    {
        /// <summary>
        /// A pane that is missing counts as not loaded.
        /// </summary>
        public bool IsLoaded => Main.GetWebAppPane()?.IsReady() ?? false;

        public void Post(string action, JsonObject data)
        {
            Main.GetWebAppPane()?.SendMessage(action, data);
        }
    }

    /// <summary>The pane's Firebase token: read at once, or asked for and waited on.</summary>
    private sealed class PaneToken : IAuthToken
    {
        private static readonly TimeSpan AskEvery = TimeSpan.FromMilliseconds(250);

        public string? Read()
        {
            WebAppPane? pane = Main.GetWebAppPane();
            // With no pane there is no token, and null is returned.
            return pane != null ? FirebaseTokenManager.GetTokenOnceReady(pane) : null;
        }

        public async Task<string?> RefreshAsync(string rejected)
        {
            // The token is read on the pane's dispatcher; the wait runs on this thread.
            WebAppPane? pane = Main.GetWebAppPane();
            if (pane == null)
            {
                return null;
            }

            var spent = System.Diagnostics.Stopwatch.StartNew();
            // The wait as a whole is bounded by RefreshWait, however many reads it takes.
            while (spent.Elapsed < FirebaseTokenManager.RefreshWait)
            {
                // The token must be read on the pane's dispatcher; Unwrap turns the nested task
                // into the read itself.
                Task<string?> read = pane.Dispatcher.InvokeAsync(() => FirebaseTokenManager.GetTokenAsync(pane)).Task.Unwrap();

                TimeSpan left = FirebaseTokenManager.RefreshWait - spent.Elapsed;
                // Stops when the time is used up, or when a read outlasts the time left.
                if (left <= TimeSpan.Zero || await Task.WhenAny(read, Task.Delay(left)).ConfigureAwait(false) != read)
                {
                    break;
                }

                string? token = await read.ConfigureAwait(false);
                // The token that was rejected is not handed back again; the loop keeps asking
                // until it changes.
                if (!string.IsNullOrEmpty(token) && token != rejected)
                {
                    return token;
                }

                // A short pause between asks keeps the pane from being flooded.
                await Task.Delay(AskEvery).ConfigureAwait(false);
            }

            return null;
        }
    }

    /// <summary>The outcome dialog raised on the Revit thread, where a dialog may run.</summary>
    /// <remarks>
    /// Shown from the external event's own Execute, a TaskDialog blocks the Revit thread until it
    /// is answered.
    /// </remarks>
    private sealed class IdleDialog : IOutcomeDialog, IExternalEventHandler
    {
        private readonly ExternalEvent _event;
        /// <summary>
        /// Show can be called from any thread, so texts queue here until Execute runs on the Revit
        /// thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _texts = new ConcurrentQueue<string>();

        public IdleDialog()
        {
            _event = ExternalEvent.Create(this);
        }

        public void Show(string text)
        {
            _texts.Enqueue(text);
            ExternalEventRequest request = _event.Raise();
            // A timed-out raise is tried up to five times in all, 100 ms apart.
            for (int attempt = 1; request == ExternalEventRequest.TimedOut && attempt < 5; attempt++)
            {
                Thread.Sleep(100);
                request = _event.Raise();
            }

            // A Pending request still counts as queued, because its pending Execute will drain
            // this text too.
            if (request != ExternalEventRequest.Accepted && request != ExternalEventRequest.Pending)
            {
                Logger.Error($"Extract 3D Model: could not queue the dialog ({request}): {text}");
            }
        }

        public void Execute(UIApplication app)
        {
            // A single Execute drains every queued text, so several raises that merge still show
            // each dialog.
            while (_texts.TryDequeue(out string? text))
            {
                try
                {
                    // Each dialog blocks until it is answered, and one failing does not stop the
                    // rest.
                    new TaskDialog("Solrinex AI") { MainContent = text }.Show();
                }
                catch (Exception ex)
                {
                    Logger.Error("Extract 3D Model: could not show the dialog", ex);
                }
            }
        }

        public string GetName() => "Solrinex AI: Extract 3D Model outcome";
    }

    /// <summary>The plugin log the sender writes to.</summary>
    private sealed class SendLog : ISendLog
    {
        public void Info(string message) => Logger.Info(message);
        public void Error(string message) => Logger.Error(message);
    }
}

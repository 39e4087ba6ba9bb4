/*
 * Hosts the web app in a WebView2 control and runs a message bridge between that page and the CAD
 * side. Once the control loads, the start URL is opened with embed parameters added. Each
 * navigation is checked against the origin policy: trusted pages load, payment and download links
 * go to the system browser, and anything else is cancelled. When a trusted top-level document
 * finishes loading, it gets a fresh bridge instance id and v2 session id, and a script facade is
 * injected into the page. Incoming page messages and outgoing envelopes are accepted only while
 * that id is current, no child frame has appeared, and the page is still trusted.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using DraraNex.Bridge;
using DraraNex.Bridge.V2;
using DraraNex.Utils;

namespace DraraNex.UI
{
    /// <summary>
    /// Interaction logic for Web App Pane
    /// Contains WebView2 for web application embedding
    /// </summary>
    public partial class WebAppPane : UserControl
    {
        /// <summary>
        /// Subfolder name under the per-user LocalAppData folder where WebView2 keeps its profile
        /// data.
        /// </summary>
        private const string WebView2DataFolderName = "WebView2";
        /// <summary>
        /// Set once the first Loaded event has finished initializing, so later Loaded events do
        /// nothing.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Identifies the current trusted document load. It is null between an allowed navigation
        /// and its successful completion, and after any child frame appears.
        /// </summary>
        private string? _bridgeInstanceId;
        /// <summary>
        /// Latched true by any child frame. It is cleared only when the next top-level navigation
        /// is allowed.
        /// </summary>
        private bool _hasChildFrame;
        /// <summary>
        /// Replaced on each successful trusted load. It is not cleared on navigation, so
        /// CurrentV2Host relies on the bridge id check to hide a stale session.
        /// </summary>
        private string? _v2SessionId;
        /// <summary>
        /// True after any navigation completes, including a failed one. It is false again from the
        /// start of an allowed navigation.
        /// </summary>
        private bool _pageLoaded;

        // The web app origin for this build.
        private static WebAppOrigin Origin => Main.WebApp;

        /// <summary>
        /// The v2 host identity for the currently loaded trusted page, or null
        /// when no trusted bridge instance and session are active.
        /// </summary>
        public V2Host? CurrentV2Host()
        {
            // Both ids must exist, and the bridge id must still pass every IsCurrentBridgeInstance
            // check, so a frame or an untrusted page yields null even with a session id set.
            if (_bridgeInstanceId == null || _v2SessionId == null || !IsCurrentBridgeInstance(_bridgeInstanceId))
            {
                return null;
            }

            return new V2Host
            {
                Kind = "revit",
                BridgeInstanceId = _bridgeInstanceId,
                SessionId = _v2SessionId
            };
        }

        public WebAppPane()
        {
            Logger.Debug("WebAppPane constructor called");
            InitializeComponent();

            // Initialize WebView2 when control is loaded
            Loaded += WebAppPane_Loaded;
        }

        /// <summary>
        /// Initialize WebView2 when control is loaded
        /// </summary>
        private async void WebAppPane_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_isInitialized)
                return;

            // Set before the await, so a Loaded event raised while it runs does not start a second
            // one, and kept when InitializeWebView fails, because that method catches and reports
            // its own exceptions, so no later Loaded event retries.
            _isInitialized = true;
            await InitializeWebView();
        }

        /// <summary>
        /// Initialization of WebView2 control
        /// </summary>
        private async Task InitializeWebView()
        {
            try
            {
                var startUrl = Origin.StartUrl;
                // A null start URL means this build has no loadable web app. The pane shows a
                // status and never creates WebView2.
                if (startUrl == null)
                {
                    Logger.Warning($"Web app not loaded: {Origin.Describe()}");
                    UpdateStatusUI("Web app not loaded");
                    return;
                }

                UpdateStatusUI("Initializing...");

                // Set WebView2 data folder to avoid permission issues
                // Use user's LocalAppData folder
                var webView2DataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DraraNex",
                    WebView2DataFolderName);

                // Create directory if it doesn't exist
                Directory.CreateDirectory(webView2DataFolder);

                // Create WebView2 environment
                var environment = await CoreWebView2Environment.CreateAsync(null, webView2DataFolder);

                // Ensure CoreWebView2 is ready
                await webView.EnsureCoreWebView2Async(environment);

                Logger.Info("WebView2 initialized successfully");

                // Configure WebView2 settings
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false; // Enable only in development
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webView.CoreWebView2.Settings.IsScriptEnabled = true;
                // Attached only after WebView2 exists and is configured, and before any handler or
                // navigation is set up.
                Main.CadBridge?.Attach(this);

                webView.CoreWebView2.NavigationStarting += (_, args) =>
                {
                    var decision = Origin.Decide(args.Uri);
                    // An allowed top-level navigation resets the per-document state, so the bridge
                    // stays off until NavigationCompleted issues a new instance id.
                    if (decision == WebAppOrigin.NavigationKind.Trusted)
                    {
                        _bridgeInstanceId = null;
                        _hasChildFrame = false;
                        _pageLoaded = false;
                        return;
                    }

                    args.Cancel = true;
                    // The origin text is used only in logs. It is empty when the URI has no
                    // http(s) origin, which the warning below checks for.
                    WebAppOrigin.TryGetOrigin(args.Uri, out var deniedOrigin);
                    if (decision is WebAppOrigin.NavigationKind.ExternalPayment
                                or WebAppOrigin.NavigationKind.ExternalDownload)
                    {
                        // Payment / license / download flows need a real browser, not
                        // the embedded WebView2.
                        Logger.Info($"Opening {deniedOrigin} in the system browser");
                        UpdateStatusUI("Opened in your browser");
                        var target = args.Uri;
                        // Deferred with BeginInvoke so the external launch runs after this event
                        // handler returns, not inside it.
                        Dispatcher.BeginInvoke(() => OpenInSystemBrowser(target, decision));
                    }
                    else
                    {
                        Logger.Warning($"Blocked WebView navigation to untrusted origin: {(deniedOrigin.Length > 0 ? deniedOrigin : "(not an http(s) origin)")}");
                        UpdateStatusUI("Blocked untrusted navigation");
                    }
                };
                // Fail closed: the trusted platform is a single top-level document.
                // Any child frame disables the bridge for the remainder of the page.
                webView.CoreWebView2.FrameNavigationStarting += (_, args) =>
                {
                    // Both the flag and the cleared id make IsCurrentBridgeInstance fail until the
                    // next allowed top-level navigation.
                    _hasChildFrame = true;
                    _bridgeInstanceId = null;
                    args.Cancel = true;
                    Logger.Warning($"Blocked child-frame navigation: {args.Uri}");
                    UpdateStatusUI("CAD bridge disabled: embedded frames are not trusted");
                };
                webView.CoreWebView2.FrameCreated += (_, _) =>
                {
                    _hasChildFrame = true;
                    _bridgeInstanceId = null;
                    Logger.Warning("CAD bridge disabled because a child frame was created");
                };
                webView.CoreWebView2.NewWindowRequested += (_, args) =>
                {
                    // No request opens a WebView2 popup, which the navigation checks above would not
                    // cover: payment and download links are launched externally, anything else is
                    // blocked.
                    args.Handled = true;
                    var decision = Origin.Decide(args.Uri);
                    if (decision is not (WebAppOrigin.NavigationKind.ExternalPayment or WebAppOrigin.NavigationKind.ExternalDownload))
                    {
                        Logger.Warning("Blocked a new-window request that is not a payment or download link");
                        UpdateStatusUI("Blocked untrusted navigation");
                        return;
                    }

                    Logger.Info("Opening https://webapp.example in the system browser (new window request)");
                    UpdateStatusUI("Opened in your browser");
                    var download = args.Uri;
                    Dispatcher.BeginInvoke(() => OpenInSystemBrowser(download, decision));
                };
                webView.CoreWebView2.NavigationCompleted += (_, args) =>
                {
                    // Set before the success checks, so IsReady becomes true even after an error
                    // page.
                    _pageLoaded = true;
                    // A cancelled navigation within the trusted top-level document
                    // is not treated as an error page.
                    if (!args.IsSuccess && args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled &&
                        _bridgeInstanceId != null && IsTrustedTopLevelPage())
                    {
                        // The existing bridge id, session and status are kept, since the trusted
                        // document is still the one loaded.
                        return;
                    }
                    // A failed load, or a page whose final source is untrusted, gets no bridge id.
                    // The id was already cleared when the navigation started.
                    if (!args.IsSuccess || !IsTrustedTopLevelPage())
                    {
                        UpdateStatusUI($"Error: {args.WebErrorStatus}");
                        return;
                    }

                    // Format D gives 36 characters with hyphens. Format N gives 32 hex digits, so
                    // the session id is "rvt-" plus 32 characters, 36 in all.
                    _bridgeInstanceId = Guid.NewGuid().ToString("D");
                    // A v2 session starts with each admitted trusted document.
                    _v2SessionId = "rvt-" + Guid.NewGuid().ToString("N");
                    RevitWriteHost.Instance?.OnNewSession();
                    // Fire-and-forget. The installer checks again that this id is still current
                    // before it injects anything.
                    _ = InstallCadBridgeFacadeAsync(_bridgeInstanceId);
                    UpdateStatusUI("Ready");
                };
                webView.CoreWebView2.WebMessageReceived += (_, args) => HandleWebMessage(args);

                var startUrlWithParams = WithEmbedParameters(startUrl);

                Logger.Debug($"Web app start URL: {startUrlWithParams}");
                webView.CoreWebView2.Navigate(startUrlWithParams);
            }
            catch (Exception ex)
            {
                Logger.Error("WebView2 initialization failed", ex);
                UpdateStatusUI($"Error: {ex.Message}");
                System.Windows.MessageBox.Show(
                    $"Failed to initialize web viewer:\n\n{ex.Message}\n\nCheck log file for details:\n{Logger.GetLogFilePath()}",
                    "Initialization Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Execute JavaScript in the web app
        /// Returns null (rather than throwing) when the WebView is not usable or the
        /// script fails; a cross-thread call is logged as an error.
        /// </summary>
        public async Task<string?> ExecuteScriptAsync(string script)
        {
            try
            {
                // The exception is thrown inside the try, so a caller on the wrong thread gets
                // null and a logged error, not a thrown exception.
                if (!Dispatcher.CheckAccess())
                {
                    throw new InvalidOperationException("ExecuteScriptAsync must be called from the UI thread");
                }

                if (webView?.CoreWebView2 == null)
                {
                    return null;
                }

                // WebView2 returns the script's result as a JSON-encoded string.
                return await webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Logger.Error("Script execution failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Send a message to the web app
        /// </summary>
        public async Task SendMessage(string action, object data)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Re-enters this method on the UI thread, where the checks below run against
                    // the current page.
                    await Dispatcher.InvokeAsync(() => SendMessage(action, data));
                    return;
                }

                if (webView?.CoreWebView2 == null)
                {
                    return;
                }

                // Needs only a trusted top-level page, unlike CAD envelopes, which also need the
                // current bridge instance.
                if (!IsTrustedTopLevelPage())
                {
                    return;
                }

                var envelope = new
                {
                    action,
                    data
                };

                // The serialized object, such as {"action":"x","data":{...}}, is a valid
                // JavaScript literal, so it is placed directly in the script.
                var json = System.Text.Json.JsonSerializer.Serialize(envelope);
                // Post to the document's own origin rather than "*".
                var script = $"window.postMessage({json}, window.location.origin)";
                // await so an asynchronous WebView2 failure is caught here
                await webView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to send message: {action}", ex);
            }
        }

        /// <summary>
        /// Update status indicator
        /// </summary>
        public void UpdateStatus(string status)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Invoke blocks the calling thread until the UI thread has set the label.
                    Dispatcher.Invoke(() => UpdateStatusUI(status));
                }
                else
                {
                    UpdateStatusUI(status);
                }
            }
            catch (Exception ex)
            {
                // A status label update must never crash the caller.
                Logger.Warning($"Failed to update status UI: {ex.Message}");
            }
        }

        public bool IsReady()
        {
            // All three must hold: the first Loaded pass has run, WebView2 exists, and a
            // navigation has completed.
            return _isInitialized && webView?.CoreWebView2 != null && _pageLoaded;
        }

        /// <summary>
        /// Only the pane and response envelope currently owned by this top-level
        /// document load may receive CAD commands or post responses.
        /// </summary>
        public bool IsCurrentBridgeInstance(string? bridgeInstanceId)
        {
            // Compared with ordinal rules against the pane's current id. For example, any id sent
            // before the latest allowed navigation fails, because that navigation nulled
            // _bridgeInstanceId and completion issued a new one.
            return !string.IsNullOrWhiteSpace(bridgeInstanceId) &&
                   string.Equals(_bridgeInstanceId, bridgeInstanceId, StringComparison.Ordinal) &&
                   !_hasChildFrame &&
                   IsTrustedTopLevelPage();
        }

        public void SendCadError(CadBridgeProtocol.Request request, string code)
        {
            // One timestamp serves as both issuedAt and observedAt, written in round-trip "O"
            // format.
            var now = DateTimeOffset.UtcNow;
            var envelope = new
            {
                v = 1,
                type = "cad.error",
                id = request.Id,
                issuedAt = now.ToString("O"),
                host = new
                {
                    bridgeInstanceId = request.BridgeInstanceId,
                    kind = "revit"
                },
                document = new { id = request.DocumentId, revision = (string?)null, observedAt = now.ToString("O") },
                payload = new { code }
            };
            // Sent through the same gate as every other envelope, so it is dropped unless the
            // request's bridge id is current.
            SendCadEnvelope(JsonSerializer.Serialize(envelope), request.BridgeInstanceId);
        }

        /// <summary>Sends a finished export_model file to its upload URL and answers with its receipt.</summary>
        public Task<ReceiptPayload> V2ModelExportSentAsync(string commandId, long durationMs, CadV2ExportContent content,
            ModelExportReport report) => report.SendAsync(content, durationMs);

        public void SendCadEnvelope(string envelopeJson, string bridgeInstanceId)
        {
            if (!IsCurrentBridgeInstance(bridgeInstanceId))
            {
                return;
            }
            // Envelopes over 65536 UTF-8 bytes are dropped silently, without logging or an error
            // to the page.
            if (Encoding.UTF8.GetByteCount(envelopeJson) > 65536)
            {
                return;
            }
            // Fire-and-forget. The dispatcher checks the instance again once it runs on the UI
            // thread.
            _ = DispatchCadEnvelopeAsync(envelopeJson, bridgeInstanceId);
        }

        /// <summary>
        /// Reload the web app in the WebView2 on the UI thread.
        /// </summary>
        public void Reload()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Invoke is synchronous, so the reload has been requested before this call
                    // returns to a background caller.
                    Dispatcher.Invoke(Reload);
                    return;
                }
                webView?.CoreWebView2?.Reload();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to reload web app", ex);
            }
        }

        private void HandleWebMessage(CoreWebView2WebMessageReceivedEventArgs args)
        {
            try
            {
                // Both the message's sender and the pane's current top-level document must be
                // trusted.
                if (!IsTrustedUri(args.Source) || !IsTrustedTopLevelPage())
                {
                    return;
                }

                var message = args.TryGetWebMessageAsString();

                // Messages that look like v2 are handled here, whatever their fate,
                // and never fall through to v1 admission.
                if (CadV2Parser.LooksLikeV2(message, out var claimsV2) | claimsV2)
                {
                    var host = CurrentV2Host();
                    if (host != null)
                    {
                        RevitWriteHost.Instance?.OnMessage(this, message, host);
                    }
                    return;
                }

                if (CadBridgeProtocol.TryParseClientReady(
                        message,
                        DateTimeOffset.UtcNow,
                        out var ready,
                        out var readyError))
                {
                    // The host stamps its own current bridge id onto the ready message; it does
                    // not take one from the page.
                    if (_bridgeInstanceId != null && ready != null && IsCurrentBridgeInstance(_bridgeInstanceId))
                    {
                        ready.BridgeInstanceId = _bridgeInstanceId;
                        Main.CadBridge?.EnqueueClientReady(ready);
                    }
                    return;
                }

                // Anything that is neither v2 nor client-ready must parse as a v1 request, or it
                // is logged and dropped.
                if (!CadBridgeProtocol.TryParseRequest(message, DateTimeOffset.UtcNow, out var request, out var error))
                {
                    Logger.Warning($"Rejected CAD bridge request: {error}");
                    return;
                }
                // A request carrying a stale or foreign bridge id is refused and never queued.
                if (request == null || !IsCurrentBridgeInstance(request.BridgeInstanceId))
                {
                    if (request != null)
                    {
                        SendCadError(request, "UNTRUSTED_ORIGIN");
                    }
                    return;
                }
                Main.CadBridge?.Enqueue(request);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to handle CAD bridge message", ex);
            }
        }

        private async Task InstallCadBridgeFacadeAsync(string bridgeInstanceId)
        {
            if (!IsCurrentBridgeInstance(bridgeInstanceId))
            {
                return;
            }

            // The facade accepts only JSON strings of at most 262144 UTF-8 bytes (256 KiB). A page
            // 'interstitial-cad-client-ready' event makes it post a cad.client.ready message that
            // expires 30000 ms after issue. The bridge object is frozen and not writable but stays
            // configurable, so a re-injection after reload can redefine it.
            var script = $@"(() => {{
  const postMessage = (jsonString) => {{
    if (typeof jsonString !== 'string') throw new TypeError('CAD bridge messages must be JSON strings');
    if (new TextEncoder().encode(jsonString).length > 262144) throw new RangeError('CAD bridge request exceeds 256KiB');
    if (!window.chrome || !window.chrome.webview) throw new Error('CAD bridge host is unavailable');
    window.chrome.webview.postMessage(jsonString);
  }};
  window.addEventListener('interstitial-cad-client-ready', () => {{
    const issuedAt = new Date();
    postMessage(JSON.stringify({{ v: 1, type: 'cad.client.ready', id: crypto.randomUUID(), issuedAt: issuedAt.toISOString(), expiresAt: new Date(issuedAt.getTime() + 30000).toISOString() }}));
  }});
  Object.defineProperty(window, 'interstitialCadBridge', {{ value: Object.freeze({{ protocolVersion: 1, supportedProtocolVersions: Object.freeze([1, 2]), postMessage }}), configurable: true, writable: false }});
}})();";
            await ExecuteScriptAsync(script);
        }

        private async Task DispatchCadEnvelopeAsync(string envelopeJson, string bridgeInstanceId)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Moves to the UI thread and reruns this method there, where the checks below
                    // apply.
                    await Dispatcher.InvokeAsync(() => DispatchCadEnvelopeAsync(envelopeJson, bridgeInstanceId));
                    return;
                }
                // Checked again because the page may have navigated or gained a frame after
                // SendCadEnvelope queued this.
                if (!IsCurrentBridgeInstance(bridgeInstanceId) || webView?.CoreWebView2 == null)
                {
                    return;
                }
                // Serializing the JSON text again makes it a quoted string literal, so the page
                // receives it through JSON.parse as data, not as code. For example, {"a":1}
                // becomes "{\"a\":1}".
                var quoted = JsonSerializer.Serialize(envelopeJson);
                await webView.CoreWebView2.ExecuteScriptAsync(
                    $"window.dispatchEvent(new CustomEvent('interstitial-cad-message', {{ detail: JSON.parse({quoted}) }}));");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to dispatch CAD bridge response", ex);
            }
        }

        private void UpdateStatusUI(string status)
        {
            // Writes the label directly, so callers must already be on the UI thread, as the
            // WebView2 event handlers are. Other threads use UpdateStatus.
            StatusText.Text = status;
        }

        private bool IsTrustedTopLevelPage()
        {
            // Checks the URL of the current top-level document, not the URL of any message sender.
            return webView?.CoreWebView2 is { } coreWebView && IsTrustedUri(coreWebView.Source);
        }

        private static bool IsTrustedUri(string uriString) => Origin.IsTrusted(uriString);

        /// <summary>
        /// Append the plugin, host and runtime embed parameters to the web app's
        /// start URL.
        /// </summary>
        private static string WithEmbedParameters(string startUrl)
        {
            var plugin = EmbedParameters.PluginVersion(typeof(WebAppPane).Assembly.GetName().Version, true);
            var host = Main.HostVersion;
            var runtime = EmbedParameters.Runtime(Environment.Version);
            return EmbedParameters.Append(startUrl, plugin, host, runtime);
        }

        /// <summary>
        /// Launch a payment or download URL in the system browser. The URL is
        /// validated again here immediately before it is opened.
        /// </summary>
        private static void OpenInSystemBrowser(string url, WebAppOrigin.NavigationKind decision)
        {
            // Checked again at the moment of launch, separately from the navigation decision.
            if (!WebAppOrigin.IsSystemBrowserUrl(url))
            {
                return;
            }
            try
            {
                ExternalOpen.Open(url);
            }
            catch (Exception ex)
            {
                // Logs only the exception type and its HResult as 8 hex digits, so neither the URL
                // nor the exception message reaches the log.
                Logger.Error($"Could not open the page in the system browser: {ex.GetType().Name} 0x{ex.HResult:X8}");
            }
        }
    }
}

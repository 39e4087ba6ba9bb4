using Autodesk.Revit.UI;
using Microsoft.Web.WebView2.Core;
using DraraNex.Utils;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DraraNex.UI
{
    /// <summary>
    /// WebView2-based pane for displaying the web app
    /// </summary>
    public partial class WebAppPane : UserControl
    {
        /// <summary>
        /// The pane always opens this address; reloads and in-page navigation start from here.
        /// </summary>
        private const string WEB_APP_URL = "https://app.webapp.example/";
        /// <summary>
        /// Set only after InitializeWebView returns, which happens even when initialization failed,
        /// so a failed start is never retried on a later Loaded event.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Cleared when any navigation starts and set when it completes, even on failure, so it
        /// tracks "not mid-navigation" rather than success.
        /// </summary>
        private bool _pageLoaded = false;

        public WebAppPane()
        {
            Logger.Debug("WebAppPane constructor called");

            // Component initialization - must be called first
            InitializeComponent();

            // Subscribe to Loaded event to initialize WebView2
            this.Loaded += WebAppPane_Loaded;
        }

        /// <summary>
        /// Loaded can fire more than once as the pane is docked, undocked or shown again; the flag
        /// keeps the browser from being set up twice.
        /// </summary>
        private async void WebAppPane_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Debug("WebAppPane_Loaded event triggered");

            if (!_isInitialized)
            {
                await InitializeWebView();
                _isInitialized = true;
            }
        }

        /// <summary>
        /// Initialize WebView2 control and load the web app
        /// </summary>
        private async Task InitializeWebView()
        {
            // Every failure ends here, so the handler never throws out of an async void method.
            try
            {
                Logger.Info("Starting WebView2 initialization");
                UpdateStatusUI("Initializing...");

                // Set WebView2 data folder to LocalAppData to avoid permission issues
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DraraNex",
                    "WebView2"
                );

                Logger.Debug($"WebView2 user data folder: {userDataFolder}");

                // Ensure directory exists
                Directory.CreateDirectory(userDataFolder);

                // Initialize WebView2 environment
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                // CoreWebView2 stays null until this completes; the public methods check for null
                // to cover calls made before this point.
                await webView.EnsureCoreWebView2Async(env);

                Logger.Info("WebView2 initialized successfully");

                // Configure WebView2 for embedded use
                webView.CoreWebView2.Settings.AreDevToolsEnabled = false;  // Disable dev tools in production
                // Settings must be applied after EnsureCoreWebView2Async, because CoreWebView2
                // does not exist before it.
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;  // Hide context menu
                // Needed for the WebMessageReceived handler below to receive anything.
                webView.CoreWebView2.Settings.IsWebMessageEnabled = true;  // Enable message passing
                webView.CoreWebView2.Settings.IsScriptEnabled = true;

                // Register event handlers
                webView.CoreWebView2.NavigationStarting += (s, args) =>
                {
                    // Marks the page unavailable during reloads and in-page navigations, so
                    // IsReady reports false until they finish.
                    _pageLoaded = false;
                    Logger.Debug($"Navigation starting: {args.Uri}");
                };

                webView.CoreWebView2.NavigationCompleted += (s, args) =>
                {
                    // Set before checking success, so IsReady can be true while an error page is
                    // shown.
                    _pageLoaded = true;
                    if (args.IsSuccess)
                    {
                        Logger.Info($"Navigation completed: {webView.CoreWebView2.Source}");
                        UpdateStatusUI("Ready");
                    }
                    else
                    {
                        Logger.Warning($"Navigation failed: {args.WebErrorStatus}");
                        UpdateStatusUI($"Error: {args.WebErrorStatus}");
                    }
                };

                // Listen for messages from web app (for plugin interaction)
                webView.CoreWebView2.WebMessageReceived += (s, args) =>
                {
                    // A message that is not a plain string makes TryGetWebMessageAsString return
                    // null, which logs as an empty message.
                    Logger.Debug($"Web message: {args.TryGetWebMessageAsString()}");
                };

                // Navigate to web app
                Logger.Info($"Navigating to: {WEB_APP_URL}");
                // Handlers are attached first so the first navigation's events are not missed.
                webView.CoreWebView2.Navigate(WEB_APP_URL);
            }
            catch (Exception ex)
            {
                // The status text and dialog show only the message; the logger receives the full
                // exception.
                Logger.Error("WebView2 initialization failed", ex);
                UpdateStatusUI($"Error: {ex.Message}");

                // Show error message to user
                MessageBox.Show(
                    $"Failed to initialize web viewer:\n\n{ex.Message}\n\n" +
                    $"Check log file for details:\n{Logger.GetLogFilePath()}",
                    "Initialization Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Execute JavaScript in the WebView2 context (for communication with web app)
        /// </summary>
        public async Task<string?> ExecuteScriptAsync(string script)
        {
            // Any failure, including the wrong-thread exception thrown below, is logged and turned
            // into a null result, so callers cannot tell failure from an empty result.
            try
            {
                // Ensure we're on UI thread
                if (!Dispatcher.CheckAccess())
                {
                    Logger.Warning("ExecuteScriptAsync called from non-UI thread");
                    throw new InvalidOperationException("ExecuteScriptAsync must be called from UI thread");
                }

                if (webView?.CoreWebView2 == null)
                {
                    Logger.Warning("ExecuteScriptAsync: WebView2 not initialized");
                    return null;
                }

                // Only the first 100 characters are logged, so a 250-character script appears as
                // 100 characters followed by "...".
                Logger.Debug($"Executing script: {script.Substring(0, Math.Min(100, script.Length))}...");

                var result = await webView.CoreWebView2.ExecuteScriptAsync(script);
                // The result is the JSON encoding of the script's value, so a string comes back
                // wrapped in quotes.
                Logger.Debug($"Script result: {result?.Substring(0, Math.Min(100, result?.Length ?? 0)) ?? "null"}");

                return result;
            }
            catch (Exception ex)
            {
                // Unlike the debug line, this logs the whole script untruncated.
                Logger.Error("Script execution failed: " + script, ex);
                return null;
            }
        }

        /// <summary>
        /// Send message to web app (JSON serialized)
        /// </summary>
        public async Task SendMessage(string action, object data)
        {
            try
            {
                // Ensure we're on UI thread
                if (!Dispatcher.CheckAccess())
                {
                    Logger.Debug($"SendMessage marshaling to UI thread: {action}");
                    // Calls itself again on the UI thread, where the CheckAccess test passes and
                    // the send proceeds.
                    await Dispatcher.InvokeAsync(async () => await SendMessage(action, data));
                    return;
                }

                if (webView?.CoreWebView2 == null)
                {
                    Logger.Warning("SendMessage: WebView2 not initialized");
                    return;
                }

                // Serializes to {"action":...,"data":...}; JSON is valid JavaScript object syntax,
                // so it can be inserted straight into the script.
                var message = new { action, data };
                var json = JsonSerializer.Serialize(message);

                // Post message to web app
                var script = $"window.postMessage({json}, '*')";
                // The page receives this through its own message event, not through
                // WebMessageReceived.
                await webView.CoreWebView2.ExecuteScriptAsync(script);

                Logger.Debug($"Message sent to webapp: {action}");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to send message: {action}", ex);
            }
        }

        /// <summary>
        /// Update status indicator (thread-safe)
        /// </summary>
        public void UpdateStatus(string status)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Blocks the calling thread until the UI thread has applied the text.
                    Dispatcher.Invoke(() => UpdateStatusUI(status));
                }
                else
                {
                    UpdateStatusUI(status);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"Failed to update status UI: {ex.Message}");
            }
        }

        /// <summary>
        /// Internal method to update UI (must be called on UI thread)
        /// </summary>
        private void UpdateStatusUI(string status)
        {
            StatusText.Text = status;
        }

        /// <summary>
        /// Get WebView2 readiness state
        /// </summary>
        public bool IsReady()
        {
            // All three must hold: set up, the object exists, and no navigation is in progress.
            return _isInitialized && webView?.CoreWebView2 != null && _pageLoaded;
        }

        /// <summary>
        /// Reload the web app
        /// </summary>
        public void Reload()
        {
            try
            {
                Logger.Info("Reloading web app");

                if (!Dispatcher.CheckAccess())
                {
                    // Runs again on the UI thread; the log line above is therefore written twice
                    // for a cross-thread call.
                    Dispatcher.Invoke(() => Reload());
                    return;
                }

                if (webView?.CoreWebView2 != null)
                {
                    webView.CoreWebView2.Reload();
                }
                else
                {
                    Logger.Warning("Cannot reload - WebView2 not initialized");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to reload web app", ex);
            }
        }
    }
}

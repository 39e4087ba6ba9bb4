using System;
using System.Threading.Tasks;
using DraraNex.Utils;

namespace DraraNex.UI
{
    /// <summary>
    /// Firebase token management via JS helpers that cache the latest token.
    /// </summary>
    public static class FirebaseTokenManager
    {
        /// <summary>
        /// Upper bound for one ExecuteScriptSync wait. Going past it throws TimeoutException, which
        /// GetToken and GetTokenOnceReady catch, log and turn into null.
        /// </summary>
        const int TIMEOUT_MS = 5000; // Timeout for ExecuteScriptAsync calls
        // How long GetTokenOnceReady keeps polling while the page reports
        // logged in but no token is readable yet; beyond this, the current
        // result is returned.
        public static readonly TimeSpan RefreshWait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Gets the current Firebase ID token
        /// </summary>
        /// <param name="webAppPane">The WebAppPane to execute the script in</param>
        /// <returns>The current Firebase ID token, or null if not available</returns>
        public static string GetToken(WebAppPane webAppPane)
        {
            // A null pane is rejected before anything is queued on a dispatcher.
            if (webAppPane == null)
            {
                Logger.Error("GetToken: WebAppPane is null");
                return null;
            }

            try
            {
                Logger.Debug("Reading Firebase token from JavaScript cache");
                var script = "window.getFirebaseToken()";
                var result = ExecuteScriptSync(webAppPane, script);
                return TokenFrom(result, out _);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get token", ex);
                return null;
            }
        }

        /// <summary>
        /// Like GetToken, but while the page reports isLoggedIn without a
        /// readable token (the SDK may not be initialized yet), re-checks
        /// until RefreshWait has elapsed. After that the current result,
        /// which may be null, is returned.
        /// </summary>
        public static string GetTokenOnceReady(WebAppPane webAppPane)
        {
            // RefreshWait is only checked between polls. One pass can take up to TIMEOUT_MS plus
            // the 250 ms pump, so the total wait can run past 5 s.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                string token;
                bool isLoggedIn;
                try
                {
                    token = TokenFrom(
                        ExecuteScriptSync(webAppPane, "window.getFirebaseToken()"),
                        out isLoggedIn);
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to get token", ex);
                    return null;
                }

                // Stop on a token, or when the page says not logged in (nothing to wait for), or
                // when the wait is used up. Only "logged in, no token yet" loops.
                if (token != null || !isLoggedIn || sw.Elapsed >= RefreshWait)
                    return token;

                // SDK not ready — pump messages so the page can proceed,
                // then poll again.
                var pump = System.Diagnostics.Stopwatch.StartNew();
                // Keep pumping messages for about 250 ms between polls so the page's startup work
                // can run on this same thread. With fast scripts that is roughly 20 polls in 5 s.
                while (pump.ElapsedMilliseconds < 250)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Asynchronously gets the Firebase ID token from the WebView
        /// </summary>
        /// <param name="webAppPane">The WebAppPane to execute the script in</param>
        /// <returns>The Firebase ID token, or null if not available</returns>
        public static async Task<string> GetTokenAsync(WebAppPane webAppPane)
        {
            try
            {
                var result = await webAppPane.ExecuteScriptAsync("window.getFirebaseToken()");
                return TokenFrom(result, out _);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get token", ex);
                return null;
            }
        }

        // Parses a window.getFirebaseToken result. isLoggedIn comes back with
        // every response — including the token-null and error cases — so the
        // caller can tell "SDK not ready" (logged in, token not readable yet)
        // apart from "genuinely not logged in".
        private static string TokenFrom(string result, out bool isLoggedIn)
        {
            // Defaults to false so an empty or unparsable response counts as not logged in. That
            // ends GetTokenOnceReady's loop instead of polling.
            isLoggedIn = false;

            // ExecuteScriptAsync returns the text "null" when the script yields null or undefined.
            if (string.IsNullOrEmpty(result) || result == "null")
            {
                Logger.Warning("Token response is null or empty");
                return null;
            }

            var response = ParseJsonResponse(result);

            // Set before the success check so failed responses still report login state.
            isLoggedIn = response.isLoggedIn;

            if (!response.success)
            {
                Logger.Warning($"Token not available: {response.error}");
                return null;
            }

            if (string.IsNullOrEmpty(response.token))
            {
                Logger.Warning("Token is empty in response");
                return null;
            }

            Logger.Debug("Token retrieved successfully");
            return response.token;
        }

        /// <summary>
        /// Runs the script on the pane's dispatcher thread and blocks until it finishes. DoEvents
        /// keeps messages flowing so a caller on that same thread does not deadlock waiting for the
        /// WebView.
        /// </summary>
        private static string ExecuteScriptSync(WebAppPane webAppPane, string script)
        {
            // Execute the script on the UI thread
            var executeTask = webAppPane.Dispatcher.InvokeAsync(() =>
            {
                return webAppPane.ExecuteScriptAsync(script);
            }).Task.Unwrap();

            // Wait for the task to complete with timeout
            var startTime = DateTime.Now;
            // Timing uses wall-clock DateTime.Now, so a system clock change during the wait shifts
            // the timeout.
            while (!executeTask.IsCompleted && (DateTime.Now - startTime).TotalMilliseconds < TIMEOUT_MS)
            {
                // Process pending messages to allow the WebView to execute
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }

            if (!executeTask.IsCompleted)
            {
                Logger.Error($"Script execution timed out after {TIMEOUT_MS}ms");
                throw new TimeoutException("Script execution timed out");
            }

            // The task has completed here. GetResult rethrows a script failure as its original
            // exception, not an AggregateException.
            return executeTask.GetAwaiter().GetResult();
        }

        private static dynamic ParseJsonResponse(string jsonString)
        {
            try
            {
                // Remove surrounding quotes if present (ExecuteScriptAsync may wrap the response)
                jsonString = jsonString.Trim();
                // A string result comes back JSON-encoded in quotes. Only escaped quotes are
                // undone here; other escape sequences stay as they are.
                if (jsonString.StartsWith("\"") && jsonString.EndsWith("\""))
                {
                    jsonString = jsonString.Substring(1, jsonString.Length - 2);
                    // Unescape internal quotes
                    jsonString = jsonString.Replace("\\\"", "\"");
                }

                // Parse JSON using System.Text.Json
                using var document = System.Text.Json.JsonDocument.Parse(jsonString);
                var root = document.RootElement;

                // A missing property gives false or null. A present property of the wrong JSON
                // kind throws, which is logged and rethrown below.
                bool success = root.TryGetProperty("success", out var successElement) &&
                              successElement.GetBoolean();
                string token = root.TryGetProperty("token", out var tokenElement) &&
                              tokenElement.ValueKind != System.Text.Json.JsonValueKind.Null
                              ? tokenElement.GetString()
                              : null;
                bool isLoggedIn = root.TryGetProperty("isLoggedIn", out var isLoggedInElement) &&
                                  isLoggedInElement.GetBoolean();
                string error = root.TryGetProperty("error", out var errorElement) &&
                              errorElement.ValueKind != System.Text.Json.JsonValueKind.Null
                              ? errorElement.GetString()
                              : null;

                // Returned as dynamic, so TokenFrom's member names (success, token, isLoggedIn,
                // error) are only checked at runtime and must match these.
                return new { success, token, isLoggedIn, error };
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse JSON response", ex);
                // Rethrown so the public getters' catch blocks log it and return null.
                throw;
            }
        }
    }
}

/*
 * Wraps synchronous network calls in bounded retry loops that cooperate with a pause/stop
 * controller and a connectivity wait. Both public loops call CheckCanContinue before each attempt,
 * so a stop request ends the loop and a pause blocks it between attempts. After a failure each
 * loop waits for internet access through ConnectivityGuard, writes a message to the caller's ref
 * error, and sleeps before the next try, using the server's Retry-After seconds on a 429. The
 * download loop reports exhaustion and a 400 by throwing, while the REST loop hands back the last
 * response and leaves the outcome in error.
 */
using CommonApi;
using LocalOprations;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace AldeNor
{
    public class RetryHelper
    {
        // ── Central gatekeeper: call at top of every loop iteration ─────────
        private static bool CheckCanContinue(ExecutionController ctrl, LogGenerator logger, ref string error)
        {
            // A null controller means the caller has no pause or stop control, so every attempt
            // may proceed.
            if (ctrl == null) return true;

            ctrl.CheckExecutionState();

            // Stop is tested before pausing, so a job that is already stopped never blocks in
            // WaitIfPaused.
            if (ctrl.ShouldStop())
            {
                error = "Execution stopped by user.";
                return false;
            }

            ctrl.WaitIfPaused(); // blocks here while paused

            // Tested again because stop can be requested while the thread sat in WaitIfPaused;
            // returning false sets error and makes the caller leave its loop.
            if (ctrl.ShouldStop()) // user may have called Cancel() while paused
            {
                logger?.WriteLog("[INFO]:Job stopped during pause. Exiting EWS execution.");
                error = "Execution stopped during pause.";
                return false;
            }

            return true;
        }

        // ── Retry for EWS file download (synchronous WebRequest) ────────────
        public static void ExecuteDownloadWithRetry(Action action, LogGenerator logger,
            ExecutionController ctrl, ref string error, int maxRetries = 3, int defaultDelayMs = 10000)
        {
            // attempt counts from 1, so logs read like retry 2/3 and the attempt == maxRetries
            // tests below fire on the last pass. A maxRetries of 0 or less runs no attempt and
            // leaves error untouched.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                if (!CheckCanContinue(ctrl, logger, ref error)) return;

                try
                {
                    action();
                    // after action() returns, re-check stop in case user paused mid-download
                    if (!CheckCanContinue(ctrl, logger, ref error)) break;
                    // Success clears any message left by an earlier failed attempt.
                    error = null;
                    break;
                }
                catch (WebException vEx)
                {
                    // Blocks until connectivity returns, or the controller intervenes, before the
                    // failure is classified, so an attempt is not spent while offline.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    // honour user intention to close even while waiting for internet
                    if (ctrl != null && ctrl.ShouldStop())
                    {
                        error = "Job stopped during connectivity wait.";
                        break;
                    }

                    var vResponse = vEx.Response as HttpWebResponse;
                    int vRetryAfterMs = defaultDelayMs;

                    // Retry-After is read as whole seconds: a header of 30 gives 30000 ms, and a
                    // missing or non-numeric value keeps defaultDelayMs.
                    if (vResponse?.StatusCode == (HttpStatusCode)429)
                    {
                        if (int.TryParse(vResponse.Headers["Retry-After"], out int vRetrySeconds))
                            vRetryAfterMs = vRetrySeconds * 1000;
                        logger?.WriteLog($"[Throttle] 429 received on download. Waiting {vRetryAfterMs}ms before retry {attempt}/{maxRetries}.");
                    }
                    else if (vResponse?.StatusCode == HttpStatusCode.BadRequest)
                    {
                        error = $"BadRequest downloading: {vEx.Message}";
                        logger?.WriteLog($"[BadRequest] 400 on download - not retrying. {error}");
                        // A 400 is not retried: it throws on its first occurrence, whatever
                        // attempt this is.
                        throw new InvalidOperationException(error, vEx);
                    }

                    error = $"Attempt {attempt} failed downloading: {vEx.Message} " +
                            $"(status: {vResponse?.StatusCode.ToString() ?? "unknown"})";
                    logger?.WriteLog($"[Error] {error}");

                    // On the last attempt the failure is thrown instead of returned, so callers
                    // learn of exhaustion only through the exception, with error holding the same
                    // message.
                    if (attempt == maxRetries)
                    {
                        error = $"{error} Max retries reached.";
                        throw new InvalidOperationException(error, vEx);
                    }

                    Thread.Sleep(vRetryAfterMs);
                }
                catch (Exception vEx)
                {
                    // Any other exception is retried after the default delay with no status check;
                    // a stop request during this connectivity wait is noticed only by
                    // CheckCanContinue on the next pass.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    error = $"Attempt {attempt} exception downloading: {vEx.Message}";
                    logger?.WriteLog($"[Exception] {error}");

                    if (attempt == maxRetries)
                    {
                        error = $"{error} Max retries reached.";
                        throw new InvalidOperationException(error, vEx);
                    }

                    Thread.Sleep(defaultDelayMs);
                }
            }
        }

        // ── Retry for Graph API REST calls (synchronous RestSharp) ──────────
        public static RestResponse ExecuteWithRetry(Func<RestResponse> action, ref string error,
            LogGenerator logger, ExecutionController ctrl = null, int maxRetries = 3, int defaultDelayMs = 10000)
        {
            // Each pass ends in a return, in a continue after a sleep, or in the catch block; when
            // every pass ends in the catch, the loop runs out and the empty RestResponse at the
            // end is returned.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                // null, rather than an empty response, marks a stop that happened before the call
                // was made.
                if (!CheckCanContinue(ctrl, logger, ref error)) return null;

                try
                {
                    RestResponse response = action();

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);
                        // A 401 is retried only while attempt < maxRetries - 1: with the default
                        // of 3, attempt 1 sleeps and retries, and attempt 2 returns the 401 with
                        // error set.
                        if (attempt < maxRetries - 1) { Thread.Sleep(defaultDelayMs); continue; }
                        error = "Unauthorized: Token could not be refreshed.";
                        return response;
                    }

                    if (response != null && response.IsSuccessful)
                    {
                        error = null;
                        return response;
                    }

                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    // honour stop signal before retrying
                    if (ctrl != null && ctrl.ShouldStop())
                    {
                        error = "Job stopped during connectivity wait.";
                        return new RestResponse();
                    }

                    // An empty or non-JSON body leaves vMessage null, so the status checks below still decide.
                    string vMessage = null;
                    // Graph error bodies carry their text at error.message, and that text is
                    // preferred over RestSharp's ErrorMessage when building error.
                    try { vMessage = JObject.Parse(response.Content ?? "")["error"]?["message"]?.ToString(); }
                    catch (Newtonsoft.Json.JsonException) { }
                    error = $"Status: {response?.StatusCode}, Message: {vMessage ?? response?.ErrorMessage}";
                    logger?.WriteLog($"[Error] {error}");

                    bool vIsThrottle = response != null && response.StatusCode == (HttpStatusCode)429;
                    bool vIsServiceDown = response != null && response.StatusCode == HttpStatusCode.ServiceUnavailable;
                    bool vIsException = response != null && response.ErrorException != null;
                    bool vIsNoResponse = response != null && response.StatusCode == (HttpStatusCode)0;
                    bool vIsBadRequest = response != null && response.StatusCode == HttpStatusCode.BadRequest;
                    bool vIsCallFailed = response != null && response.ResponseStatus != ResponseStatus.Completed;
                    bool vIsForbidden = response?.StatusCode == HttpStatusCode.Forbidden;
                    bool vIsConflict = response != null && response.StatusCode == HttpStatusCode.Conflict;
                    // Transient covers 503, status 0 (no HTTP response), and any transport-level
                    // failure that RestSharp reports.
                    bool vIsTransient = vIsServiceDown || vIsNoResponse || vIsException || vIsCallFailed;

                    // Branch order matters: 409, 429 and 403 are tested before the transient
                    // check, so each of those statuses is handled by its own branch even if the
                    // call also reported an exception.
                    if (vIsConflict)
                    {
                        error = $"Conflict";
                        logger?.WriteLog($"[Conflict] 409 — folder already exists, not retrying.");
                        return response;
                    }
                    else if (vIsThrottle)
                    {
                        int vRetryAfterMs = defaultDelayMs;
                        if (response.Headers != null)
                        {
                            // Header names are matched case-insensitively; for example,
                            // retry-after: 5 gives a 5000 ms wait.
                            var vHeader = response.Headers.FirstOrDefault(
                                h => h.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase));
                            if (vHeader != null && int.TryParse(vHeader.Value?.ToString(), out int vSeconds))
                                vRetryAfterMs = vSeconds * 1000;
                        }
                        logger?.WriteLog($"[Throttle] 429 received. Waiting {vRetryAfterMs}ms before retry {attempt}/{maxRetries}.");
                        // On the last attempt a 429 is not slept on; control falls through and
                        // returns the throttled response with error set.
                        if (attempt < maxRetries) { Thread.Sleep(vRetryAfterMs); continue; }
                    }
                    else if (vIsForbidden)
                    {
                        logger?.WriteLog($"[Forbidden] {vMessage ?? response?.ErrorMessage}");
                        return response;
                    }
                    else if (vIsTransient && attempt < maxRetries)
                    {
                        logger?.WriteLog($"[Retry] Attempt {attempt}/{maxRetries} failed. Retrying in {defaultDelayMs}ms.");
                        Thread.Sleep(defaultDelayMs);
                        continue;
                    }
                    else if (vIsBadRequest)
                    {
                        logger?.WriteLog($"[BadRequest] 400 — not retrying. {error}");
                        return response;
                    }

                    return response;
                }
                catch (Exception vEx)
                {
                    // Exceptions from the action are retried too; on the last attempt error gains
                    // "Max retries reached.", and after the sleep the loop ends at the final
                    // return.
                    ConnectivityGuard.WaitUntilInternetAvailable(logger, ctrl);

                    error = $"Attempt {attempt} exception: {vEx.Message}";
                    logger?.WriteLog($"[Exception] {error}");
                    if (attempt == maxRetries) error = $"{error} Max retries reached.";
                    Thread.Sleep(defaultDelayMs);
                }
            }

            return new RestResponse();
        }
    }
}

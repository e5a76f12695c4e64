/*
 * Blocks the calling thread until a connectivity probe succeeds or an ExecutionController asks the
 * job to stop, so work pauses while the network is down. WaitUntilInternetAvailable polls
 * IsInternetAvailable every five seconds and logs the loss and the restoration once each.
 * IsInternetAvailable first checks for a network interface and then sends a GET through one shared
 * HttpClient.
 */
using ApplicationConfig;
using LocalOprations;
using System;
using System.Net.Http;
using System.Threading;
using CommonApi;

namespace AldeNor
{
    public static class ConnectivityGuard
    {
        /// <summary>
        /// One static client serves every probe. A probe that runs past five seconds throws and is
        /// counted as offline.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };

        public static void WaitUntilInternetAvailable(LogGenerator logger, ExecutionController ctrl = null)
        {
            // Keeps the lost and restored messages to at most one each per wait.
            bool logged = false;

            while (true)
            {
                try
                {
                    if (ctrl != null)
                    {
                        ctrl.CheckExecutionState();
                        // The stop check runs before each probe, so a stop request ends the wait
                        // even while offline, and no restored message is written.
                        if (ctrl.ShouldStop())
                        {
                            logger?.WriteLog("Job stopped. Exiting connectivity wait.");
                            break;
                        }
                    }

                    if (IsInternetAvailable(logger))
                    {
                        if (logged)
                            logger?.WriteLog("Internet restored. Resuming migration.");
                        break;
                    }

                    if (!logged)
                    {
                        logged = true;
                        logger?.WriteLog("Internet connection lost. Pausing migration...");
                    }

                    Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    // Exceptions from the controller or the logging calls are logged here, and the
                    // loop then retries.
                    logger?.WriteLog($"[Exception] in ConnectivityGuard: {ex.Message}");
                }
            }
        }

        private static bool IsInternetAvailable(LogGenerator logger)
        {
            if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                logger?.WriteLog("NetworkInterface not available.");
                return false;
            }

            try
            {
                var response = _httpClient.GetAsync(ServiceEndpoints.ConnectivityCheck)
                                          .GetAwaiter().GetResult();
                // Only 204 No Content counts as online. Any other status, such as 200, reads as
                // offline.
                return response.StatusCode == System.Net.HttpStatusCode.NoContent;
            }
            catch (Exception ex)
            {
                logger?.WriteLog($"[Exception] in IsInternetAvailable: {ex.Message}");
                return false;
            }
        }
    }
}

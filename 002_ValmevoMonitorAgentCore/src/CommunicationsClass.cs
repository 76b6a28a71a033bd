using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Valmevo.MonitorAgent.Core
{
    /// <summary>
    /// Handles HTTP/HTTPS communication with the monitoring server.
    /// </summary>
    public static class CommunicationsClass
    {
        /// <summary>
        /// One client serves every send. Its 30 s limit applies per attempt, and hitting it
        /// surfaces as TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        // Offline queue file path - served from shared path
        private static string QueueFilePath => Constants.QueueFilePath;

        private static string ProtocolFilePath => Constants.ProtocolFilePath;

        /// <summary>HTTP status code from the last SendJsonDataAsync call. 0 if not attempted.</summary>
        public static int LastStatusCode { get; private set; } = 0;

        /// <summary>Message from the last failed SendJsonDataAsync call.</summary>
        public static string LastError { get; private set; } = "";

        /// <summary>
        /// Queue entry wrapper that includes a timestamp to identify stale items.
        /// </summary>
        private class QueueEntry
        {
            /// <summary>
            /// UTC round-trip ("o") text. LoadQueue drops entries whose timestamp doesn't parse or
            /// is more than 24 hours old.
            /// </summary>
            public string Timestamp { get; set; }
            public string Payload { get; set; }
        }

        // Reject queued payloads older than 24 hours
        private static readonly TimeSpan QueueEntryMaxAge = TimeSpan.FromHours(24);

        /// <summary>
        /// Send data to the server. Resolves HTTPS/HTTP once, flushes queue, then sends current payload.
        /// </summary>
        public static async Task<bool> SendJsonDataAsync(string serverHostOrUrl, object payload, string apiKey)
        {
            // Runs first so legacy queue and protocol files are copied in before they are read
            // below.
            Constants.EnsureDirectories();
            // Resets per call. Because the queue flush also sets these, after a successful send
            // they can hold the last flush attempt's code and error.
            LastStatusCode = 0;
            LastError = "";
            // Serialized once, so the same JSON is sent, retried and queued.
            var json = JsonConvert.SerializeObject(payload);
            try
            {
                var baseUrl = await ResolveServerBaseUrlAsync(serverHostOrUrl);
                var url = $"{baseUrl}/api/RemoteSiteStatus";

                // Send current payload with retry
                var success = await TrySendWithRetry(url, json, apiKey);
                if (!success)
                {
                    // A payload the server rejected would be rejected again, so it is not queued
                    if (!IsRejectedPayload(LastStatusCode)) EnqueueOffline(json);
                    return false;
                }

                // Flush any queued items after the current send succeeds
                await FlushOfflineQueue(url, apiKey);
                return true;
            }
            catch (Exception ex)
            {
                // The server could not be reached: keep the payload for the next good send
                LastError = ex.Message;
                EnqueueOffline(json);
                return false;
            }
        }

        /// <summary>
        /// Resolve the server base URL by trying HTTPS first, then HTTP.
        /// Caches the working protocol to disk so we don't retry the wrong one every cycle.
        /// A server URL configured with https:// always uses HTTPS.
        /// </summary>
        private static async Task<string> ResolveServerBaseUrlAsync(string input)
        {
            var host = NormalizeHost(input);
            if (IsExplicitHttps(input))
            {
                return $"https://{host}";
            }

            // Once a protocol is cached it is used without probing. Nothing here deletes the file,
            // so it has to be removed to force a new probe.
            if (File.Exists(ProtocolFilePath))
            {
                var cached = File.ReadAllText(ProtocolFilePath).Trim();
                // Any other content falls through to probing, and the file is overwritten.
                if (cached == "https://" || cached == "http://")
                {
                    return $"{cached}{host}";
                }
            }

            if (await TestEndpointAsync($"https://{host}"))
            {
                File.WriteAllText(ProtocolFilePath, "https://");
                return $"https://{host}";
            }

            if (await TestEndpointAsync($"http://{host}"))
            {
                File.WriteAllText(ProtocolFilePath, "http://");
                return $"http://{host}";
            }

            // SendJsonDataAsync catches this and queues the payload.
            throw new Exception("Unable to reach server via HTTPS or HTTP.");
        }

        private static bool IsExplicitHttps(string input)
        {
            return !string.IsNullOrWhiteSpace(input)
                && input.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeHost(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            var host = input.Trim();
            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                host = host.Substring(8);
            }
            else if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                host = host.Substring(7);
            }
            return host.TrimEnd('/');
        }

        /// <summary>
        /// Uses its own 5 s client. Any non-2xx reply or exception counts as unreachable for that
        /// scheme, including a 401 from this path.
        /// </summary>
        private static async Task<bool> TestEndpointAsync(string baseUrl)
        {
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    var response = await client.GetAsync($"{baseUrl}/api/sites");
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retry transient failures with exponential backoff: 1s, 2s, 4s — max 3 attempts.
        /// </summary>
        private static async Task<bool> TrySendWithRetry(string url, string json, string apiKey)
        {
            // The wait also follows the last failed attempt. Worst case is 3 × 30 s timeouts plus
            // 1 + 2 + 4 s, about 97 s per payload.
            int delayMs = 1000;
            const int maxAttempts = 3;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        if (!string.IsNullOrWhiteSpace(apiKey))
                        {
                            request.Headers.Add("X-API-Key", apiKey);
                        }

                        var response = await _httpClient.SendAsync(request);
                        // Only a received response updates this. An exception leaves the earlier
                        // value in place.
                        LastStatusCode = (int)response.StatusCode;

                        if (response.IsSuccessStatusCode)
                        {
                            return true;
                        }

                        // Don't retry 401 — it won't fix itself
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            LastError = "Unauthorized - check API key";
                            return false;
                        }

                        // Nor a client error that rejects the payload itself
                        if (IsRejectedPayload(LastStatusCode))
                        {
                            LastError = $"Client error: {response.StatusCode}";
                            return false;
                        }

                        // Retry server errors (5xx)
                        if ((int)response.StatusCode >= 500)
                        {
                            LastError = $"Server error: {response.StatusCode}";
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    LastError = "Request timeout";
                    // Retry timeouts
                }
                catch (HttpRequestException ex)
                {
                    LastError = $"Network error: {ex.Message}";
                    // Retry network errors
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                }

                // Any non-success that didn't return above ends here and is retried, including
                // 408, 429 and codes below 400. Below 500, LastError keeps its previous text.
                await Task.Delay(delayMs);
                delayMs *= 2;
            }

            return false;
        }

        // A 4xx other than 401 (key), 408 (timeout) and 429 (rate limit): the payload itself is refused
        private static bool IsRejectedPayload(int statusCode)
        {
            // For example, 400, 404 and 413 give true, while 401, 408, 429 and 500 give false.
            return statusCode >= 400 && statusCode < 500 && statusCode != 401 && statusCode != 408 && statusCode != 429;
        }

        private static void EnqueueOffline(string json)
        {
            // Best effort: if loading or saving fails, the payload is lost and the caller is not
            // told.
            try
            {
                var queue = LoadQueue();
                // Entries are only ever appended, so index 0 is the oldest. The queue stays at
                // 1000 at most.
                if (queue.Count >= 1000)
                {
                    // Drop oldest to prevent unbounded growth
                    queue.RemoveAt(0);
                }
                queue.Add(new QueueEntry
                {
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    Payload = json
                });
                SaveQueue(queue);
            }
            catch { }
        }

        private static async Task FlushOfflineQueue(string url, string apiKey)
        {
            // Stale and unparseable entries are already removed by LoadQueue.
            var queue = LoadQueue();
            if (queue.Count == 0) return;

            var remaining = new List<QueueEntry>();
            // Entries are sent one at a time, in order, and each failure costs a full retry cycle.
            // Failed entries keep their original timestamp, so they still age out after 24 hours.
            foreach (var entry in queue)
            {
                var ok = await TrySendWithRetry(url, entry.Payload, apiKey);
                if (!ok)
                {
                    remaining.Add(entry);
                }
            }
            // Rewritten even when every entry succeeded, which leaves an empty list.
            SaveQueue(remaining);
        }

        private static List<QueueEntry> LoadQueue()
        {
            try
            {
                if (!File.Exists(QueueFilePath)) return new List<QueueEntry>();
                var json = File.ReadAllText(QueueFilePath);
                List<QueueEntry> entries = null;
                // A legacy list of strings fails to bind to QueueEntry and throws a JsonException.
                try { entries = JsonConvert.DeserializeObject<List<QueueEntry>>(json); }
                catch (JsonException) { } // a legacy List<string> queue is migrated below
                // A null Payload on the first entry means the list is not in the QueueEntry
                // format. An empty list also falls through, and the legacy parse then returns an
                // empty queue.
                if (entries != null && entries.Count > 0 && entries[0].Payload != null)
                {
                    // Purge stale entries older than the max age
                    var cutoff = DateTime.UtcNow - QueueEntryMaxAge;
                    entries.RemoveAll(e => !DateTime.TryParse(e.Timestamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts) || ts < cutoff);
                    return entries;
                }

                // Migrate legacy queue format (List<string>) → List<QueueEntry>
                var legacy = JsonConvert.DeserializeObject<List<string>>(json);
                if (legacy != null)
                {
                    var migrated = new List<QueueEntry>();
                    foreach (var item in legacy)
                    {
                        // Migrated items get the current time, so they have a full 24 hours from
                        // migration.
                        migrated.Add(new QueueEntry { Timestamp = DateTime.UtcNow.ToString("o"), Payload = item });
                    }
                    return migrated;
                }
                return new List<QueueEntry>();
            }
            catch { return new List<QueueEntry>(); }
        }

        /// <summary>
        /// Written directly, with no temp file. A write failure is ignored and the file keeps its
        /// previous content.
        /// </summary>
        private static void SaveQueue(List<QueueEntry> queue)
        {
            try
            {
                var json = JsonConvert.SerializeObject(queue, Formatting.Indented);
                File.WriteAllText(QueueFilePath, json);
            }
            catch { }
        }
    }
}

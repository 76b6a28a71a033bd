/*
 * Posts a JSON-serialized payload to a server's /api/RemoteSiteStatus endpoint. It probes once
 * whether the server answers on HTTPS or HTTP and caches that choice in a file under the local
 * application data folder. Each send is tried up to three times with doubling delays. A failed
 * send is appended to an on-disk queue unless the server refused the payload with a non-retryable
 * 4xx; a successful send then replays the queue. LastStatusCode and LastError are shared static
 * state: they are reset at the start of SendJsonDataAsync and overwritten by every attempt,
 * including attempts made while flushing the queue.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LanreTra
{
    public static class CommunicationsClass
    {
        /// <summary>
        /// Shared client with a 30 s timeout for every POST; endpoint probes create their own 5 s
        /// client instead.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Root folder for both the protocol cache and the queue file; EnsureBaseFolder must run
        /// before either file is written.
        /// </summary>
        private static readonly string BaseFolder 
            = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valmevo");

        // For Queue 
        private static readonly string QueueFilePath = Path.Combine(BaseFolder, "offline_queue.json");
        /// <summary>
        /// Age is checked only when LoadQueue reads the file, so stale entries stay on disk until
        /// the next load-and-save cycle.
        /// </summary>
        private static readonly TimeSpan QueueEntryMaxAge = TimeSpan.FromHours(24);

        /// <summary>
        /// Timestamp is a UTC round-trip ("o") string. Payload is already-serialized JSON, so a
        /// replayed entry is sent byte-for-byte as first built.
        /// </summary>
        private class QueueEntry
        {
            public string Timestamp { get; set; }
            public string Payload { get; set; }
        }

        /// <summary>
        /// Stays 0 when no HTTP response arrived during the current call, for example when
        /// resolution threw; IsRejectedPayload(0) is false, so such a payload is queued.
        /// </summary>
        public static int LastStatusCode { get; private set; } = 0;
        public static string LastError { get; private set; } = "";

        private static readonly string ProtocolFilePath = Path.Combine(BaseFolder, "agent.protocol");

        /// <summary>
        /// Returns true only when this payload was accepted. Serialization and folder creation run
        /// before the try, so their exceptions reach the caller and nothing is queued.
        /// </summary>
        public static async Task<bool> SendJsonDataAsync(string serverHostOrUrl, object payload, string apiKey)
        {
            EnsureBaseFolder();
            LastStatusCode = 0;
            LastError = "";
            string json = JsonConvert.SerializeObject(payload);
            try
            {
                string baseUrl = await ResolveServerBaseUrlAsync(serverHostOrUrl);
                string url = baseUrl + "/api/RemoteSiteStatus";
                if (!await TrySendWithRetry(url, json, apiKey))
                {
                    if (!IsRejectedPayload(LastStatusCode)) // a rejected payload is not queued
                        EnqueueOffline(json);
                    return false;
                }
                // The queue is flushed only after a fresh success, using the same URL and key, so
                // queued entries go to whichever server is currently configured.
                await FlushOfflineQueue(url, apiKey);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                EnqueueOffline(json); // server unreachable: queued for the next good send
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  PROTOCOL DETECTION & CACHE
        // ------------------------------------------------------------------
        private static async Task<string> ResolveServerBaseUrlAsync(string input)
        {
            string host = NormalizeHost(input);

            // Check cached protocol
            if (File.Exists(ProtocolFilePath))
            {
                // Once a valid value is cached, no probe is made, so a later scheme change takes
                // effect only after this file is removed or rewritten.
                string savedProto = File.ReadAllText(ProtocolFilePath).Trim();
                if (savedProto == "https://" || savedProto == "http://")
                {
                    return savedProto + host;
                }
            }

            // Try HTTPS
            if (await TestEndpointAsync("https://" + host))
            {
                // HTTPS is tried first, so a server that answers on both is recorded as HTTPS.
                File.WriteAllText(ProtocolFilePath, "https://");
                return "https://" + host;
            }

            // Try HTTP
            if (await TestEndpointAsync("http://" + host))
            {
                File.WriteAllText(ProtocolFilePath, "http://");
                return "http://" + host;
            }

            // Caught in SendJsonDataAsync, which records the message and queues the payload.
            throw new Exception("Unable to reach server via HTTPS or HTTP.");
        }

        /// <summary>
        /// Null or blank input yields an empty string. Only a leading scheme and trailing slashes
        /// are removed.
        /// </summary>
        private static string NormalizeHost(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            string host = input.Trim();
            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                host = host.Substring(8);
            else if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                host = host.Substring(7);
            return host.TrimEnd('/');
        }

        /// <summary>
        /// Counts the server as reachable only when GET /api/sites returns 2xx within 5 s; any
        /// exception is treated as unreachable.
        /// </summary>
        private static async Task<bool> TestEndpointAsync(string baseUrl)
        {
            try
            {
                using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                {
                    HttpResponseMessage response = await client.GetAsync(baseUrl + "/api/sites");
                    return response.IsSuccessStatusCode;
                }
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        //  SEND WITH EXPONENTIAL-BACKOFF RETRY (3 attempts: 1 s, 2 s, 4 s)
        // ------------------------------------------------------------------
        private static async Task<bool> TrySendWithRetry(string url, string json, string apiKey)
        {
            // Waits are 1000, 2000 and 4000 ms. The wait also runs after the third failed attempt,
            // so a full failure adds 7 s on top of request time.
            int delayMs = 1000;
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        if (!string.IsNullOrWhiteSpace(apiKey))
                            request.Headers.Add("X-API-Key", apiKey);

                        HttpResponseMessage response = await _httpClient.SendAsync(request);
                        // Set from each response, so after retries it holds the code from the last
                        // attempt.
                        LastStatusCode = (int)response.StatusCode;

                        if (response.IsSuccessStatusCode)
                            return true;

                        // IsRejectedPayload(401) is false, so the caller still queues a payload
                        // refused for its key.
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            LastError = "Unauthorized - check API key";
                            return false; // Don't retry on 401
                        }
                        if (IsRejectedPayload(LastStatusCode))
                        {
                            LastError = "Client error: " + response.StatusCode;
                            return false; // Nor on another 4xx that refuses the payload
                        }
                        // Only 5xx updates LastError here. Other retryable codes, such as 408, 429
                        // or 3xx, retry and keep the previous message.
                        if ((int)response.StatusCode >= 500)
                            LastError = "Server error: " + response.StatusCode;
                    }
                }
                catch (TaskCanceledException) { LastError = "Request timeout"; }
                catch (HttpRequestException ex) { LastError = "Network error: " + ex.Message; }
                catch (Exception ex) { LastError = ex.Message; }

                // Reached after every attempt that did not return, including exceptions caught
                // above.
                await Task.Delay(delayMs);
                delayMs *= 2; // 1 s, 2 s, 4 s
            }
            return false;
        }

        // 4xx other than 401 (key), 408 (timeout) and 429 (rate limit)
        private static bool IsRejectedPayload(int statusCode)
        {
            // For example, 400, 404 and 413 return true and are dropped. 401, 408, 429, 500 and 0
            // return false, so those payloads get queued.
            return statusCode >= 400 && statusCode < 500 && statusCode != 401 && statusCode != 408 && statusCode != 429;
        }

        // ------------------------------------------------------------------
        //  OFFLINE QUEUE
        // ------------------------------------------------------------------
        private static void EnqueueOffline(string json)
        {
            // Errors are swallowed so that queuing never fails the caller; if the file cannot be
            // written, the payload is lost.
            try
            {
                var queue = LoadQueue();
                // At 1000 entries the oldest one, at index 0, is dropped to make room for the new
                // one.
                if (queue.Count >= 1000) queue.RemoveAt(0);
                queue.Add(new QueueEntry { Timestamp = DateTime.UtcNow.ToString("o"), Payload = json });
                SaveQueue(queue);
            }
            catch { }
        }

        /// <summary>
        /// Each entry gets the full retry cycle, so every unsendable entry costs about 7 s of
        /// waiting. Failed entries keep their order. Rewriting the file also persists the age
        /// pruning done by LoadQueue.
        /// </summary>
        private static async Task FlushOfflineQueue(string url, string apiKey)
        {
            var queue = LoadQueue();
            if (queue.Count == 0) return;

            var remaining = new System.Collections.Generic.List<QueueEntry>();
            foreach (var entry in queue)
            {
                // Only success removes an entry. A payload refused with 4xx stays queued until it
                // ages out after 24 h.
                if (!await TrySendWithRetry(url, entry.Payload, apiKey))
                    remaining.Add(entry);
            }
            SaveQueue(remaining);
        }

        /// <summary>
        /// Returns an empty list when the file is missing or any read or parse step throws.
        /// </summary>
        private static System.Collections.Generic.List<QueueEntry> LoadQueue()
        {
            try
            {
                if (!File.Exists(QueueFilePath))
                    return new System.Collections.Generic.List<QueueEntry>();

                string content = File.ReadAllText(QueueFilePath);
                System.Collections.Generic.List<QueueEntry> entries = null;
                try { entries = JsonConvert.DeserializeObject<System.Collections.Generic.List<QueueEntry>>(content); }
                catch (JsonException) { }

                // A non-empty list whose first item has a Payload is taken to be the entry format.
                // A plain JSON string array fails the typed deserialization above and falls
                // through to migration.
                if (entries != null && entries.Count > 0 && entries[0].Payload != null)
                {
                    DateTime cutoff = DateTime.UtcNow - QueueEntryMaxAge;
                    // Drops entries whose timestamp does not parse or is older than 24 h. For
                    // example, an entry saved 25 h ago is removed.
                    entries.RemoveAll(e => { DateTime dt; return !DateTime.TryParse(e.Timestamp, null, System.Globalization.DateTimeStyles.RoundtripKind, out dt) || dt < cutoff; });
                    return entries;
                }

                // Migrated strings are stamped with the current time, so they get a full 24 h from
                // migration. If this parse throws, the outer catch returns an empty list.
                var strings = JsonConvert.DeserializeObject<System.Collections.Generic.List<string>>(content);
                if (strings != null)
                {
                    var migrated = new System.Collections.Generic.List<QueueEntry>();
                    foreach (var s in strings)
                        migrated.Add(new QueueEntry { Timestamp = DateTime.UtcNow.ToString("o"), Payload = s });
                    return migrated;
                }

                return new System.Collections.Generic.List<QueueEntry>();
            }
            catch { return new System.Collections.Generic.List<QueueEntry>(); }
        }

        private static void SaveQueue(System.Collections.Generic.List<QueueEntry> queue)
        {
            // Write failures are swallowed, so the previous file content stays in place.
            try { File.WriteAllText(QueueFilePath, JsonConvert.SerializeObject(queue, Formatting.Indented)); }
            catch { }
        }

        private static void EnsureBaseFolder()
        {
            if (!Directory.Exists(BaseFolder)) Directory.CreateDirectory(BaseFolder);
        }
    }
}

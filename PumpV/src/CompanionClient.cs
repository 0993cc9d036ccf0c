using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace PumpV
{
    /// <summary>
    /// Base for every failure that means the companion could not serve a request; only the
    /// CompanionNotRunningException subtype makes the client start the EXE and retry.
    /// </summary>
    internal class CompanionOfflineException : Exception
    {
        public CompanionOfflineException(string message) : base(message) { }
    }

    // Nothing is answering: no connection.json, or the port cannot be
    // reached. The client starts the EXE on this and tries again.
    internal sealed class CompanionNotRunningException : CompanionOfflineException
    {
        public CompanionNotRunningException(string message) : base(message) { }
    }

    // Talks to the companion EXE over loopback HTTP. Reads
    // %LOCALAPPDATA%\PumpV\connection.json (port + token, rewritten every EXE
    // start), sends the token on every request, and starts the EXE when nothing
    // is answering.
    internal sealed class CompanionClient : IDisposable
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        private readonly string _dir;
        private readonly string _exePath;
        private readonly TimeSpan _timeout;
        private readonly object _lock = new object();
        private HttpClient _http;
        private string _imagesDir;
        private Task _starting;

        public CompanionClient(string dir, string exePath, int timeoutSeconds)
        {
            _dir = dir;
            _exePath = exePath;
            // Timeouts under 10 seconds are raised to 10, so a setting of 3 still gives a
            // 10-second request timeout.
            _timeout = TimeSpan.FromSeconds(Math.Max(10, timeoutSeconds));
        }

        public string ConnectionFile { get { return Path.Combine(_dir, "connection.json"); } }

        // Where the companion writes received photos. Read from connection.json.
        public string ImagesDir
        {
            // Before connection.json has been read, or when it names no imagesDir, photos are
            // looked for in the images folder under the data directory.
            get { lock (_lock) return _imagesDir ?? Path.Combine(_dir, "images"); }
        }

        public static string DefaultDir()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "PumpV");
        }

        private HttpClient Connect(HttpClient failed)
        {
            lock (_lock)
            {
                // A cached client is reused until a retry finds it failed and reads connection.json
                // again, which picks up a new port and token; one another retry already replaced
                // is reused as it is, so a request still running on it is not disposed under it.
                if (_http != null && _http != failed) return _http;
                if (!File.Exists(ConnectionFile))
                {
                    throw new CompanionNotRunningException("Companion not running.");
                }
                Dictionary<string, object> conn;
                try { conn = UiJson.Object(File.ReadAllText(ConnectionFile)); }
                catch (Exception e) { throw new CompanionOfflineException("Can't read connection.json: " + e.Message); }

                object p, t, imagesDir;
                int port = conn.TryGetValue("port", out p) ? Convert.ToInt32(p) : 0;
                string token = conn.TryGetValue("token", out t) ? t as string : null;
                // A missing, zero or negative port, or an empty token, counts as incomplete rather
                // than not running, so no EXE start is attempted.
                if (port <= 0 || string.IsNullOrEmpty(token))
                {
                    throw new CompanionOfflineException("connection.json is incomplete.");
                }
                if (conn.TryGetValue("imagesDir", out imagesDir))
                {
                    string dir = imagesDir as string;
                    if (dir != null && dir.Length > 0) _imagesDir = dir;
                }

                // The old client is disposed only after the new file parsed, so a bad file leaves
                // the previous connection in place.
                if (_http != null) _http.Dispose();
                var handler = new HttpClientHandler
                {
                    UseProxy = false,
                    AllowAutoRedirect = false
                };
                _http = new HttpClient(handler)
                {
                    BaseAddress = new Uri("http://127.0.0.1:" + port + "/"),
                    Timeout = _timeout
                };
                // Default header, so every request on this client carries the token read alongside
                // the port.
                _http.DefaultRequestHeaders.Add("X-PumpV-Token", token);
                return _http;
            }
        }

        public Task<UiResponse> GetAsync(string path)
        {
            return SendAsync(HttpMethod.Get, path, null);
        }

        public Task<UiResponse> PostAsync(string path, Dictionary<string, object> body)
        {
            return SendAsync(HttpMethod.Post, path, body);
        }

        private async Task<UiResponse> SendAsync(HttpMethod method, string path, Dictionary<string, object> body)
        {
            // Nothing answering: start the EXE, then try once more.
            try { return await SendOnceAsync(method, path, body).ConfigureAwait(false); }
            catch (CompanionNotRunningException) { }
            // Concurrent callers share one startup task, and the retry goes through the normal
            // path that reads the fresh connection.json.
            await EnsureStartedAsync().ConfigureAwait(false);
            return await SendOnceAsync(method, path, body).ConfigureAwait(false);
        }

        private async Task<UiResponse> SendOnceAsync(HttpMethod method, string path, Dictionary<string, object> body)
        {
            // Only /ui/ paths are sent; anything else fails before any connection is made.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("/ui/", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Refusing non-UI path: " + path);
            }
            HttpClient http = null;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The second attempt takes a client from a fresh read of connection.json, so a
                // refused connection or a 401 caused by a restarted companion is retried once with
                // the new port and token.
                http = Connect(http);
                // The leading slash is removed so the path resolves relative to BaseAddress.
                var req = new HttpRequestMessage(method, path.TrimStart('/'));
                if (method == HttpMethod.Post)
                {
                    // A POST with a null body still sends an empty JSON object.
                    string json = UiJson.Serialize(body ?? new Dictionary<string, object>());
                    req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }
                HttpResponseMessage res;
                try { res = await http.SendAsync(req).ConfigureAwait(false); }
                catch (TaskCanceledException) { throw new CompanionOfflineException("Companion timed out."); }
                catch (HttpRequestException)
                {
                    if (attempt == 0) continue;
                    // Two refused connections in a row are treated as not running, which makes
                    // SendAsync start the EXE.
                    throw new CompanionNotRunningException("Companion not reachable.");
                }

                using (res)
                {
                    // Our port can race with a companion restart that rewrites
                    // connection.json after our bridge already loaded it.
                    if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
                    {
                        continue;
                    }
                    string text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode)
                    {
                        throw new CompanionOfflineException("Companion error " + (int)res.StatusCode);
                    }
                    return UiJson.ParseResponse(text);
                }
            }
            // Reached after a 401 on both attempts.
            throw new CompanionNotRunningException("Companion not reachable.");
        }

        // One starter at a time; everyone else waits on the same startup.
        private Task EnsureStartedAsync()
        {
            lock (_lock)
            {
                // A finished start, including a failed one, is replaced, so a later request can
                // try starting again.
                if (_starting == null || _starting.IsCompleted)
                {
                    // Task.Run keeps the file checks and process start off the caller's thread.
                    _starting = Task.Run((Func<Task>)StartAsync);
                }
                return _starting;
            }
        }

        private async Task StartAsync()
        {
            if (!File.Exists(_exePath))
            {
                throw new CompanionOfflineException("Companion is missing. Reinstall PUMP.");
            }
            // The EXE's working directory and PUMPV_HOME point here, so it must exist before the
            // start.
            Directory.CreateDirectory(_dir);
            // A connection.json left over from the last run holds a port nobody
            // is listening on anymore: clear it so we wait for the new one.
            File.Delete(ConnectionFile);

            // Tie the EXE to our lifetime: exiting the game ends the process.
            var info = new ProcessStartInfo(_exePath, "start --parent-pid " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = _dir
            };
            info.EnvironmentVariables["PUMPV_HOME"] = _dir;

            using (Process process = Process.Start(info))
            {
                var waited = Stopwatch.StartNew();
                // The EXE writing connection.json is the only signal that it is ready; polling
                // every 100 ms for at most 30 seconds.
                while (!File.Exists(ConnectionFile))
                {
                    // An exit before the file appears fails at once instead of waiting out the
                    // timeout.
                    if (process.HasExited)
                    {
                        throw new CompanionOfflineException("Companion stopped. See companion.log.");
                    }
                    if (waited.Elapsed > StartTimeout)
                    {
                        throw new CompanionOfflineException("Companion took too long to start.");
                    }
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_http != null) _http.Dispose();
                _http = null;
            }
        }
    }
}

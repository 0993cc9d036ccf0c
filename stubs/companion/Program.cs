// Stand-in for pumpv-companion.exe, the real companion behind the app's screens, which cannot be had
// here. `start --parent-pid N` with PUMPV_HOME: writes connection.json (port, token, imagesDir)
// there, serves /ui/... on 127.0.0.1 to requests that carry the token, and exits with its parent.
// Its screens are computed from what it is sent: a small coin wallet.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Companion
{
    static class Program
    {
        const string Password = "rugr123";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Dictionary<string, double> Prices = new Dictionary<string, double> { { "PEPE", 0.0012 }, { "WIF", 0.0031 }, { "BONK", 0.0004 } };
        static readonly Dictionary<string, double> Holdings = new Dictionary<string, double>();
        static readonly Dictionary<string, int> Likes = new Dictionary<string, int>();
        static double _balance = 2.5;
        static string _note = "", _photo = "", _imagesDir;
        static bool _unlocked;
        static int _liveChecks;

        static int Main(string[] args)
        {
            int parent = args.Length >= 3 && args[0] == "start" && args[1] == "--parent-pid" ? int.Parse(args[2]) : -1;
            string home = Environment.GetEnvironmentVariable("PUMPV_HOME");
            if (parent < 0 || string.IsNullOrEmpty(home))
            {
                Console.Error.WriteLine("usage: PUMPV_HOME=DIR pumpv-companion.exe start --parent-pid N");
                return 2;
            }
            _imagesDir = Path.Combine(home, "images");
            Directory.CreateDirectory(_imagesDir);
            string token = Guid.NewGuid().ToString("N");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            File.WriteAllText(Path.Combine(home, "connection.json"),
                Json.Serialize(new Dictionary<string, object> { { "port", port }, { "token", token }, { "imagesDir", _imagesDir } }));
            Log(home, "listening on " + port);

            new Thread(() =>
            {
                // Ends with the game.
                while (true)
                {
                    try { using (Process.GetProcessById(parent)) { } }
                    catch (ArgumentException) { Environment.Exit(0); }
                    Thread.Sleep(500);
                }
            }) { IsBackground = true }.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Serve(context, token, home); }
                catch (Exception ex) { Log(home, ex.ToString()); }
                finally { context.Response.Close(); }
            }
        }

        static void Log(string home, string line)
        {
            File.AppendAllText(Path.Combine(home, "companion.log"), DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
        }

        static void Serve(HttpListenerContext context, string token, string home)
        {
            HttpListenerRequest request = context.Request;
            if (request.Headers["X-PumpV-Token"] != token) { context.Response.StatusCode = 401; return; }
            string path = request.Url.AbsolutePath;
            var body = new Dictionary<string, object>();
            if (request.HttpMethod == "POST")
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd()) ?? body;
            Log(home, request.HttpMethod + " " + path + " " + Json.Serialize(body));

            Dictionary<string, object> answer = request.HttpMethod == "POST" ? Post(path, body) : Get(path);
            if (answer == null) { context.Response.StatusCode = 404; return; }
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static Dictionary<string, object> Get(string path)
        {
            if (path == "/ui/live") _liveChecks++;
            var screen = Screen(path);
            return screen == null ? null : Answer("push", screen, null, null);
        }

        static Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            string from = Text(body, "from", "/ui/home");
            switch (path)
            {
                case "/ui/execute":
                    string mint = Text(body, "mint", "");
                    double sol = Convert.ToDouble(body.ContainsKey("sol") ? body["sol"] : 0);
                    if (!Prices.ContainsKey(mint) || sol <= 0 || sol > _balance)
                        return Answer("none", null, "Can't buy " + sol + " SOL of " + mint, "error");
                    _balance -= sol;
                    Holdings[mint] = (Holdings.ContainsKey(mint) ? Holdings[mint] : 0) + sol / Prices[mint];
                    return Answer("replace", Screen(from), "Bought " + sol + " SOL of " + mint, "success");
                case "/ui/like":
                    string liked = Text(body, "mint", "");
                    Likes[liked] = (Likes.ContainsKey(liked) ? Likes[liked] : 0) + 1;
                    return Answer("replace", Screen(from), null, null);
                case "/ui/note":
                    _note = Text(body, "note", "");
                    return Answer("replace", Screen(from), "Note saved", "success");
                case "/ui/unlock":
                    if (Text(body, "password", "") != Password) return Answer("none", null, "Wrong password", "error");
                    _unlocked = true;
                    return Answer("push", Screen("/ui/wallet"), "Wallet unlocked", "success");
                case "/ui/photo":
                    string name = Text(body, "photo", "");
                    string file = Path.Combine(_imagesDir, Path.GetFileName(name));
                    if (name.Length == 0 || !File.Exists(file) || !IsPng(file)) return Answer("none", null, "No photo named " + name, "error");
                    _photo = Path.GetFileName(name);
                    return Answer("replace", Screen(from), "Photo received: " + _photo, "success");
            }
            return null;
        }

        static bool IsPng(string file)
        {
            byte[] head = new byte[8];
            using (var stream = File.OpenRead(file)) stream.Read(head, 0, 8);
            return head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G';
        }

        static Dictionary<string, object> Screen(string path)
        {
            var rows = new List<object>();
            var screen = new Dictionary<string, object> { { "path", path }, { "rows", rows } };
            if (path == "/ui/home")
            {
                screen["header"] = "RUGR";
                screen["tab"] = true;
                // Two coins a line.
                foreach (string mint in new[] { "PEPE", "WIF" })
                    rows.Add(Row(mint + " " + Cap(mint), Open("/ui/coin/" + mint), Style("coin", "cols", 2, "span", 1, "symbol", mint, "marketCap", Cap(mint))));
                rows.Add(Row("Balance " + Sol(_balance), null, Style("value", "label", "Balance", "value", Sol(_balance))));
                rows.Add(Row("Buy 0.1 SOL of PEPE", Act("post", "/ui/execute", "body", new Dictionary<string, object> { { "mint", "PEPE" }, { "sol", 0.1 }, { "from", path } }), null));
                rows.Add(Row("Like PEPE (" + Count(Likes, "PEPE") + ")", Act("post", "/ui/like", "quiet", true, "body", new Dictionary<string, object> { { "mint", "PEPE" }, { "from", path } }), null));
                rows.Add(Row("Note: " + (_note.Length > 0 ? _note : "(none)"), Act("input", "/ui/note", "field", "note", "title", "Your note", "initial", _note, "maxLength", 40, "body", new Dictionary<string, object> { { "from", path } }), null));
                rows.Add(Row(_unlocked ? "Wallet unlocked" : "Unlock wallet", Act("secret", "/ui/unlock", "field", "password", "title", "Password", "hint", "The wallet's password", "maxLength", 16), null));
                rows.Add(Row(_photo.Length > 0 ? "Profile photo: " + _photo : "Take a profile photo", Act("photo", "/ui/photo", "field", "photo", "body", new Dictionary<string, object> { { "from", path } }),
                    _photo.Length > 0 ? Style("image", "image", _photo) : null));
                rows.Add(Row("Live price", Open("/ui/live"), null));
                rows.Add(Row("Wallet", Act("tab", "/ui/wallet"), null));
                rows.Add(Row("Refresh", Act("refresh", ""), null));
                rows.Add(Row("Close", Act("close", ""), null));
            }
            else if (path == "/ui/market")
            {
                screen["header"] = "Market";
                screen["tab"] = true;
                foreach (var coin in Prices)
                    rows.Add(Row(coin.Key + " " + Cap(coin.Key), Open("/ui/coin/" + coin.Key), Style("progress", "pct", Math.Min(100, Count(Likes, coin.Key) * 10 + 20), "label", coin.Key)));
            }
            else if (path == "/ui/wallet")
            {
                screen["header"] = "Wallet";
                screen["tab"] = true;
                rows.Add(Row(_unlocked ? "Unlocked" : "Locked", null, null));
                rows.Add(Row("SOL " + Sol(_balance), null, Style("value", "label", "SOL", "value", Sol(_balance))));
                foreach (var held in Holdings)
                    rows.Add(Row(held.Key + " " + held.Value.ToString("0"), Open("/ui/coin/" + held.Key), null));
            }
            else if (path.StartsWith("/ui/coin/") && Prices.ContainsKey(path.Substring(9)))
            {
                string mint = path.Substring(9);
                screen["header"] = mint;
                rows.Add(Row("Price " + Prices[mint].ToString("0.0000") + " SOL", null, Style("value", "label", "Price", "value", Prices[mint].ToString("0.0000"))));
                rows.Add(Row("Held " + (Holdings.ContainsKey(mint) ? Holdings[mint] : 0).ToString("0"), null, null));
                rows.Add(Row("Buy 0.1 SOL", Act("post", "/ui/execute", "body", new Dictionary<string, object> { { "mint", mint }, { "sol", 0.1 }, { "from", path } }), null));
                rows.Add(Row("Back", Act("back", ""), null));
                rows.Add(Row("Home", Act("home", ""), null));
            }
            else if (path == "/ui/live")
            {
                screen["header"] = "Live";
                screen["refreshMs"] = 1000;
                rows.Add(Row("Price check #" + _liveChecks, null, Style("loading")));
                rows.Add(Row("Back", Act("back", ""), null));
            }
            else return null;
            return screen;
        }

        static Dictionary<string, object> Answer(string nav, Dictionary<string, object> screen, string toast, string level)
        {
            var answer = new Dictionary<string, object> { { "nav", nav } };
            if (screen != null) answer["screen"] = screen;
            if (toast != null) answer["toast"] = new Dictionary<string, object> { { "text", toast }, { "level", level } };
            return answer;
        }

        static Dictionary<string, object> Row(string text, Dictionary<string, object> action, Dictionary<string, object> style)
        {
            var row = new Dictionary<string, object> { { "text", text }, { "enabled", action != null } };
            if (action != null) row["action"] = action;
            if (style != null) row["style"] = style;
            return row;
        }

        static Dictionary<string, object> Open(string path) { return Act("open", path); }

        static Dictionary<string, object> Act(string kind, string path, params object[] more)
        {
            return Pairs(more, new Dictionary<string, object> { { "kind", kind }, { "path", path } });
        }

        static Dictionary<string, object> Style(string kind, params object[] more)
        {
            return Pairs(more, new Dictionary<string, object> { { "kind", kind } });
        }

        static Dictionary<string, object> Pairs(object[] pairs, Dictionary<string, object> into)
        {
            for (int i = 0; i + 1 < pairs.Length; i += 2) into[(string)pairs[i]] = pairs[i + 1];
            return into;
        }

        static string Text(Dictionary<string, object> body, string key, string fallback)
        {
            object value;
            return body.TryGetValue(key, out value) && value is string ? (string)value : fallback;
        }

        static int Count(Dictionary<string, int> counts, string key) { return counts.ContainsKey(key) ? counts[key] : 0; }
        static string Cap(string mint) { return "$" + (Prices[mint] * 1e7 / 1000).ToString("0.0") + "K"; }
        static string Sol(double sol) { return sol.ToString("0.00") + " SOL"; }
    }
}

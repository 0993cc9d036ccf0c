/*
 * Exercises the PumpV pieces directly. UiJson turns loose companion JSON into UiResponse, clamping
 * or dropping bad values, and turns a screen back into the dictionary sent to the page. PhoneNav
 * moves a selection over rows laid out in column grids and skips rows with no action. PhoneTabs
 * steps between tab paths, and UiText.Clean shortens text. The last test serves HTTP on a free
 * local port, checks the token header, and shows CompanionClient re-reading its connection file
 * after a refusal.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PumpV;
using Xunit;

namespace Tests
{
    /// <summary>The rules PumpV's jobs rest on, in this process.</summary>
    public class PumpVRuleTests
    {
        [Fact]
        public void ResponsesParseWithTheirQuirksAndRoundTripToThePage()
        {
            // Each field here is off in some way: a fractional selection, enabled as a string, a
            // bare string row, pct 150, a number in modules, and a toast with no level.
            UiResponse r = UiJson.ParseResponse(@"{""screen"":{""path"":""/ui/x"",""selected"":2.5,""rows"":[
                {""text"":""a"",""enabled"":""true"",""action"":{""kind"":""input"",""maxLength"":500}},
                ""not a row"",
                {""text"":""b"",""enabled"":true,""style"":{""kind"":""progress"",""pct"":150,""cols"":2,""modules"":[""chart"",3]}},
                {""text"":""c"",""style"":{""kind"":""coin"",""pct"":40}}]},
                ""toast"":{""text"":""hi""}}");
            // Without a nav field the response navigates "none", and a toast without a level is
            // "info".
            Assert.Equal("none", r.Nav);
            Assert.Equal("info", r.ToastLevel);
            Assert.Equal(2, r.Screen.Selected);
            // 2.5 is truncated to 2, and the string row is dropped, leaving three.
            Assert.Equal(3, r.Screen.Rows.Count);
            // The string "true" does not count as enabled.
            Assert.False(r.Screen.Rows[0].Enabled);
            // maxLength 500 is capped at 200, and the input action gets a body though none was
            // sent.
            Assert.Equal(200, r.Screen.Rows[0].Action.MaxLength);
            Assert.NotNull(r.Screen.Rows[0].Action.Body);
            // 150 is clamped to 100, and the non-string module is dropped.
            Assert.Equal(100, r.Screen.Rows[1].Style.Pct);
            Assert.Equal(new[] { "chart" }, r.Screen.Rows[1].Style.Modules);
            // A pct on a row that is no progress row is not read.
            Assert.Equal(-1, r.Screen.Rows[2].Style.Pct);
            // The parsed screen, which has a path, can refresh, but a new empty UiScreen cannot.
            Assert.True(r.Screen.CanRefresh);
            Assert.False(new UiScreen().CanRefresh);

            // To the page: a row without an action is never enabled, and progress sends "pct".
            var page = UiJson.ForPage(r.Screen);
            var rows = (List<object>)page["rows"];
            Assert.False((bool)((Dictionary<string, object>)rows[0])["enabled"]);
            var style = (Dictionary<string, object>)((Dictionary<string, object>)rows[1])["style"];
            // The page gets pct as the double 100.0 and cols as the int 2. No span key is sent
            // when none was set.
            Assert.Equal(100.0, style["pct"]);
            Assert.Equal(2, style["cols"]);
            Assert.False(style.ContainsKey("span"));
            // Serializing the page form and parsing it again keeps the pct and the path.
            UiResponse again = UiJson.ParseResponse(UiJson.Serialize(new Dictionary<string, object> { { "nav", "push" }, { "screen", page } }));
            Assert.Equal(100, again.Screen.Rows[1].Style.Pct);
            Assert.Equal("/ui/x", again.Screen.Path);
        }

        [Fact]
        public void NavigationCrossesGridsAndSkipsDisabledRows()
        {
            var screen = new UiScreen();
            screen.Rows.Add(Row("A", 2, 1));
            screen.Rows.Add(Row("B", 2, 1));
            screen.Rows.Add(new UiRow { Text = "C (no action)" });
            screen.Rows.Add(Row("D", 0, 0));
            screen.Rows.Add(Row("E", 3, 2));
            screen.Rows.Add(Row("F", 3, 1));

            // A and B share a two-column line, so Right goes from A to B. From B, at the line's
            // end, Right stays put.
            Assert.Equal(1, PhoneNav.Move(screen, 0, 1, 0));
            Assert.Equal(1, PhoneNav.Move(screen, 1, 1, 0));
            // Down from B skips C, which has no action, and lands on D. Down from D reaches E.
            Assert.Equal(3, PhoneNav.Move(screen, 1, 0, 1));
            Assert.Equal(4, PhoneNav.Move(screen, 3, 0, 1));
            // E and F share a three-column line, where E spans 2. Right from E reaches F, and Up
            // from F skips C back to D.
            Assert.Equal(5, PhoneNav.Move(screen, 4, 1, 0));
            Assert.Equal(3, PhoneNav.Move(screen, 5, 0, -1));
            Assert.Equal(0, PhoneNav.Move(screen, 0, 0, -1));
            // Settle moves an unselectable index 2 on to 3. An index of 9, past the end, falls
            // back to the last row, 5.
            Assert.Equal(3, PhoneNav.Settle(screen, 2));
            Assert.Equal(5, PhoneNav.Settle(screen, 9));

            // A refresh that moved the player's row keeps them on it.
            var refreshed = new UiScreen();
            refreshed.Rows.Add(new UiRow { Text = "new" });
            foreach (UiRow row in screen.Rows) refreshed.Rows.Add(row);
            // KeepPlace finds D, the same object, at index 4 once a row is inserted at the front.
            Assert.Equal(4, PhoneNav.KeepPlace(screen, 3, refreshed));

            // Next steps only between tab roots. Going back from home, going on from wallet, and
            // going anywhere from a coin path all give null.
            Assert.Equal("/ui/market", PhoneTabs.Next("/ui/home", 1));
            Assert.Null(PhoneTabs.Next("/ui/home", -1));
            Assert.Null(PhoneTabs.Next("/ui/wallet", 1));
            Assert.Null(PhoneTabs.Next("/ui/coin/PEPE", 1));
            // ~ becomes -, the newline becomes a space, and the result is cut to 9 characters:
            // "-r-Hi there" gives "-r-Hi the".
            Assert.Equal("-r-Hi the", UiText.Clean("~r~Hi\nthere", 9));
        }

        /// <summary>
        /// Builds an enabled row that opens /ui/ plus its text, with the given grid columns and
        /// span.
        /// </summary>
        static UiRow Row(string text, int cols, int span)
        {
            return new UiRow { Text = text, Enabled = true, Action = new UiAction { Kind = "open", Path = "/ui/" + text }, Style = new UiStyle { Cols = cols, Span = span } };
        }

        [Fact]
        public void RefusedTokenIsRetriedWithTheRewrittenConnectionFile()
        {
            string dir = Repo.Temp("pumpv");
            // Binding port 0 picks a free port, which is released so HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var seen = new List<string>();
            string accepted = "first";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The server answers 200 only to the accepted token and 401 to any other. It always
            // echoes the token as the screen header, and its thread ends when GetContext throws
            // after Stop.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (HttpListenerException) { return; }
                    string token = context.Request.Headers["X-PumpV-Token"];
                    lock (seen) seen.Add(token);
                    context.Response.StatusCode = token == accepted ? 200 : 401;
                    byte[] body = System.Text.Encoding.UTF8.GetBytes("{\"nav\":\"push\",\"screen\":{\"path\":\"/ui/home\",\"header\":\"" + token + "\"}}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();

            // The companion exe does not exist, so the client can only use the connection file
            // written by hand.
            using (var client = new CompanionClient(dir, Path.Combine(dir, "missing.exe"), 10))
            {
                File.WriteAllText(client.ConnectionFile, "{\"port\":" + port + ",\"token\":\"first\"}");
                Assert.Equal("first", client.GetAsync("/ui/home").Result.Screen.Header);
                // The companion restarted with a new token and rewrote the file.
                accepted = "second";
                File.WriteAllText(client.ConnectionFile, "{\"port\":" + port + ",\"token\":\"second\"}");
                Assert.Equal("second", client.GetAsync("/ui/home").Result.Screen.Header);
            }
            listener.Stop();
            Assert.Equal(new[] { "first", "first", "second" }, seen);
        }
    }
}

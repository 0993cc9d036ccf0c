/*
 * Checks the PumpPhone window program, its HTML page and PumpV's use of them. The window is
 * started under mono, view JSON lines go to its standard input, and the test then reads
 * posted-messages.jsonl, the record of what it handed to the page. The page is loaded in headless
 * Chromium with a scripted message channel, and the printed DOM is searched for the drawn rows.
 * Through a RugrSession with the window on, the last test counts the posted views and kills the
 * window process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>PumpPhone's jobs: the window program, its page, and PumpV handing it the views.</summary>
    public class PumpPhoneTests
    {
        /// <summary>
        /// A view with the second row (WIF) selected. It holds two coin rows of two columns, a
        /// disabled value row and a 40% progress row.
        /// </summary>
        const string View = "{\"type\":\"view\",\"selected\":1,\"back\":\"Back\",\"depth\":2,\"screen\":{\"header\":\"PEPE\",\"path\":\"/ui/home\",\"tab\":true,\"rows\":["
            + "{\"text\":\"PEPE $12K\",\"icon\":0,\"enabled\":true,\"style\":{\"kind\":\"coin\",\"cols\":2}},"
            + "{\"text\":\"WIF $31K\",\"icon\":0,\"enabled\":true,\"style\":{\"kind\":\"coin\",\"cols\":2}},"
            + "{\"text\":\"Balance\",\"icon\":0,\"enabled\":false,\"style\":{\"kind\":\"value\",\"label\":\"Balance\",\"value\":\"2.50 SOL\"}},"
            + "{\"text\":\"Curve\",\"icon\":0,\"enabled\":true,\"style\":{\"kind\":\"progress\",\"pct\":40}}]}}";

        [Fact]
        public void WindowPassesWhatItIsSentToThePageInOrderAndEndsWithItsInput()
        {
            string local = Repo.Temp("local");
            // Passes this test process's id as the game pid, and an images folder.
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo.Root, "build", "game", "PumpPhone", "PumpPhone.exe") + "\" --game-pid "
                + Process.GetCurrentProcess().Id + " --images \"" + Repo.Temp("images") + "\"")
            { UseShellExecute = false, RedirectStandardInput = true };
            // Moves XDG_DATA_HOME into a temp folder so posted-messages.jsonl lands where the test
            // can read it.
            info.EnvironmentVariables["XDG_DATA_HOME"] = local;
            string posted = Path.Combine(local, "PumpV", "phone-webview", "posted-messages.jsonl");
            using (Process phone = Process.Start(info))
            {
                var input = new StreamWriter(phone.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                // Sent at once: the page takes it when it has loaded.
                input.WriteLine(View);
                // Polls up to 100 × 100 ms = 10 s for the first posted line, which only appears
                // once the page has loaded.
                for (int i = 0; i < 100 && !File.Exists(posted); i++) Thread.Sleep(100);
                string[] rest = { "{\"type\":\"show\"}", "{\"type\":\"clock\",\"time\":\"12:34\"}", "{\"type\":\"toast\",\"text\":\"Bought\",\"level\":\"success\"}", "{\"type\":\"hide\"}" };
                foreach (string line in rest) input.WriteLine(line);
                // Closing standard input ends the program's input, and it must exit within 20 s.
                input.Close();
                Assert.True(phone.WaitForExit(20000));
                // The file holds every line sent, in the order sent, with nothing added.
                Assert.Equal(new[] { View }.Concat(rest), File.ReadAllLines(posted));
            }
        }

        [Fact]
        public void PageDrawsTheViewItIsSent()
        {
            // The page in Chromium, with a stand-in for the web view's message channel.
            string page = File.ReadAllText(Path.Combine(Repo.Root, "PumpPhone", "phone.html"))
                .Replace("<head>", "<head><script>window.chrome={webview:{l:[],addEventListener:function(t,f){this.l.push(f);}}};</script>")
                .Replace("</body>", "<script>window.chrome.webview.l.forEach(function(f){f({data:" + View + "});});</script></body>");
            // Written to a temp file so Chromium can load it through a file URI.
            string file = Path.Combine(Repo.Temp("page"), "phone.html");
            File.WriteAllText(file, page);
            // --dump-dom prints the page's DOM after load, and this is all the test reads.
            var info = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking "
                + "--disable-component-update --disable-sync --user-data-dir=\"" + Repo.Temp("chromium") + "\" --dump-dom \"" + new Uri(file).AbsoluteUri + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            string dom;
            using (Process chromium = Process.Start(info))
            {
                // Standard error is drained in the background, so Chromium cannot stall on a full
                // pipe while standard output is read to its end.
                chromium.ErrorDataReceived += (s, e) => { };
                chromium.BeginErrorReadLine();
                dom = chromium.StandardOutput.ReadToEnd();
                chromium.WaitForExit();
            }
            Assert.Contains("<div id=\"header\">PEPE</div>", dom);
            // A coin row with cols 2 is drawn spanning 30 grid columns.
            Assert.Contains("<div class=\"row coin\" style=\"grid-column: span 30;\"><div class=\"text\">PEPE $12K</div></div>", dom);
            // The selected row carries the sel class.
            Assert.Contains("<div class=\"row sel coin\" style=\"grid-column: span 30;\"><div class=\"text\">WIF $31K</div></div>", dom);
            // The disabled value row carries off and splits into label and value spans.
            Assert.Contains("<div class=\"row off value\"><span class=\"label\">Balance</span><span class=\"value\">2.50 SOL</span></div>", dom);
            // Progress at 40 becomes the inner bar's width.
            Assert.Contains("<div style=\"width: 40%;\"></div>", dom);
            Assert.Contains("<span id=\"back\">Back</span>", dom);
        }

        [Fact]
        public void PumpVSendsOnlyWhatChangedAndFallsBackWhenTheWindowIsGone()
        {
            using (var rugr = new RugrSession(phoneWindow: true))
            {
                string opened = rugr.Open();
                // The window stands in for the panel, so nothing is drawn in the game.
                Assert.DoesNotContain("text 0.824,0.171: RUGR", opened);
                // Posted reads the lines the window has handed to its page so far.
                string[] posted = rugr.Posted();
                Assert.Contains(posted, line => line.StartsWith("{\"type\":\"view\"") && line.Contains("\"Buy 0.1 SOL of PEPE\""));
                int views = posted.Count(line => line.StartsWith("{\"type\":\"view\""));
                rugr.Host.Do("frames 60");
                // Sixty idle frames post no new view, because nothing changed.
                Assert.Equal(views, rugr.Posted().Count(line => line.StartsWith("{\"type\":\"view\"")));
                rugr.Press("PhoneDown");
                rugr.Host.Do("frames 10");
                // One move posts exactly one new view.
                Assert.Equal(views + 1, rugr.Posted().Count(line => line.StartsWith("{\"type\":\"view\"")));

                // Once the window process is killed, the in-game panel must come back within 100
                // frames.
                PumpVTests.Signal("KILL", rugr.ProcessOf("PumpPhone.exe"));
                rugr.Host.Until("text 0.824,0.171: RUGR", 100);
            }
        }
    }
}

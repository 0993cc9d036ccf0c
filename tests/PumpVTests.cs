using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PumpV;
using Xunit;

namespace Tests
{
    /// <summary>PumpV's jobs, through PumpVScript in the stand-in host against the stand-in companion.</summary>
    public class PumpVTests
    {
        [Fact]
        public void OpeningStartsTheCompanionAndShowsHome()
        {
            using (var rugr = new RugrSession())
            {
                string opened = rugr.Open();
                // The first draw shows a Connecting row, before the companion's home screen
                // replaces it.
                Assert.Contains("phone SET_DATA_SLOT 13 0 0 \"Connecting...\"", opened);
                Assert.Contains("phone SET_DATA_SLOT 13 3 0 \"Buy 0.1 SOL of PEPE\"", opened);
                // The started companion writes connection.json into the session's data folder.
                Assert.True(File.Exists(Path.Combine(rugr.Data, "connection.json")));
            }
        }

        [Fact]
        public void MissingCompanionGivesTheRetryScreen()
        {
            // The setup callback gets the game folder and deletes the companion before the session
            // starts.
            using (var rugr = new RugrSession(game => File.Delete(Path.Combine(game, "scripts", "PumpV", "pumpv-companion.exe"))))
            {
                // Opens the app by hand, grid first (state 6, slot 19, state 7), then waits for
                // the Retry row.
                string said = rugr.Host.Do("global 104 1", "global 100 6", "frames 1", "global 106 19", "global 100 7") + rugr.Host.Until("\"Retry\"");
                Assert.Contains("notification: ~r~RUGR:~s~ Companion is missing. Reinstall PUMP.", said);
                Assert.Contains("phone SET_DATA_SLOT 13 0 0 \"Can't reach the companion\"", said);
                Assert.Contains("phone DISPLAY_VIEW 13 2", said);
            }
        }

        [Fact]
        public void CompanionThatStopsSaysSo()
        {
            // A program that exits at once stands where the companion should.
            using (var rugr = new RugrSession(game => LibraryTests.Compile(Path.Combine(game, "scripts", "PumpV", "pumpv-companion.exe"),
                "static class P { static int Main() { return 1; } }")))
            {
                string said = rugr.Host.Do("global 104 1", "global 100 6", "frames 1", "global 106 19", "global 100 7") + rugr.Host.Until("\"Retry\"");
                Assert.Contains("Companion stopped. See companion.log.", said);
            }
        }

        [Fact]
        public void NavigationOpensPostsSwitchesTabsAndGoesBack()
        {
            using (var rugr = new RugrSession())
            {
                rugr.Open();
                // PEPE and WIF stand side by side: Right moves across, Select opens the coin.
                rugr.Press("PhoneRight");
                // PEPE and WIF share a grid line, so Right from PEPE highlights WIF.
                Assert.Contains("phone SET_HEADER \"WIF\"", rugr.Press("PhoneSelect") + rugr.Host.Until("SET_HEADER \"WIF\""));
                // Back returns to home on the row it left.
                Assert.Contains("phone DISPLAY_VIEW 13 1", rugr.Press("PhoneCancel") + rugr.Host.Do("frames 5"));

                // A post shows "Sending..." and lands with its toast; a quiet post shows no loading row.
                rugr.Press("PhoneLeft");
                rugr.Press("PhoneDown");
                string post = rugr.Press("PhoneSelect") + rugr.Host.Until("Bought");
                Assert.Contains("phone SET_DATA_SLOT 13 0 0 \"Sending...\"", post);
                Assert.Contains("notification: ~g~RUGR:~s~ Bought 0.1 SOL of PEPE", post);
                Assert.Contains("\"Balance 2.40 SOL\"", post);
                rugr.Press("PhoneDown", 2);
                string quiet = rugr.Press("PhoneSelect") + rugr.Host.Until("Like PEPE (1)");
                // The later post is one that shows no loading row while it is in flight.
                Assert.DoesNotContain("Working...", quiet);

                // Q / E step through the tabs, and not past the last; the pad's shoulder buttons too.
                Assert.Contains("SET_HEADER \"Market\"", rugr.Host.Do("key E", "frames 1") + rugr.Host.Until("SET_HEADER \"Market\""));
                Assert.Contains("SET_HEADER \"Wallet\"", rugr.Host.Do("key E", "frames 1") + rugr.Host.Until("SET_HEADER \"Wallet\""));
                // A third E from Wallet draws no header, because Wallet is the last tab.
                Assert.DoesNotContain("SET_HEADER", rugr.Host.Do("key E", "frames 10"));
                rugr.Host.Do("input pad");
                // In pad mode the left shoulder button steps one tab back.
                Assert.Contains("SET_HEADER \"Market\"", rugr.Press("FrontendLb") + rugr.Host.Until("SET_HEADER \"Market\""));
                // Back at a tab's root goes home.
                Assert.Contains("SET_HEADER \"RUGR\"", rugr.Press("PhoneCancel") + rugr.Host.Until("SET_HEADER \"RUGR\""));
                // Keyboard input is restored for the remaining presses.
                rugr.Host.Do("input keyboard", "frames 5");

                // A coin's Home row; then Refresh; then the live screen refreshes itself.
                rugr.Press("PhoneSelect");
                rugr.Host.Until("SET_HEADER \"PEPE\"");
                rugr.Press("PhoneDown", 2);
                // The coin screen's home row returns to RUGR; the Close row shows home is drawn.
                Assert.Contains("SET_HEADER \"RUGR\"", rugr.Press("PhoneSelect") + rugr.Host.Until("\"Close\""));
                rugr.Host.Do("frames 5");
                rugr.Press("PhoneDown", 8);
                // Refresh reloads the screen and shows Loading while it waits.
                Assert.Contains("\"Loading...\"", rugr.Press("PhoneSelect") + rugr.Host.Until("\"Close\""));
                rugr.Host.Do("frames 5");
                rugr.Press("PhoneDown", 6);
                rugr.Press("PhoneSelect");
                rugr.Host.Until("Price check #1");
                // The live screen reloads itself, with the next price check due within 60 frames.
                rugr.Host.Until("Price check #2", 60);

                // Back to home, then its Close row closes the app back to the grid.
                rugr.Press("PhoneCancel");
                rugr.Host.Until("\"Close\"");
                rugr.Host.Do("frames 5");
                rugr.Press("PhoneDown", 3);
                rugr.Press("PhoneSelect");
                rugr.Host.Do("frames 3");
                // Close leaves the app and returns the phone to the grid, state 6.
                Assert.Equal("global 100 = 6", rugr.Host.Do("global 100").Split('\n')[0]);
            }
        }

        [Fact]
        public void TextGoesInThroughTheKeyboard()
        {
            using (var rugr = new RugrSession())
            {
                rugr.Open();
                rugr.Press("PhoneDown", 3);
                string keyboard = rugr.Press("PhoneSelect") + rugr.Host.Do("frames 2");
                // The note row opens the game keyboard with empty text and a 41-character limit.
                Assert.Contains("keyboard: \"\" up to 41", keyboard);
                Assert.Contains("help: Your note", keyboard);
                string saved = rugr.Host.Do("type hello there", "frames 1") + rugr.Host.Until("Note saved");
                Assert.Contains("\"Note: hello there\"", saved + rugr.Host.Do("frames 2"));
            }
        }

        [Fact]
        public void PasswordIsTypedKeyByKey()
        {
            using (var rugr = new RugrSession())
            {
                rugr.Open();
                rugr.Press("PhoneDown", 4);
                rugr.Press("PhoneSelect");
                // Enter on nothing does nothing; letters show as stars; more than 16 are dropped.
                rugr.Host.Do("frames 15", "key Return", "frames 2");
                Assert.DoesNotContain("Working...", rugr.Host.Do("frames 2"));
                string typed = rugr.Host.Do("key R", "key U", "key G", "key R", "key D1", "key D2", "key D3", "frames 1");
                // Seven keys show as seven stars.
                Assert.Contains("help: Password: ******* (Enter / Esc)", typed);
                Assert.Contains("wallet unlocked", (rugr.Host.Do("key Return", "frames 1") + rugr.Host.Until("Wallet unlocked")).ToLowerInvariant());

                rugr.Host.Do("frames 20");
                rugr.Press("PhoneCancel");
                rugr.Host.Until("\"Close\"");
                // Back on home, the highlight is still on the password row.
                rugr.Host.Do("frames 20");
                rugr.Press("PhoneSelect");
                rugr.Host.Do("frames 15");
                // Twenty shifted keys leave only 16 stars, and that wrong password is refused.
                for (int i = 0; i < 20; i++) rugr.Host.Do("key A shift");
                Assert.Contains("help: Password: " + new string('*', 16) + " (Enter / Esc)", rugr.Host.Do("frames 1"));
                Assert.Contains("Wrong password", rugr.Host.Do("key Return", "frames 1") + rugr.Host.Until("Wrong password"));
            }
        }

        [Fact]
        public void PhotoIsTakenSquareAndPostedOrCancelled()
        {
            using (var rugr = new RugrSession())
            {
                rugr.Open();
                rugr.Press("PhoneDown", 5);
                // The photo row opens the camera movie, and Escape leaves it without posting.
                Assert.Contains("movie camera_gallery", rugr.Press("PhoneSelect") + rugr.Host.Do("frames 5"));
                Assert.DoesNotContain("Photo received", rugr.Host.Do("key Escape", "frames 5"));

                rugr.Host.Do("frames 20");
                rugr.Press("PhoneSelect");
                rugr.Host.Do("frames 15");
                // F10 takes the photo, and the file name is read from the Photo received
                // notification.
                string sent = rugr.Host.Do("key F10", "frames 5") + rugr.Host.Until("Photo received");
                string name = System.Text.RegularExpressions.Regex.Match(sent, "Photo received: (photo-[^ \n]+\\.png)").Groups[1].Value;
                using (var photo = new Bitmap(Path.Combine(rugr.Data, "images", name)))
                {
                    // The saved photo is square, 512 × 512.
                    Assert.Equal(new Size(512, 512), photo.Size);
                }
            }
        }

        [Fact]
        public void ScreenshotGoesToAFileAndTheClipboard()
        {
            using (var rugr = new RugrSession())
            {
                rugr.Open();
                Assert.Contains("Screenshot copied. Paste it anywhere.", rugr.Host.Do("key P", "frames 1") + rugr.Host.Until("Screenshot copied", 200));
                // Exactly one screenshot file is written.
                Assert.Single(Directory.GetFiles(Path.Combine(rugr.Data, "screenshots"), "screenshot-*.png"));
            }
        }

        [Fact]
        public void PanelIsDrawnInTheGameWithoutAWindow()
        {
            using (var rugr = new RugrSession())
            {
                string opened = rugr.Open();
                // Without the window, the panel is drawn in the game as text at fixed screen
                // positions.
                Assert.Contains("text 0.824,0.171: RUGR", opened);
                Assert.Contains(": Buy 0.1 SOL of PEPE", opened);
                Assert.Contains("2.50 SOL", opened);
            }
        }

        [Fact]
        public void StaleResponseIsDroppedAfterBackingOut()
        {
            using (var rugr = new RugrSession())
            {
                rugr.Open();
                // The companion is held while the tab loads; Back abandons the load.
                int companion = rugr.ProcessOf("pumpv-companion.exe");
                // SIGSTOP holds the companion, so the Market tab stays on Loading. Back leaves it,
                // and after SIGCONT the late answer must not draw Market.
                Signal("STOP", companion);
                Assert.Contains("\"Loading...\"", rugr.Host.Do("key E", "frames 2"));
                rugr.Press("PhoneCancel");
                Signal("CONT", companion);
                Assert.DoesNotContain("SET_HEADER \"Market\"", rugr.Host.Do("frames 60"));
            }
        }

        internal static void Signal(string signal, int pid)
        {
            // Runs kill with the signal name and waits for it to finish.
            Process.Start("kill", "-" + signal + " " + pid).WaitForExit();
        }
    }
}

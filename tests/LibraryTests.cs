/*
 * Drives the library two ways. LibraryTests starts the example script in a GameSession and sends
 * it text commands through Do: keys, control presses, global writes and frame counts. Do returns
 * the host's output, and Until keeps running frames until a given text appears or its frame limit
 * runs out. Every test checks what the phone draws and what the example script prints.
 * LibraryRuleTests calls appHome and appContacts directly in this process, writing the phone
 * globals and advancing GameState.GameTime by hand. The helper Compile builds small assemblies
 * that the PumpV tests also use.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Text.RegularExpressions;
using GTA.Native;
using iFruitJailbreak;
using Microsoft.CSharp;
using SHVDN;
using Xunit;

namespace Tests
{
    /// <summary>The library's jobs, through the example script in the stand-in host.</summary>
    public class LibraryTests
    {
        /// <summary>
        /// The example script's Debug build under the repository root. Each test passes it to
        /// GameSession.Folder and works in the folder that call returns.
        /// </summary>
        static readonly string Example = Path.Combine(Repo.Root, "iFruitJailbreak", "example", "bin", "Debug");

        [Fact]
        public void AppSitsOnTheGridOpensItsMenuAndChanges()
        {
            using (var game = new GameSession(GameSession.Folder(Example)))
            {
                // F5 makes the example register its two apps. The first one takes slot 19 and the
                // second takes 18, the same first slot that the rule test below asserts.
                Assert.Contains("apps in slots 19 and 18", game.Do("key F5", "frames 1"));
                // F11 prints the app-slot table as index=state, so both registered slots read
                // OURS.
                Assert.Contains("0=OURS(19)  1=OURS(18)  2=free", game.Do("key F11", "frames 1"));

                // The grid shows: both icons are drawn into their cells with their names.
                string grid = game.Do("global 104 1", "global 100 6", "frames 1");
                // Maps goes into grid cell 0 with icon 42 and Notes into cell 1 with icon 43.
                // Global 100 is the phone state (PhoneState in the rule test), and 6 is the grid.
                Assert.Contains("phone SET_DATA_SLOT 1 0 42 0 \"Maps\" 255", grid);
                Assert.Contains("phone SET_DATA_SLOT 1 1 43 0 \"Notes\" 255", grid);

                // The player picks Maps: its menu opens, is drawn once the phone movie is there, and
                // each row changes the app.
                Assert.Contains("Maps opened", game.Do("global 104 0", "global 106 19", "global 100 7", "frames 2"));
                string menu = game.Do("global 104 1", "frames 1");
                // The menu lives in view 13. Its second row is the move entry, so the rename entry
                // is row 0 and is highlighted first.
                Assert.Contains("phone SET_DATA_SLOT 13 1 0 \"Move to cell 8\"", menu);
                Assert.Contains("phone SET_HEADER \"Maps\"", menu);
                // Select acts on the highlighted first row.
                Assert.Contains("did Rename to Atlas", game.Do("control PhoneSelect", "frames 2"));
                // Each PhoneDown needs a frame before Select, so the highlight has moved before
                // the row is chosen.
                Assert.Contains("did Move to cell 8", game.Do("control PhoneDown", "frames 1", "control PhoneSelect", "frames 2"));
                Assert.Contains("did Hide Notes", game.Do("control PhoneDown", "frames 1", "control PhoneSelect", "frames 2"));
                // After the move and the hide, slot 19 sits in cell 8 and slot 18 no longer shows
                // in the table.
                Assert.Contains("0=free  1=free  2=free  3=free  4=free  5=free  6=free  7=free  8=OURS(19)", game.Do("key F11", "frames 1"));

                // Back closes the menu to the grid, where the renamed app is drawn in its new cell.
                string back = game.Do("control PhoneCancel", "frames 2");
                Assert.Contains("phone SET_DATA_SLOT 1 8 42 0 \"Atlas\" 255", back);
                // Do returns several lines of output; only the first holds the value of the global
                // that was read.
                Assert.Equal("global 100 = 6", game.Do("global 100").Split('\n')[0]);
            }
        }

        [Fact]
        public void DialledNumberRingsThenConnects()
        {
            using (var game = new GameSession(GameSession.Folder(Example)))
            {
                // Writing 10 to the state asks the phone to call callee 144, with the number typed
                // into global 8101. F6 has the example set up the number first.
                game.Do("key F6", "global 104 1", "global 8101 \"555-0100\"", "global 101 144", "global 100 10");
                string dial = game.Do("frames 1");
                Assert.Contains("phone SET_DATA_SLOT 4 0 3 \"Pizza\" \"CHAR_DEFAULT\" \"Dialing...\" \"Pizza\"", dial);
                Assert.Contains("dialing Pizza", dial);
                // Once dialling starts, the library moves the phone to state 9, its call screen.
                Assert.Equal("global 100 = 9", game.Do("global 100").Split('\n')[0]);
                // 4000 ms of ringing at 33 ms a frame.
                Assert.DoesNotContain("Connected", game.Do("frames 115"));
                string connect = game.Until("Pizza answered", 20);
                Assert.Contains("\"Connected\"", connect);
            }
        }

        [Fact]
        public void ContactsRealThenVirtualAreCalledFromTheList()
        {
            using (var game = new GameSession(GameSession.Folder(Example)))
            {
                // Pool 162-169 less reserved 165: five real contacts, the last free slot becomes the
                // proxy, and the rest are virtual.
                Assert.Contains("contacts 169 168 167 166 164 163 65536 65537 65538", game.Do("key F7", "frames 1"));

                // Callee 169 is the first real contact, Friend 1.
                game.Do("global 104 1", "global 101 169", "global 100 10");
                Assert.Contains("\"Friend 1\" \"CHAR_DEFAULT\" \"Dialing...\"", game.Do("frames 1"));
                game.Until("Friend 1 answered", 200);
                // Writing 3 to the state leaves the call, the same value EndCall leaves in the
                // rule test.
                game.Do("global 100 3", "frames 1");

                // The contact list is up: the virtual contacts are drawn into free rows, and the row
                // the player picks is dialled through the proxy slot.
                game.Do("thread appcontacts 1", "global 124 176", "global 115 145", "global 100 7", "frames 1");
                // Until waits up to 30 frames for view 2, the contact list, and returns everything
                // drawn on the way.
                string rows = game.Until("phone DISPLAY_VIEW 2", 30);
                Assert.Contains("phone SET_DATA_SLOT 2 0 0 \"Friend 7\" \"Friend 7\" \"CHAR_DEFAULT\"", rows);
                Assert.Contains("phone SET_DATA_SLOT 2 1 0 \"Friend 8\"", rows);
                // Row 1 is Friend 8. The three frames let the selection settle before Select.
                game.Do("select 1", "frames 3", "control PhoneSelect");
                Assert.Contains("\"Friend 8\" \"CHAR_DEFAULT\" \"Dialing...\" \"Friend 8\"", game.Do("frames 1"));
                // The callee written for a virtual contact is slot 162, the proxy slot, and not
                // the contact's own id.
                Assert.Equal("global 101 = 162", game.Do("global 101").Split('\n')[0]);
                game.Until("Friend 8 answered", 200);
            }
        }

        [Fact]
        public void IncomingCallIsAnsweredDeclinedOrMissed()
        {
            using (var game = new GameSession(GameSession.Folder(Example)))
            {
                // F8 starts Lamar's incoming call, which puts the phone in state 4.
                Assert.Contains("Lamar is calling", game.Do("key F8", "frames 1"));
                Assert.Equal("global 100 = 4", game.Do("global 100").Split('\n')[0]);
                // Global 111 carries the player's answer to the incoming call: 2 answers here and
                // 3 declines below.
                string answered = game.Do("global 104 1", "global 111 2", "frames 1");
                Assert.Contains("answered Lamar", answered);
                Assert.Contains("\"Lamar\" \"CHAR_LAMAR\" \"Connected\" \"Lamar\"", answered);
                // Resets the state to 0 so the next F8 starts a fresh incoming call.
                game.Do("global 100 0", "frames 1");

                Assert.Contains("Lamar is calling", game.Do("key F8", "frames 1"));
                Assert.Contains("declined Lamar", game.Do("global 111 3", "frames 1"));
                // A declined call leaves the phone in state 3.
                Assert.Equal("global 100 = 3", game.Do("global 100").Split('\n')[0]);

                game.Do("global 100 0", "frames 1");
                Assert.Contains("Lamar is calling", game.Do("key F8", "frames 1"));
                // Nothing is missed after 440 frames (about 14.5 s at 33 ms a frame). The miss
                // must come within 30 frames more.
                Assert.DoesNotContain("missed Lamar", game.Do("frames 440"));
                game.Until("missed Lamar", 30);
            }
        }

        [Fact]
        public void LongTextLandsInAMessageSlotUntilNoneIsFree()
        {
            using (var game = new GameSession(GameSession.Folder(Example)))
            {
                // F9 puts the long text into the first free message slot, which here is 0.
                Assert.Contains("long text in slot 0", game.Do("key F9", "frames 1"));
                // The slot is marked unread (TextMessageArray 8200, size 10, status field 8).
                Assert.Equal("global 8209 = 1", game.Do("global 8209").Split('\n')[0]);
                Assert.Contains("long text in slot 1", game.Do("key F9", "frames 1"));
                // Fills slots 2 and 3, so the fifth F9 finds every slot taken.
                game.Do("key F9", "frames 1", "key F9", "frames 1");
                Assert.Contains("no free message slot", game.Do("key F9", "frames 1"));
            }
        }

        [Fact]
        public void DatabaseIsDownloadedCachedAndChecked()
        {
            string folder = GameSession.Folder(Example);
            // A file URI to a temp folder that is never created, so any download from it fails.
            string nowhere = new Uri(Path.Combine(Path.GetTempPath(), "no-globals-here")).AbsoluteUri;
            using (var game = new GameSession(folder))
            {
                // The first start downloads the database from the default base and writes the
                // ifruit_globals cache into the game folder.
                Assert.Contains("page 1:", game.Do("key F11", "frames 1"));
            }
            // The cache records the game version it was written for.
            Assert.Contains("version=1.70", File.ReadAllText(Path.Combine(folder, "ifruit_globals")));

            // The second start reads the cache, with the download out of reach.
            using (var game = new GameSession(folder, nowhere))
            {
                Assert.Contains("page 1:", game.Do("key F11", "frames 1"));
            }

            // A cache of another schema is not used; the failed download is said, and nothing crashes.
            File.WriteAllText(Path.Combine(folder, "ifruit_globals"), File.ReadAllText(Path.Combine(folder, "ifruit_globals")).Replace("dbschema=6", "dbschema=5"));
            using (var game = new GameSession(folder, nowhere))
            {
                string said = game.Do("key F11", "frames 3");
                Assert.Contains("feed: iFruit Jailbreak: failed to download the global-index database", said);
                Assert.DoesNotContain("page 1:", said);
                // The script keeps running: no "aborted" line appears, only the feed message.
                Assert.DoesNotContain("aborted", said);
            }

            // A database without a section for this version.
            string other = Repo.Temp("globals");
            // Copies the stub database with its only section renamed from 1.70 to 1.69, then
            // serves it from a temp folder as a file URI.
            File.WriteAllText(Path.Combine(other, "ifruit_globals.ini"), File.ReadAllText(Path.Combine(Repo.Root, "stubs", "globals", "ifruit_globals.ini")).Replace("[1.70]", "[1.69]"));
            using (var game = new GameSession(GameSession.Folder(Example), new Uri(other).AbsoluteUri))
            {
                // The host reports version 1.70 (Legacy), and the copied database has no section
                // for it.
                Assert.Contains("GTA version '1.70' (Legacy) is not supported", game.Do("frames 2"));
            }
        }

        [Fact]
        public void OriginalAddonDllIsWarnedAboutUnlessItIsTheShim()
        {
            string folder = GameSession.Folder(Example);
            // An iFruitAddon2.dll without the shim marker makes the script post a warning.
            Compile(Path.Combine(folder, "iFruitAddon2.dll"), "public class Phone { }");
            using (var game = new GameSession(folder))
            {
                Assert.Contains("feed: iFruit Jailbreak: the original iFruitAddon2.dll is installed", game.Do("frames 2"));
            }

            folder = GameSession.Folder(Example);
            // The assembly metadata key marks the dll as the shim, so nothing about iFruitAddon2
            // is printed.
            Compile(Path.Combine(folder, "iFruitAddon2.dll"), "[assembly: System.Reflection.AssemblyMetadata(\"iFruitJailbreak.iFruitAddon2Shim\", \"\")] public class Phone { }");
            using (var game = new GameSession(folder))
            {
                Assert.DoesNotContain("iFruitAddon2", game.Do("frames 2"));
            }
        }

        /// <summary>
        /// Compiles source with the CodeDOM C# provider into output. It makes an exe when the name
        /// ends in .exe and fails the test on any compile error.
        /// </summary>
        internal static void Compile(string output, string source)
        {
            var options = new CompilerParameters { OutputAssembly = output, GenerateExecutable = output.EndsWith(".exe") };
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            Assert.False(results.Errors.HasErrors);
        }
    }

    /// <summary>The rules behind the jobs, on the library in this process.</summary>
    public class LibraryRuleTests
    {
        static LibraryRuleTests()
        {
            // The static constructor runs before this class's first test. It points
            // IFRUIT_GLOBALS_BASE at the stub globals, so the in-process library finds its
            // database there.
            Environment.SetEnvironmentVariable("IFRUIT_GLOBALS_BASE", GameSession.Globals);
        }

        [Fact]
        public void BadIconsAndPagesAreRefusedAndSlotsRunOut()
        {
            Assert.True(appHome.Supported);
            // The Calendar icon is refused as an app icon. A page of -1 and a grid position of 9
            // are refused too, and position 8 is the highest used elsewhere.
            Assert.Throws<ArgumentOutOfRangeException>(() => appHome.RegisterApp("Calendar", PhoneIcon.Calendar));
            Assert.Throws<ArgumentOutOfRangeException>(() => appHome.RegisterApp("Maps", PhoneIcon.Camera, -1, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => appHome.RegisterApp("Maps", PhoneIcon.Camera, 9));

            // Registers at grid position 4 on page 1.
            PhoneApp first = appHome.RegisterApp("Maps", PhoneIcon.Camera, 4, 1);
            // AppSlotArray=1000, AppSlotSize=12: slot 19's icon (field 10) and position (field 4).
            Assert.Equal(19, first.Slot);
            // 1000 + 1 + 19 × 12 + 10 = 1239 holds the icon, and 1000 + 1 + 228 + 4 = 1233 holds
            // the position.
            Assert.Equal(PhoneIcon.Camera, GlobalVariable.Get(1000 + 1 + 19 * 12 + 10).Read<int>());
            Assert.Equal(4, GlobalVariable.Get(1000 + 1 + 19 * 12 + 4).Read<int>());
            Assert.Throws<ArgumentOutOfRangeException>(() => first.SetIcon(PhoneIcon.Calendar));
            Assert.Throws<ArgumentOutOfRangeException>(() => first.MoveTo(9));

            // Together with Maps this makes six registrations. RegisterIcon returns null, rather
            // than throwing, when no slot is left.
            for (int i = 0; i < 5; i++) Assert.NotNull(appHome.RegisterIcon("App" + i, PhoneIcon.Save));
            Assert.Null(appHome.RegisterIcon("Seventh", PhoneIcon.Save));
            // Shutdown releases the slots these registrations took.
            appHome.Shutdown();
        }

        [Fact]
        public void BusyContactsGiveTheBusyScreenAndAZeroTimeoutConnectsAtOnce()
        {
            const int PhoneState = 100, Callee = 101;
            int busy = appContacts.AddContact("Busy Bee", "CHAR_DEFAULT", true, -1, false);
            int quick = appContacts.AddContact("Quick", "CHAR_DEFAULT", true, -1, false);
            appContacts.SetBusy(busy, true);
            appContacts.SetDialTimeout(quick, 0);

            GlobalVariable.Get(Callee).Write(busy);
            GlobalVariable.Get(PhoneState).Write(10);
            // A single Update with state 10 and this callee starts the ring.
            appContacts.Update();
            Assert.True(appContacts.IsDialing(busy));
            // 4000 ms is the ring length that the game-session test also waits out.
            GameState.GameTime += 4000;
            appContacts.Update();
            // The ring ended on a busy line: no call, the phone stays on the call screen for 5 s.
            Assert.False(appContacts.IsDialing(busy) || appContacts.IsInCall(busy));
            Assert.Equal(9, GlobalVariable.Get(PhoneState).Read<int>());
            // After the 5 s on the call screen, the next Update puts the phone back in state 3.
            GameState.GameTime += 5000;
            appContacts.Update();
            Assert.Equal(3, GlobalVariable.Get(PhoneState).Read<int>());

            GlobalVariable.Get(Callee).Write(quick);
            GlobalVariable.Get(PhoneState).Write(10);
            // With a zero timeout, the same Update that starts the call connects it.
            appContacts.Update();
            Assert.True(appContacts.IsInCall(quick));
            Assert.True(appContacts.JustConnected(quick));
            appContacts.EndCall();
            Assert.Equal(3, GlobalVariable.Get(PhoneState).Read<int>());
        }
    }
}

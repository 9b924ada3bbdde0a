/*
 * Runs the host as a separate process with a command script for each test, then checks the lines
 * its show command printed, the per-save tally file under LorratoDeathCounter and the Photon
 * events the run raised. Multiplayer is tested by replaying: one run's printed event goes as a
 * recv command into a later run that plays the other side of the room. Config and save files are
 * seeded into a fresh data folder with HostRun.DataWith before the run that reads them.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class DeathCounterTests
    {
        /// <summary>
        /// The path is relative to the data folder, because the host places BepInEx/config under
        /// it, so a file written here is the plug-in's config for that run.
        /// </summary>
        private const string Config = "BepInEx/config/lorrato.repo.deathcounter.cfg";

        private static string[] Names(HostRun run) => Column(run, "Player names");
        private static string[] Counts(HostRun run) => Column(run, "Death counts");

        /// <summary>
        /// Keeps the text after "): " on each line whose object name begins with the label, one
        /// line per row. For example, "Player names 0 (#FFFFFF, size 20): ★ Alice  [#FFD700]" gives
        /// "★ Alice  [#FFD700]", where the bracket is the colour tag the host strips from the text.
        /// </summary>
        private static string[] Column(HostRun run, string label)
            => run.Screen.Where(l => l.StartsWith(label)).Select(l => l.Substring(l.IndexOf("): ") + 3)).ToArray();

        [Fact]
        public void ReadmeExampleShowsTheLocalDeathInTheTruck()
        {
            var run = new HostRun(File.ReadAllText(Path.Combine(HostRun.Root, "examples", "truck.txt")));

            Assert.Contains("Title (#FF3333, size 24): PLAYER DEATHS", run.Screen);
            Assert.Contains("Player names 0 (#FFFFFF, size 20): ★ Alice  [#FFD700]", run.Screen);
            Assert.Contains("Death counts 0 (#FFFFFF, size 20): 1  [#FFD700]", run.Screen);
            Assert.Contains("Total text (#FFFFFF, size 17): TOTAL  1", run.Screen);
        }

        [Fact]
        public void LocalDeathsSkipTheShopAndRepeatsWithinTwoSeconds()
        {
            // The save is loaded (and its duplicate window cleared) before the first death; the shop death is 2 s before the next.
            var run = new HostRun("offline Alice\nsave s\nwait 1.1\nshop\nkill Alice\nwait 2.1\nlevel Old Manor\nkill Alice\nrevive Alice\nwait 1\nkill Alice\n" +
                                  "revive Alice\nwait 1.1\nkill Alice\nrevive Alice\nsteamid Alice\nkill Alice\nlobby\nwait 1\nshow\n");

            // The last kill, made after the steam ID was cleared, is keyed by ViewID 1001 (actor 1
            // × 1000 + 1) and is the highlighted local row. The steam-alice row keeps 2 of its
            // four kills: the shop one and the one a second after a counted death are dropped.
            Assert.Equal(new[] { "★ Alice  [#FFD700]", "Alice" }, Names(run));
            Assert.Equal(new[] { "1  [#FFD700]", "2" }, Counts(run));
            Assert.Equal("steam-alice\t2\tAlice\nview:1001\t1\tAlice\n", File.ReadAllText(Path.Combine(run.DataDirectory, "LorratoDeathCounter", "s.tsv")));
        }

        [Fact]
        public void EachSaveKeepsItsOwnTallyAndBadRowsAreSkipped()
        {
            // Seeds one good row and several bad ones: an empty line, a row with one field, a
            // non-numeric count, a negative count and an empty key. It also adds a row with no
            // name, which is shown under its key steam-zed, so the total is 4 + 2 = 6.
            string data = HostRun.DataWith(("LorratoDeathCounter/old.tsv", "steam-bob\t4\tBob\n\nbroken\nsteam-x\tmany\tX\nsteam-y\t-1\tY\n\t3\tNobody\nsteam-zed\t2\n"));
            new HostRun("offline Alice\nsave new\nlevel Old Manor\nkill Alice\n", data);

            // Switching saves in the lobby swaps the shown tally: old shows 6, and new shows only
            // the 1 death the first run recorded.
            var run = new HostRun("offline Alice\nsave old\nlobby\nwait 1.1\nshow\nsave new\nwait 1\nshow\n", data);

            string[] screens = run.Screens;
            Assert.Contains("Player names 0 (#FFFFFF, size 20): steam-zed", screens[0]);
            Assert.Contains("Player names 0 (#FFFFFF, size 20): Bob", screens[0]);
            Assert.Contains("TOTAL  6", screens[0]);
            Assert.Contains("TOTAL  1", screens[1]);
            Assert.DoesNotContain("Bob", screens[1]);
        }

        [Fact]
        public void GuestDeathReachesTheHostAndTheHostTallyReachesTheGuest()
        {
            var guest = new HostRun("guest Bob Alice Bob\nlevel Old Manor\nkill Bob\n");
            // Bob's kill on the guest goes to the master client as event 78, carrying his avatar
            // ViewID 2001.
            string report = Assert.Single(guest.Events, e => e.StartsWith("recv 78 "));
            Assert.Equal("recv 78 2 MasterClient i:2001", report);

            // The host replays that report and answers the others with event 77, which holds
            // parallel arrays of keys, counts and names.
            var host = new HostRun("host Alice Bob\nsave s\nlevel Old Manor\nwait 1.1\n" + report + "\n");
            string snapshot = host.Events.Last();
            Assert.Equal("recv 77 1 Others o[]:[s[]:[\"steam-bob\"],i[]:[1],s[]:[\"Bob\"]]", snapshot);

            var shown = new HostRun("guest Bob Alice Bob\nlobby\n" + snapshot + "\nwait 1.1\nshow\n");
            // Alice is listed with 0 although the snapshot holds only Bob.
            Assert.Equal(new[] { "Alice", "★ Bob  [#FFD700]" }, Names(shown));
            Assert.Equal(new[] { "0", "1  [#FFD700]" }, Counts(shown));
        }

        [Fact]
        public void OnlyOwnersAndTheMasterClientReportDeaths()
        {
            // Three reports are refused: Carol claiming Bob's view 2001, a string ViewID and the
            // unknown view 9001. Bob's death sent by Carol is also ignored, while Carol's own RPC
            // and the master client's later one each count, giving her 2.
            var host = new HostRun("host Alice Bob Carol\nlevel Old Manor\nwait 1.1\n" +
                                   "recv 78 3 MasterClient i:2001\nrecv 78 2 MasterClient s:\"2001\"\nrecv 78 2 MasterClient i:9001\n" +
                                   "rpcdeath Bob Carol\nrpcdeath Carol\nrevive Carol\nwait 2.1\nrpcdeath Carol Alice\nlobby\nwait 1\nshow\n");

            Assert.Contains("Rejected a death report whose sender did not own its avatar ViewID", host.Output);
            Assert.Equal(new[] { "★ Alice  [#FFD700]", "Bob", "Carol" }, Names(host));
            Assert.Equal(new[] { "0  [#FFD700]", "0", "2" }, Counts(host));
        }

        [Fact]
        public void GuestsIgnoreMalformedSnapshots()
        {
            // The first snapshot is applied (total 3). The next three lack the names array, hold
            // wrong types or are not an array, and leave the tally unchanged.
            var guest = new HostRun("guest Bob Alice Bob\nlobby\nrecv 77 1 Others o[]:[s[]:[\"steam-alice\"],i[]:[3],s[]:[\"Alice\"]]\n" +
                                    "recv 77 1 Others o[]:[s[]:[\"steam-alice\"],i[]:[5]]\nrecv 77 1 Others o[]:[i[]:[1],i[]:[5],s[]:[\"A\"]]\nrecv 77 1 Others i:4\nwait 1.1\nshow\n" +
                                    "recv 77 1 Others o[]:[s[]:[\"steam-alice\",\"steam-bob\",\" \"],i[]:[4,-1,2],s[]:[]]\nwait 1.1\nshow\n");

            Assert.Contains("TOTAL  3", guest.Screens[0]);
            Assert.Equal(new[] { "★ Bob  [#FFD700]", "Alice" }, Names(guest));
            // The last snapshot still applies despite its empty names array: the -1 count and the
            // blank key are dropped, leaving steam-alice's 4.
            Assert.Equal("TOTAL  4", guest.Screen.Single(l => l.StartsWith("Total text")).Split("): ")[1]);
        }

        [Fact]
        public void GameOverClearsTheTallyTheFileAndTheGuests()
        {
            // The first gameover, lost in a level, moves to the arena; the second, lost in the
            // arena, ends the run and clears the tally.
            var run = new HostRun("host Alice Bob\nsave s\nlevel Old Manor\nwait 1.1\nkill Alice\nlobby\nreset\nwait 1\nshow\nlevel Old Manor\ngameover\ngameover\nlobby\nwait 1\nshow\n");

            Assert.Contains("TOTAL  1", run.Screens[0]);
            Assert.Contains("GAME OVER: current save's death tally reset", run.Output);
            // The cleared tally reaches the guests as an empty snapshot, and s.tsv is emptied.
            Assert.Equal("recv 77 1 Others o[]:[s[]:[],i[]:[],s[]:[]]", run.Events.Last());
            Assert.Equal("", File.ReadAllText(Path.Combine(run.DataDirectory, "LorratoDeathCounter", "s.tsv")));
            Assert.Contains("Total text (#FFFFFF, size 17): TOTAL  0", run.Screen);
        }

        [Theory]
        [InlineData("DeathsAscending", "Alice Carol Bob")]
        [InlineData("DeathsDescending", "Bob Carol Alice")]
        [InlineData("NameAscending", "Alice Bob Carol")]
        [InlineData("NameDescending", "Carol Bob Alice")]
        public void SortModesOrderTheRows(string mode, string order)
        {
            // Alice has 0, Carol 2 and Bob 3; highlighting is off, so names carry no star or
            // colour tag.
            string data = HostRun.DataWith((Config, "[Display]\nSortMode = " + mode + "\nHighlightSelf = false\n"),
                ("LorratoDeathCounter/s.tsv", "b\t3\tBob\nc\t2\tCarol\n"));
            var run = new HostRun("offline Alice\nsave s\nlobby\nwait 1.1\nshow\n", data);

            Assert.Equal(order.Split(' '), Names(run));
        }

        [Fact]
        public void OverlayFollowsConfigTruckToggleAndPages()
        {
            // TitleColorHex is given with a leading # and TextColorHex without one; the asserted
            // colours show that both forms are read.
            string data = HostRun.DataWith((Config, "[Display]\nTextColorHex = 00FF00\nTitleColorHex = #0000FF\nFontSize = 16\nTitleFontSize = 30\nBackgroundOpacity = 0.6\nCorner = BottomLeft\nShowTotal = false\nSelfColorHex = FF00FF\n"));
            string players = string.Join(" ", Enumerable.Range(1, 22).Select(i => "P" + i.ToString("00")));
            // The 22 players overflow a page of 20, and the 8-second wait turns to page 2. The
            // first F8 press hides the panel and the second shows it again.
            var run = new HostRun("host " + players + "\nlevel Old Manor\nwait 1\nshow\nlobby\nwait 1\nshow\nwait 8\nshow\nkey F8\nwait 1\nshow\nkey F8\nwait 1\nshow\n", data);

            string[] screens = run.Screens;
            Assert.Equal("", screens[0]);
            // BottomLeft gives a left anchor 20 units in, with a negative y.
            Assert.Contains("Scoreboard panel (#06080A, opacity 0.60, left 20,-", screens[1]);
            Assert.Contains("Title (#0000FF, size 30): PLAYER DEATHS", screens[1]);
            Assert.Contains("Player count (#BFC7D4, size 9): 22 PLAYERS  |  F8 HIDE", screens[1]);
            Assert.Contains("Player names 0 (#00FF00, size 16): ★ P01  [#FF00FF]", screens[1]);
            Assert.Contains("PAGE 1/2  |  PLAYERS 1-20 OF 22", screens[1]);
            Assert.DoesNotContain("TOTAL", screens[1]);
            Assert.Contains("PAGE 2/2  |  PLAYERS 21-22 OF 22", screens[2]);
            Assert.Contains("P22", screens[2]);
            Assert.Equal("", screens[3]);
            Assert.Contains("PLAYER DEATHS", screens[4]);
        }

        [Fact]
        public void JapaneseLanguageShowsJapaneseTexts()
        {
            var run = new HostRun("offline Alice\nlang ja\nlobby\nwait 1\nshow\n");

            Assert.Contains("Title (#FF3333, size 24): 死亡回数", run.Screen);
            Assert.Contains("Player count (#BFC7D4, size 13): 1人参加中  |  F8 非表示", run.Screen);
            Assert.Contains("Total text (#FFFFFF, size 17): 合計  0", run.Screen);
        }
    }
}

/*
 * Tests for the level MVP plugin that drive the game host with text scripts and check its log
 * output and rendered screens. Each test builds a script of commands, hands it to HostRun, and
 * asserts on the Output log, on Score lines for named players, or on Screens, which holds one
 * entry per show command in script order. Report fakes a guest's level report so the host can
 * score clients who have no local run. MvpOnlyPlugins gives a run a plugins folder that holds only
 * the MVP plugin.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class MvpTests
    {
        /// <summary>A guest's level report (event 79) as the guest's run prints it.</summary>
        internal static string Report(int actor, string level = "Manor", float rooms = 0, float valuables = 0, int deaths = 0, int damage = 0, bool alive = true, int levelsCompleted = 0)
            => $"recv 79 {actor} MasterClient o[]:[s:\"lorrato.repo.mvp/13\",s:\"{levelsCompleted}:Level - {level}\",i:{actor * 1000 + 1},f:{rooms},f:{valuables},f:0,f:0,i:{deaths},i:{damage},f:5,b:{(alive ? "true" : "false")},i[]:[],f[]:[]]";

        /// <summary>
        /// Single throws unless exactly one score line matches, which also catches a player scored
        /// twice. The colon after the name keeps a name like "Al" from matching "Alice".
        /// </summary>
        internal static string Score(HostRun run, string name)
            => run.Output.Split('\n').Single(line => line.Contains("[MVP] Score actor=") && line.Contains("name=" + name + ":"));

        /// <summary>
        /// Returns a new temp folder holding just Lorrato.RepoMvp.dll, copied from the host stub's
        /// build output for the current configuration, so a run given this folder gets no other
        /// plugin.
        /// </summary>
        private static string MvpOnlyPlugins()
        {
            string folder = Directory.CreateTempSubdirectory("plugins-").FullName;
            File.Copy(Path.Combine(HostRun.Root, "stubs", "Host", "bin", HostRun.Configuration, "net10.0", "plugins", "Lorrato.RepoMvp.dll"), Path.Combine(folder, "Lorrato.RepoMvp.dll"));
            return folder;
        }

        [Fact]
        public void BothPluginsStartWithEveryHook()
        {
            // An offline single-player run is enough to check that both plugins load with no
            // missing or changed hook. Exactly three Patched lines are expected from the death
            // counter.
            var run = new HostRun("offline Alice\nlevel Old Manor\nwait 1\n");

            Assert.Contains("[Info   :REPO Level MVP] REPO Level MVP 0.3.0 loaded. Waiting for game scene.", run.Output);
            Assert.DoesNotContain("Required native hook missing", run.Output);
            Assert.DoesNotContain("pattern changed", run.Output);
            Assert.Equal(3, run.Output.Split('\n').Count(line => line.StartsWith("[Info   :REPO Death Counter] [DeathCounter] Patched")));
        }

        [Fact]
        public void LocalStatsComeFromTheGameHooks()
        {
            // The expected haul of 4000 is the Vase at 3000, carried to P1, plus the Clock at
            // 1000, which reaches P1 in the cart. The run expects damage=30, so the 10-point hit
            // marked byheal adds nothing.
            var run = new HostRun(@"host Alice Bob
level Manor
point P1 0 0 0
valuable Vase 3000 30 0 0
valuable Clock 1000 30 0 0
cart Cart 30 0 0
wait 0.5
room Hall Alice
room Kitchen Alice
discover Alice Vase
grab Alice Vase
move Vase 10 0 0
move Vase 0 0 0
drop Alice Vase
extract Vase P1
incart Clock Cart
grab Alice Cart
move Cart 10 0 0
move Cart 0 0 0
extract Clock P1
hurt Alice 30
hurt Alice 10 byheal
hurt Bob 50
heal Bob 80
heal Alice 20
kill Alice
wait 1.5
complete
wait 4.5
");
            string alice = Score(run, "Alice");
            Assert.Contains("raw(haul=4000, rooms=100, valuables=100, rescue=0, heal=50, combat=0, kills=0, control=0, deaths=1, damage=30, downed=1.", alice);
            // The script never sends Report(2), so the host must name actor 2 as missing.
            Assert.Contains("Missing level reports from actor(s) 2", run.Output);
        }

        [Fact]
        public void HostCreditsCombatBreakageFriendlyFireDeliveriesAndRescues()
        {
            // The expected breakDmg of 150 for each player is the Lamp's 300 break split between
            // Alice and Bob, who both held it. Bob's ffDmg=50 and Alice's damage=50 both come from
            // the single ff line.
            var run = new HostRun(@"host Alice Bob
level Manor
point P1 200 0 0
point Shop 50 0 0 shop
valuable Lamp 800 100 0 0
valuable Bowl 200 60 0 0
valuable Coin 900 50 0 0
enemy Duck 100
enemy Crab 300
wait 0.5
hit Alice Duck 60 3
hit Alice Duck 60
grab Bob Bowl
bump Bowl Crab 45
bump Bowl Crab 5
grab Alice Lamp
grab Bob Lamp
break Lamp 300
ff Bob Alice 50
grab Alice Coin
move Coin 50 0 0
extract Coin Shop
rpcdeath Bob
grab Alice head:Bob
move head:Bob 190 0 0
move head:Bob 200 0 0
rescue Bob P1
complete
" + Report(2) + "\nwait 0.5\n");

            Assert.Contains("raw(haul=0, rooms=0, valuables=0, rescue=1, heal=0, combat=100, kills=1, control=3, deaths=0, damage=50, downed=0, breakDmg=150, ffDmg=0)", Score(run, "Alice"));
            Assert.Contains("raw(haul=0, rooms=0, valuables=0, rescue=0, heal=0, combat=45, kills=0, control=2, deaths=0, damage=0, downed=0, breakDmg=150, ffDmg=50)", Score(run, "Bob"));
        }

        [Fact]
        public void BreakageBlamesTheWeaponThenGrabbersThenTheLastGrabberAndNeverAnEnemy()
        {
            // The expected totals trace as follows. Alice takes 100 for smashing the Vase, even
            // though Bob holds it, and 200 for the Urn she dropped last, for 300 in all. Bob gets
            // nothing for the Jar, which breaks a second after he drops it. He also gets nothing
            // for the Urn the Crab bites while he holds it.
            var run = new HostRun(@"host Alice Bob
level Manor
valuable Vase 1000 0 0 0
valuable Urn 1000 0 0 0
valuable Jar 1000 0 0 0
enemy Crab 300
wait 0.5
grab Bob Vase
smash Alice Vase 100
grab Alice Urn
drop Alice Urn
break Urn 200
grab Bob Jar
drop Bob Jar
wait 1
break Jar 400
grab Bob Urn
bite Crab Urn 10
break Urn 300
complete
" + Report(2) + "\nwait 0.5\n");

            Assert.Contains("breakDmg=300, ffDmg=0", Score(run, "Alice"));
            Assert.Contains("breakDmg=0, ffDmg=0", Score(run, "Bob"));
        }

        [Fact]
        public void EqualTopTotalsShareTheMvp()
        {
            // Bob's report gives 50 rooms, which ties Alice's one local room at 1.6 points, so
            // both share the title. Carol's empty report still counts toward reports=3/3.
            var run = new HostRun("host Alice Bob Carol\nlevel Manor\nwait 0.5\nroom Hall Alice\ncomplete\n"
                                  + Report(2, rooms: 50) + "\n" + Report(3) + "\nwait 0.5\n");

            Assert.Contains("[MVP] Result: CO-MVP  1.6 PTS  Alice + Bob; highlight=; reports=3/3", run.Output);
        }

        [Fact]
        public void PenaltiesAreCappedAndTotalsNeverGoBelowZero()
        {
            // Alice piles up a large ff hit, a 7000 break and four deaths. The waits of 0.6
            // between kill and revive let each death count on its own. The expected penalty is
            // capped per category at -10, -8 and -7, and the total stays at zero instead of going
            // negative.
            var run = new HostRun(@"host Alice Bob
level Manor
valuable Vase 9000 0 0 0
wait 0.5
room Hall Alice
ff Alice Bob 150
grab Alice Vase
break Vase 7000
kill Alice
revive Alice
wait 0.6
kill Alice
revive Alice
wait 0.6
kill Alice
revive Alice
wait 0.6
kill Alice
complete
" + Report(2) + "\nwait 0.5\n");

            Assert.Contains("deaths=4, damage=0", Score(run, "Alice"));
            Assert.Contains("penalty=25, title=, haul=0, rooms=1.3", Score(run, "Alice"));
            Assert.Contains("points(total=0,", Score(run, "Alice"));
            Assert.Contains("break=-10, ff=-8, death=-7)", Score(run, "Alice"));
        }

        [Fact]
        public void BoardWithoutDeathCounterTogglesInTheTruckAndOpensInTheShop()
        {
            string plugins = MvpOnlyPlugins();
            // The six show commands fill screens 0 to 5 in order. The board starts hidden after
            // complete, F8 opens it and F10 closes it. In the lobby it shows without a key, F8
            // hides it, and F8 again brings it back.
            var run = new HostRun("offline Alice\nlevel Manor\nwait 0.5\nroom Hall Alice\ncomplete\nwait 1\nshow\nkey F8\nwait 0.6\nshow\nkey F10\nwait 0.6\nshow\n" +
                                  "lobby\nwait 1\nshow\nkey F8\nwait 0.6\nshow\nkey F8\nwait 0.6\nshow\n", plugins: plugins);
            string[] screens = run.Screens;

            Assert.Equal("", screens[0]);
            Assert.Contains("MVP panel (#060E0F, opacity 0.96, right -22,-90)", screens[1]);
            Assert.Contains("Pagination (#B8D6D4, size 13): [F8] Toggle", screens[1]);
            Assert.Equal("", screens[2]);
            Assert.Contains("Player name (#FFFFFF, size 16): Alice  [Scout Master]", screens[3]);
            Assert.Equal("", screens[4]);
            Assert.Contains("Total points (#FFDB87, size 17): 1.6 PTS", screens[5]);

            // Writing ShowInShop = false into the plugin's config must leave every captured screen
            // empty, even after the keys are pressed.
            string data = HostRun.DataWith(("BepInEx/config/lorrato.repo.mvp.cfg", "[Display]\nShowInShop = false\n"));
            var hidden = new HostRun("offline Alice\nlevel Manor\nwait 0.5\ncomplete\nwait 1\nkey F10\nwait 0.6\nshow\nkey F8\nwait 0.6\nshow\n", data, plugins);
            Assert.All(hidden.Screens, screen => Assert.Equal("", screen));
        }

        [Fact]
        public void ResultRanksThePlayersOpensWithTheDetailsKeyBesideDeathCounterAndFeedsTheAwardBox()
        {
            // Bob's report, with 50 rooms and 400 valuables, puts him ahead of Alice's three local
            // rooms. Carol's report marks her dead with three deaths. Before F10 the lobby shows
            // only the award lines, and after it the detail panel appears on the left.
            var run = new HostRun("host Alice Bob Carol\nlevel Manor\nwait 0.5\nroom Hall Alice\nroom Attic Alice\nroom Cellar Alice\ncomplete\n"
                                  + Report(2, rooms: 50, valuables: 400) + "\n" + Report(3, rooms: 100, deaths: 3, alive: false) + "\nwait 0.5\nlobby\nwait 1\nshow\nkey F10\nwait 0.6\nshow\n");
            string[] screens = run.Screens;

            Assert.DoesNotContain("REPO MVP Results Canvas", screens[0]);
            Assert.Contains("Last level award lines (#FFFFFF, size 14): LAST LEVEL / Manor  [#C7CCD6]", screens[0]);
            Assert.Contains("Last level award lines (#FFFFFF, size 14): MVP  6.6 PTS  Bob  [#FFD64C]", screens[0]);
            Assert.Contains("Last level award lines (#FFFFFF, size 14): TOP SCORES  VALUABLES 4   ROOMS 1.3   SURVIVAL 1.3  [#CDE0FF]", screens[0]);
            Assert.Contains("Last level award lines (#FFFFFF, size 14): NEXT  #2 Alice 4.7 PTS  [#C7CCD6]", screens[0]);
            Assert.Contains("Last level award lines (#FFFFFF, size 14): STANDOUT  Scout Master  Alice", screens[0]);
            Assert.Contains("MVP panel (#060E0F, opacity 0.96, left 22,-145)", screens[1]);
            Assert.Contains("Player name (#FFFFFF, size 16): #1  Bob  [Scout Master]", screens[1]);
            Assert.Contains("Points by category (#B8D6D4, size 13): ROOMS 2.5   SURVIVAL 0.3   DEATH -7  [#F28B82]", screens[1]);
            Assert.Contains("Highlight (#9CE8C7, size 15): STANDOUT  Scout Master  Alice", screens[1]);
            Assert.Contains("Pagination (#B8D6D4, size 13): [F10] Close", screens[1]);
        }

        [Fact]
        public void BoardShowsAGameOverForFifteenSeconds()
        {
            // The second gameover sits in the Pit room, and the first screen, taken one second
            // later, shows the Arena level. After 15 more seconds the board is gone.
            var run = new HostRun("offline Alice\nlevel Manor\nwait 0.5\ngameover\nwait 1\nroom Pit Alice\ngameover\nwait 1\nshow\nwait 15\nshow\n");
            string[] screens = run.Screens;

            Assert.Contains("Level (#B8D6D4, size 14): LAST LEVEL  /  Arena", screens[0]);
            Assert.Equal("", screens[1]);
        }

        [Fact]
        public void BoardPagesThroughFivePlayersAtATime()
        {
            string players = "Alice Bob Carol Dave Erin Frank Gina";
            // Range(2, 6) gives actors 2 to 7 with rooms 100 to 350, so Gina, as actor 7, ranks
            // first and Alice, scored only locally, ranks last. Seven players fill one page of
            // five and one page of two.
            string reports = string.Join("\n", Enumerable.Range(2, 6).Select(actor => Report(actor, rooms: 50 * actor)));
            var run = new HostRun("host " + players + "\nlevel Manor\nwait 0.5\ncomplete\n" + reports + "\nwait 0.5\nlobby\nkey F10\nwait 1\nshow\nkey PageDown\nwait 0.6\nshow\nkey PageDown\nwait 0.6\nshow\nkey PageUp\nwait 0.6\nshow\n", plugins: MvpOnlyPlugins());
            string[] screens = run.Screens;
            // Takes the player names from the ranked rows of a screen in display order, joined by
            // commas.
            string Rows(string screen) => string.Join(",", Regex.Matches(screen, @"Player name \(#FFFFFF, size 16\): #\d  (\w+)").Select(m => m.Groups[1].Value));

            Assert.Equal("Gina,Frank,Erin,Dave,Carol", Rows(screens[0]));
            Assert.Contains("[F8] Toggle   1/2  PGUP/PGDN", screens[0]);
            Assert.Equal("Bob,Alice", Rows(screens[1]));
            Assert.Contains("[F8] Toggle   2/2  PGUP/PGDN", screens[1]);
            // A second PageDown on the last page leaves the board on page 2.
            Assert.Equal("Bob,Alice", Rows(screens[2]));
            Assert.Equal("Gina,Frank,Erin,Dave,Carol", Rows(screens[3]));
        }

        [Fact]
        public void JapaneseResultUsesTheLevelsLocalizedName()
        {
            // The translate line sets a Japanese name for the level. The lang switch comes after
            // scoring, so the labels and the level name are localized when the board is drawn.
            var run = new HostRun("host Alice Bob\nlevel Manor\ntranslate ja 古い屋敷\nwait 0.5\nroom Hall Alice\ncomplete\n" + Report(2, rooms: 100) + "\nwait 0.5\nlang ja\nlobby\nwait 1\nkey F10\nwait 1\nshow\n");

            Assert.Contains("Level (#B8D6D4, size 14): 前回レベル  /  古い屋敷", run.Screen);
            Assert.Contains("MVP (#FFDB87, size 21): MVP  3.1点  Bob", run.Screen);
            Assert.Contains("Player name (#FFFFFF, size 16): #2  Alice  [探索マスター]", run.Screen);
            Assert.Contains("Points by category (#B8D6D4, size 13): 部屋 1.3   生存 0.3", run.Screen);
            Assert.Contains("Pagination (#B8D6D4, size 13): [F10] 詳細閉", run.Screen);
        }

        [Theory]
        [InlineData("host Alice Bob", "lobby\nreset")]
        [InlineData("offline Alice", "leave\nlobby")]
        [InlineData("host Alice Bob", "host Dana Eve\nlobby")]
        public void ResetsWipeTheResult(string session, string reset)
        {
            // Each reset, whether a lobby reset, leaving and rejoining the lobby, or hosting a new
            // session, must clear the stored result. After it, F10 should show the death counter's
            // PLAYER DEATHS view in place of the MVP canvas.
            var run = new HostRun(session + "\nlevel Manor\nwait 0.5\nroom Hall Alice\ncomplete\n" + Report(2) + "\nwait 0.5\n" + reset + "\nwait 1\nkey F10\nwait 1\nshow\n");

            Assert.DoesNotContain("REPO MVP Results Canvas", string.Join("\n", run.Screen));
            Assert.DoesNotContain("LAST LEVEL", string.Join("\n", run.Screen));
            Assert.Contains("PLAYER DEATHS", string.Join("\n", run.Screen));
        }
    }
}

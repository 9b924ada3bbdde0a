/*
 * Checks the MVP plug-in's multiplayer exchange by running each side of a room in its own host
 * process and replaying one run's events into the next. Scripts build a Manor level, move
 * valuables and complete the level. The assertions read the raised deliveries, friendly-fire hits,
 * level reports and awards, the accepted-report log lines, the score lines from MvpTests.Score,
 * and the F10 screen. Each message starts with a protocol tag and a level key such as "0:Level -
 * Manor", and mismatched copies are fed in to show they are ignored.
 */
using System.Linq;
using Xunit;

namespace Tests
{
    public class MvpRoomTests
    {
        private const string Level = "level Manor\npoint P1 0 0 0\nvaluable Vase 3000 30 0 0\nvaluable Clock 1000 30 0 0\ncart Cart 30 0 0\nwait 0.5\n";
        private const string Haul = "grab Alice Vase\nmove Vase 15 0 0\ndrop Alice Vase\ngrab Bob Vase\nmove Vase 0 0 0\ndrop Bob Vase\nextract Vase P1\n" +
                                    "incart Clock Cart\ngrab Bob Cart\nmove Cart 10 0 0\nmove Cart 0 0 0\nextract Clock P1\n";
        /// <summary>
        /// Host and Guest play the same level and haul from either side of the room; in Guest,
        /// Alice is the master and Bob is local.
        /// </summary>
        private const string Host = "host Alice Bob\n" + Level + Haul;
        private const string Guest = "guest Bob Alice Bob\n" + Level + Haul;

        private static string Event(HostRun run, int code) => run.Events.Last(e => e.StartsWith("recv " + code + " "));

        [Fact]
        public void HostAndGuestShareDeliveriesFriendlyFireReportsAndTheAward()
        {
            var hostDeliveries = new HostRun(Host);
            string[] deliveries = hostDeliveries.Events.Where(e => e.StartsWith("recv 81 ")).ToArray();
            // The host addresses each delivery to actor 2 alone, and the ids 102 and 103 reappear
            // in the guest's level report.
            Assert.Equal(new[] { "recv 81 1 actors:2 o[]:[s:\"lorrato.repo.mvp/13\",s:\"0:Level - Manor\",i:101,i:102,b:false]",
                                 "recv 81 1 actors:2 o[]:[s:\"lorrato.repo.mvp/13\",s:\"0:Level - Manor\",i:101,i:103,b:false]" }, deliveries);

            string guestPart = Guest + string.Join("\n", deliveries) + "\nhitplayer Alice Bob 30\ncomplete\n";
            var guest = new HostRun(guestPart);
            Assert.Contains("Synchronized guest LevelGenerator.State -> Done", guest.Output);
            // The guest sends its hit on Alice (ViewID 1001, 30 damage) to the master as event 82,
            // and its level report as event 79.
            string friendlyFire = Event(guest, 82), report = Event(guest, 79);
            Assert.Equal("recv 82 2 MasterClient o[]:[s:\"lorrato.repo.mvp/13\",s:\"0:Level - Manor\",i:1001,i:30]", friendlyFire);
            Assert.Contains("i[]:[102,103],f[]:[3,1.6]]", report);

            // Replayed into the host, the report is accepted as the second of two. Alice's score
            // gets ffDmg=30, and the haul splits as 1500 for Alice and 2500 for Bob.
            var host = new HostRun(Host + friendlyFire + "\ncomplete\n" + report + "\nwait 0.5\n");
            Assert.Contains("Accepted level report from actor 2 (2/2)", host.Output);
            Assert.Contains("raw(haul=1500, rooms=0, valuables=0, rescue=0, heal=0, combat=0, kills=0, control=0, deaths=0, damage=0, downed=0, breakDmg=0, ffDmg=30)", MvpTests.Score(host, "Alice"));
            Assert.Contains("raw(haul=2500,", MvpTests.Score(host, "Bob"));
            string award = Event(host, 80);

            var shown = new HostRun(guestPart + award + "\nlobby\nwait 1\nkey F10\nwait 1\nshow\n");
            Assert.Contains("MVP (#FFDB87, size 21): MVP  7.8 PTS  Bob", shown.Screen);
            Assert.Contains("Last level award lines (#FFFFFF, size 14): MVP  7.8 PTS  Bob  [#FFD64C]", shown.Screen);
        }
    
        [Fact]
        public void LateJoinersGetTheAwardAndANewMasterResendsItAndMarksTheLevelIncomplete()
        {
            // Dave joins after the award, so the host sends it again, with the same payload,
            // addressed to actor 3 alone.
            var host = new HostRun("host Alice Bob\nlevel Manor\nwait 0.5\nroom Hall Alice\ncomplete\n" + MvpTests.Report(2) + "\nwait 0.5\njoin Dave\n");
            string[] awards = host.Events.Where(e => e.StartsWith("recv 80 ")).ToArray();
            Assert.Equal(2, awards.Length);
            Assert.StartsWith("recv 80 1 Others ", awards[0]);
            Assert.Equal(awards[0].Replace(" Others ", " actors:3 "), awards[1]);

            string guest = "guest Bob Alice Bob\nlevel Manor\nwait 0.5\ncomplete\n" + awards[0] + "\n";
            // When Bob becomes master after the award, he raises the same award as sender 2.
            var afterLevel = new HostRun(guest + "master Bob\n");
            Assert.Equal(awards[0].Replace("recv 80 1 ", "recv 80 2 "), afterLevel.Events.Last());

            // When mastership passes during the next level, the award sent after completion reads
            // DATA INCOMPLETE and carries level key 1:Level - Attic.
            var duringLevel = new HostRun(guest + "level Attic\nwait 0.5\nmaster Bob\ncomplete\nwait 4.5\n");
            Assert.Contains("s:\"MVP  DATA INCOMPLETE\"", duringLevel.Events.Last());
            Assert.Contains("b:false,i:2,s:\"1:Level - Attic\"", duringLevel.Events.Last());
        }

        [Fact]
        public void HostIgnoresReportsAndFriendlyFireThatDoNotFit()
        {
            string valid = MvpTests.Report(2);
            // Only Carol's last hit counts. The others carry an old tag, the wrong level key, the
            // sender's own ViewID, or no damage.
            var host = new HostRun("host Alice Bob Carol\nlevel Manor\nwait 0.5\n" +
                                   "recv 82 2 MasterClient o[]:[s:\"lorrato.repo.mvp/12\",s:\"0:Level - Manor\",i:1001,i:30]\n" +
                                   "recv 82 2 MasterClient o[]:[s:\"lorrato.repo.mvp/13\",s:\"1:Level - Manor\",i:1001,i:30]\n" +
                                   "recv 82 2 MasterClient o[]:[s:\"lorrato.repo.mvp/13\",s:\"0:Level - Manor\",i:2001,i:30]\n" +
                                   "recv 82 3 MasterClient o[]:[s:\"lorrato.repo.mvp/13\",s:\"0:Level - Manor\",i:1001]\n" +
                                   "recv 82 3 MasterClient o[]:[s:\"lorrato.repo.mvp/13\",s:\"0:Level - Manor\",i:1001,i:20]\n" +
                                   "complete\n" + valid.Replace("mvp/13", "mvp/12") + "\n" + valid.Replace("0:Level", "1:Level") + "\n" +
                                   valid.Replace(",i[]:[],f[]:[]]", "]") + "\n" + valid.Replace("recv 79 2 ", "recv 79 3 ") + "\n" + valid + "\n" + valid + "\n" + MvpTests.Report(3) + "\nwait 0.5\n");

            // Nothing is accepted before the first valid report. The old-tag, wrong-level, short,
            // mismatched-sender and repeated copies leave exactly two acceptances.
            Assert.DoesNotContain("Accepted level report", host.Output.Substring(0, host.Output.IndexOf("> " + valid + "\n")));
            Assert.Equal(new[] { "[Info   :REPO Level MVP] [MVP] Accepted level report from actor 2 (2/3)", "[Info   :REPO Level MVP] [MVP] Accepted level report from actor 3 (3/3)" },
                host.Output.Split('\n').Where(l => l.Contains("Accepted level report")));
            Assert.Contains("ffDmg=20)", MvpTests.Score(host, "Alice"));
        }

        [Fact]
        public void GuestIgnoresAwardsAndDeliveriesThatDoNotFit()
        {
            string guest = "guest Bob Alice Bob Carol\nlevel Manor\npoint P1 0 0 0\nvaluable Vase 3000 30 0 0\nwait 0.5\ngrab Bob Vase\nmove Vase 0 0 0\n";
            string delivery = "recv 81 1 actors:2 o[]:[s:\"lorrato.repo.mvp/13\",s:\"0:Level - Manor\",i:101,i:102,b:false]";
            // Deliveries with the wrong level key, from actor 3 instead of the master, or
            // repeating id 101 are ignored, so the report's arrays stay empty.
            var run = new HostRun(guest + delivery.Replace("0:Level", "1:Level") + "\n" + delivery.Replace("recv 81 1 ", "recv 81 3 ") + "\n" +
                                  delivery.Replace("i:102,", "i:101,") + "\ncomplete\n");
            Assert.Contains("i[]:[],f[]:[]]", run.Events.Last(e => e.StartsWith("recv 79 ")));

            var answered = new HostRun(guest + delivery + "\ncomplete\n");
            Assert.Contains("i[]:[102],f[]:[6]]", answered.Events.Last(e => e.StartsWith("recv 79 ")));

            string award = "recv 80 1 Others o[]:[s:\"lorrato.repo.mvp/13\",s:\"Manor\",s:\"MVP  5 PTS  Alice\",s:\"\",s:\"\",s:\"\",b:false,i:1,s:\"0:Level - Manor\",o[]:[o[]:[i:1,s:\"Alice\",f:5,s:\"\",s:\"\"]]]";
            // Awards from a non-master, for another level, or pairing actor 2 with Alice's name
            // are ignored, so nothing shows until the valid one arrives.
            var awarded = new HostRun(guest + "complete\n" + award.Replace("recv 80 1 ", "recv 80 3 ") + "\n" + award.Replace("0:Level", "1:Level") + "\n" +
                                      award.Replace("i:1,s:\"Alice\",f:5", "i:2,s:\"Alice\",f:5") + "\nlobby\nwait 1\nkey F10\nwait 1\nshow\n" + award + "\nwait 1\nkey F10\nwait 1\nshow\n");
            string[] screens = awarded.Screens;
            Assert.DoesNotContain("MVP  5 PTS  Alice", screens[0]);
            Assert.Contains("Last level award lines (#FFFFFF, size 14): MVP  5 PTS  Alice  [#FFD64C]", screens[1]);
            Assert.Contains("Total points (#FFDB87, size 17): 5 PTS", screens[1]);
        }
    }
}

using System.Linq;
using Xunit;

namespace Tests
{
    public class MvpTests
    {
        [Fact]
        public void BothPluginsStartWithEveryHookAndSeeEachOther()
        {
            var run = new HostRun("offline Alice\nlevel Old Manor\nwait 1\ncomplete\nlobby\nwait 1\nshow\n");

            Assert.Contains("[Info   :REPO Level MVP] REPO Level MVP 0.3.0 loaded. Waiting for game scene.", run.Output);
            Assert.DoesNotContain("Required native hook missing", run.Output);
            Assert.DoesNotContain("pattern changed", run.Output);
            Assert.Equal(3, run.Output.Split('\n').Count(line => line.StartsWith("[Info   :REPO Death Counter] [DeathCounter] Patched")));
            // DeathCounter took the MVP result, which it does only with the MVP plug-in installed.
            Assert.Contains(run.Screen, line => line.EndsWith("LAST LEVEL / Old Manor  [#C7CCD6]"));
        }
    }
}

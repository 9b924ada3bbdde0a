using System.IO;
using Xunit;

namespace Tests
{
    public class DeathCounterTests
    {
        [Fact]
        public void ReadmeExampleShowsTheLocalDeathInTheTruck()
        {
            var run = new HostRun(File.ReadAllText(Path.Combine(HostRun.Root, "examples", "truck.txt")));

            Assert.Contains("Title (#FF3333, size 24): PLAYER DEATHS", run.Screen);
            Assert.Contains("Player names 0 (#FFFFFF, size 20): ★ Alice  [#FFD700]", run.Screen);
            Assert.Contains("Death counts 0 (#FFFFFF, size 20): 1  [#FFD700]", run.Screen);
            Assert.Contains("Total text (#FFFFFF, size 17): TOTAL  1", run.Screen);
        }
    }
}

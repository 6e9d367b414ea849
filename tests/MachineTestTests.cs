using Xunit;

namespace NeoIntactMachineTest.Tests
{
    public class MachineTestTests
    {
        [Fact]
        public void StartsOnTheSimulatedSiteWhenTheMachineCannotBeReached()
        {
            using (Station station = new Station())
            {
                Assert.Equal(new[] { "The machine's PLC cannot be reached" }, station.Texts);
                Assert.False(station.MachineTest.IsTestRunning);
            }
        }
    }
}

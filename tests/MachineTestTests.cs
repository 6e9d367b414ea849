/*
 * xUnit tests that drive MachineTest end to end through Station, which runs it on a
 * single-threaded UI-like thread against the simulated site and records what the window is shown.
 * Each test builds its own Station in a using block, so MachineTest is disposed afterwards; calls
 * into MachineTest go through OnThread, whose Func signature is why several lambdas return 0.
 * Loading patches a temporary copy of ExampleProgram.xml, whose job lists three cycles. Most tests
 * then start a run, block until the window is told the test stopped, and assert on the shown
 * texts, the shown results and the number of store calls.
 */
using System.Linq;
using System.Threading;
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
                // The only text shown is the exact message the stub Site throws when it is not
                // given fake hardware.
                Assert.Equal(new[] { "The machine's PLC cannot be reached" }, station.Texts);
                Assert.False(station.MachineTest.IsTestRunning);
            }
        }

        /// <summary>
        /// Each position brings one result from each of the ten cameras.
        /// </summary>
        private static void AssertResults(Station station, int positions)
        {
            // Compares the exact sorted sequence, so with positions = 4 the camera numbers must be
            // 1,1,1,1,2,2,2,2,…,10,10,10,10: forty results, none from a camera outside 1 to 10,
            // and any missing or extra result fails.
            Assert.Equal(Enumerable.Range(1, 10).SelectMany(camera => Enumerable.Repeat(camera, positions)),
                         station.Results.Select(r => r.Item2).OrderBy(camera => camera));
        }

        [Fact]
        public void AnUnsymmetricRunTestsEachCycleAndTheAppendedAirExhaustingCycle()
        {
            using (Station station = new Station())
            {
                station.Load("flip", "false", "transport_back", "false");

                station.Run();

                // The example job lists three cycles, so four positions per camera mean one cycle
                // beyond those in the file.
                AssertResults(station, 4);
                Assert.All(station.Results, r => Assert.NotEmpty(r.Item1.ResultImage));
                // A single run without flip or transport back stores its results exactly once.
                Assert.Equal(1, station.StoreCount);
                Assert.Equal(1, station.Count("Continuous test finished"));
                Assert.False(station.MachineTest.IsTestRunning);
            }
        }

        [Fact]
        public void ASymmetricRunSuspendsAndResumesAtEachPosition()
        {
            using (Station station = new Station())
            {
                station.Load("evacmode", "symmetric", "flip", "false", "transport_back", "false");

                station.Run();

                // Each of these texts is expected once per position, and there are four positions
                // as in the unsymmetric run.
                Assert.Equal(4, station.Count("OnNotifySuspended ResumeAcquisition"));
                Assert.Equal(4, station.Count("OnNotifyResumed StartPressure 0"));
                Assert.Equal(4, station.Count("2. CyclePressureReached<"));
                Assert.Equal(4, station.Count("Send next position"));
                AssertResults(station, 4);
                Assert.Equal(1, station.Count("Continuous test finished"));
            }
        }

        [Fact]
        public void AProgramWithAnotherEvacModeRunsInTheModeChosenInTheWindow()
        {
            using (Station station = new Station())
            {
                // The window's mode is set before the program is loaded; the run below must still
                // show the symmetric pressure step at every position, although the file asks for
                // vacuum.
                station.OnThread(() => station.MachineTest.IPMode = ImageProcessingMode.Symmetric);
                station.Load("evacmode", "vacuum", "flip", "false", "transport_back", "false");

                station.Run();

                Assert.Equal(4, station.Count("OnNotifyResumed StartPressure 0"));
                AssertResults(station, 4);
                Assert.Equal(1, station.Count("Continuous test finished"));
            }
        }

        [Fact]
        public void FlipAndTransportBackRunTheJobTwiceWithoutTheAirExhaustingCycle()
        {
            using (Station station = new Station())
            {
                station.Load("flip", "true", "transport_back", "true");

                station.Run();

                // Six positions are the three listed cycles twice with no extra cycle, and each
                // pass stores once, hence two stores.
                AssertResults(station, 6);
                Assert.Equal(2, station.StoreCount);
                Assert.Equal(1, station.Count("Continuous test finished"));
            }
        }

        [Fact]
        public void ALoopingRunStopsAtItsNextCheckpointAfterStopTest()
        {
            using (Station station = new Station())
            {
                station.Load("flip", "false", "transport_back", "false");
                station.Start(loop: true);
                // Waits up to 30 seconds for the first shown result, so that StopTest arrives in
                // the middle of a run; the test fails if none arrives.
                Assert.True(SpinWait.SpinUntil(() => station.Results.Length > 0, 30000));

                station.OnThread(() =>
                    {
                        station.MachineTest.StopTest();
                        return 0;
                    });
                station.WaitStopped();

                // Stopping a looping run leaves exactly one store and never reports the continuous
                // test as finished.
                Assert.Equal(1, station.StoreCount);
                Assert.Equal(0, station.Count("Continuous test finished"));
                Assert.False(station.MachineTest.IsTestRunning);
            }
        }

        [Fact]
        public void StartingTwiceInQuickSuccessionRunsOneTest()
        {
            using (Station station = new Station())
            {
                station.Load("flip", "false", "transport_back", "true");
                station.OnThread(() =>
                    {
                        // Both calls run inside one queued action on the UI thread, so the second
                        // StartTest comes before any callback posted by the first can run.
                        station.MachineTest.StartTest();
                        station.MachineTest.StartTest();
                        return 0;
                    });
                station.WaitStopped();
                // Gives a second run, if one was started, up to a second to report another finish;
                // the returned bool is ignored because the next assertion checks the count itself.
                SpinWait.SpinUntil(() => station.Count("Continuous test finished") > 1, 1000);

                Assert.Equal(1, station.Count("Continuous test finished"));
                Assert.Equal(1, station.StoreCount);
            }
        }

        [Fact]
        public void TheChecksBeforeTheMachineStartsStopTheTest()
        {
            using (Station station = new Station())
            {
                // Nothing is loaded, so the run starts without a program.
                station.Run();

                Assert.Equal(1, station.Count("No program loaded"));
                Assert.False(station.MachineTest.IsTestRunning);
            }
            using (Station station = new Station())
            {
                // The simulated tire measures 632 and the example checks the outer diameter with
                // tolerance 5; |650 − 632| = 18 exceeds it, so the tire check fails and no image
                // processor is started.
                station.Load("outerdiameter", "650", "flip", "false", "transport_back", "false");

                station.Run();

                Assert.Equal(1, station.Count("Tire checking failed"));
                Assert.Equal(0, station.Count("Image processors started"));
                Assert.Empty(station.Results);
            }
        }
    }
}

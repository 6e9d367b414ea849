/*
 * xUnit tests of ProgramReader against ExampleProgram.xml, read by a relative path from the test's
 * working directory. One test maps every element of the shipped example onto NeoIntactTestProgram.
 * The other removes the evacmode element from a temporary copy made by Station.WriteExample and
 * expects a FileFormatException that names it.
 */
using System;
using System.IO;
using System.Linq;
using NeoIntactTwinCatMini;
using Xunit;

namespace NeoIntactMachineTest.Tests
{
    public class ProgramReaderTests
    {
        [Fact]
        public void TheExampleLoadsWithEveryValueMapped()
        {
            NeoIntactTestProgram program = ProgramReader.ReadProgram("ExampleProgram.xml");

            Assert.Equal("Passenger tire 205/55 R16", program.Name);
            Assert.Equal(new DateTime(2026, 3, 2, 8, 15, 0), program.CreatedAt);
            Assert.Equal(new DateTime(2026, 3, 9, 14, 40, 30), program.ChangedAt);
            Assert.Equal(406.4f, program.TireInnerDiameter);
            Assert.True(program.CheckTireInnerDiameter);
            Assert.Equal(632f, program.TireOuterDiameter);
            Assert.True(program.CheckTireOuterDiameter);
            Assert.Equal(205f, program.TireWidth);
            Assert.False(program.CheckTireWidth);
            Assert.Equal(5f, program.CheckTireTolerance);
            Assert.Equal("unsymmetric", program.EvacMode);
            Assert.False(program.SimulatePressure);
            Assert.Equal(-0.4f, program.Pressure);
            Assert.Equal(TimeSpan.FromSeconds(2), program.PressureSimulationDuration);
            Assert.True(program.DoFlip);
            Assert.Equal(TimeSpan.FromSeconds(3), program.DelayAfterFlip);
            Assert.True(program.DoTransportBack);
            Assert.Equal(TimeSpan.FromSeconds(5), program.DelayAfterTransportBack);
            Assert.Equal(TimeSpan.FromSeconds(1), program.DelayBeforeAcquisition);

            // The order of the job is not assumed: the cycles are sorted by Index before they are
            // compared.
            JobCycle[] cycles = program.Job.OrderBy(c => c.Index).ToArray();
            Assert.Equal(new[] { 1, 2, 3 }, cycles.Select(c => c.Index));
            Assert.All(cycles, c => Assert.Equal(CycleType.Test, c.Type));
            // Axes groups are sorted and rendered as index:destination, so the second cycle must
            // have exactly group 1 at 90 and group 2 at 120.
            Assert.Equal(new[] { "1:90", "2:120" },
                         cycles[1].AxesGroups.OrderBy(g => g.Index).Select(g => g.Index + ":" + g.Destination));
        }

        [Fact]
        public void AFileThatBreaksTheSchemaFailsWithTheValidatorsMessage()
        {
            // A null value makes WriteExample remove the element rather than empty it, which
            // leaves a file without evacmode.
            string path = Station.WriteExample("evacmode", null);

            FileFormatException exc = Assert.Throws<FileFormatException>(() => ProgramReader.ReadProgram(path));
            // Only checks that the message names the element, not its exact wording.
            Assert.Contains("evacmode", exc.Message);
        }
    }
}

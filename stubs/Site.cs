// Stand-in for the machine library's site (outside code of the machine maker, not to be had here).
// No PLC can be reached, so the real machine refuses; the simulated machine holds one tire and
// runs jobs on its test station INTACT1.
using System;
using System.Collections.Generic;
using System.Threading;

namespace NeoIntactTwinCatMini
{
    public class Site : IDisposable
    {
        private static readonly TimeSpan TransportTime = TimeSpan.FromMilliseconds(200);

        // The simulated tire in the machine.
        private const float OuterDiameter = 632f;
        private const float InnerDiameter = 406.4f;
        private const float Width = 205f;

        public Site(bool fakeHardware)
        {
            if (!fakeHardware)
            {
                throw new InvalidOperationException("The machine's PLC cannot be reached");
            }
            INTACT1 = new Intact();
        }

        public Intact INTACT1 { get; }

        public void ClearAllJobs()
        {
            INTACT1.Stop();
        }

        public void LoadTire()
        {
            Thread.Sleep(TransportTime);
        }

        public void UnloadTire()
        {
            Thread.Sleep(TransportTime);
        }

        public void FlipTire()
        {
            Thread.Sleep(TransportTime);
        }

        /// <summary>
        /// A checked dimension passes when the given value lies within its tolerance of the
        /// measured one; an unchecked one passes.
        /// </summary>
        public bool CheckTireInIntact(bool checkOuterDiameter, float outerDiameter, float outerDiameterTolerance,
                                      bool checkInnerDiameter, float innerDiameter, float innerDiameterTolerance,
                                      bool checkWidth, float width, float widthTolerance)
        {
            return Fits(checkOuterDiameter, outerDiameter, outerDiameterTolerance, OuterDiameter)
                && Fits(checkInnerDiameter, innerDiameter, innerDiameterTolerance, InnerDiameter)
                && Fits(checkWidth, width, widthTolerance, Width);
        }

        private static bool Fits(bool check, float value, float tolerance, float measured)
        {
            return !check || Math.Abs(value - measured) <= tolerance;
        }

        public void LoadProgramForTireOnIntact1(IEnumerable<JobCycle> cycles)
        {
            INTACT1.Run(cycles);
        }

        public void Dispose()
        {
            INTACT1.Stop();
        }
    }
}

// Stand-in for the machine library's job description (outside code of the machine maker, not to
// be had here): a job is a list of cycles, each with the destinations of its axes groups.
using System.Collections.Generic;

namespace NeoIntactTwinCatMini
{
    public enum CycleType
    {
        Test,
        ConfirmationExhaustingAir
    }

    public class JobCycle
    {
        public JobCycle(int index, CycleType type)
        {
            Index = index;
            Type = type;
        }

        public int Index { get; }
        public CycleType Type { get; }
        public List<JobCycleAxesGroup> AxesGroups { get; } = new List<JobCycleAxesGroup>();
    }

    public class JobCycleAxesGroup
    {
        public JobCycleAxesGroup(int index, float destination)
        {
            Index = index;
            Destination = destination;
        }

        public int Index { get; }
        public float Destination { get; }
    }
}

// Stand-in for the machine library's test station INTACT1 (outside code of the machine maker, not
// to be had here): a simulation that runs a job's cycles on its own thread and raises the cycle
// events there, never inside the caller's call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NeoIntactTwinCatMini
{
    public class Intact
    {
        private static readonly TimeSpan TravelTime = TimeSpan.FromMilliseconds(300);
        private static readonly TimeSpan PressureRampTime = TimeSpan.FromMilliseconds(200);

        private readonly object sync = new object();
        // Counts started and stopped jobs, so that the threads of a stopped job end.
        private int job;
        private bool nextPositionRequested;
        private bool positionTrigger;
        private bool pressureTrigger;

        public bool IsBusy { get; private set; }

        public EventHandler CyclePositionReached { get; set; }
        public EventHandler CyclePressureReached { get; set; }
        public EventHandler OperationDone { get; set; }

        public void ResetCyclePositionReachedTrigger()
        {
            lock (sync)
            {
                positionTrigger = false;
                Monitor.PulseAll(sync);
            }
        }

        public void ResetCyclePressureReachedTrigger()
        {
            lock (sync)
            {
                pressureTrigger = false;
                Monitor.PulseAll(sync);
            }
        }

        public void StartPressure(float pressure)
        {
            RaisePressureReachedAfter(PressureRampTime);
        }

        public void StartSimulatePressure(TimeSpan duration)
        {
            RaisePressureReachedAfter(duration);
        }

        public void NextPosition()
        {
            lock (sync)
            {
                nextPositionRequested = true;
                Monitor.PulseAll(sync);
            }
        }

        internal void Run(IEnumerable<JobCycle> cycles)
        {
            List<JobCycle> ordered = cycles.OrderBy(c => c.Index).ToList();
            int current;
            lock (sync)
            {
                current = ++job;
                IsBusy = true;
                nextPositionRequested = true;
                positionTrigger = false;
                pressureTrigger = false;
                Monitor.PulseAll(sync);
            }
            new Thread(() => RunCycles(current, ordered)) { IsBackground = true, Name = "INTACT1" }.Start();
        }

        internal void Stop()
        {
            lock (sync)
            {
                job++;
                IsBusy = false;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Each position is travelled to once the previous one is done with NextPosition; after
        /// the last cycle the station travels home and the job is done.
        /// </summary>
        private void RunCycles(int current, List<JobCycle> cycles)
        {
            for (int i = 0; i <= cycles.Count; i++)
            {
                lock (sync)
                {
                    while (!nextPositionRequested)
                    {
                        if (current != job)
                        {
                            return;
                        }
                        Monitor.Wait(sync);
                    }
                    nextPositionRequested = false;
                }
                if (!Wait(current, TravelTime))
                {
                    return;
                }
                if (i < cycles.Count)
                {
                    Raise(current, ref positionTrigger, () => CyclePositionReached);
                }
            }
            lock (sync)
            {
                if (current != job)
                {
                    return;
                }
                IsBusy = false;
            }
            OperationDone?.Invoke(this, EventArgs.Empty);
        }

        private void RaisePressureReachedAfter(TimeSpan delay)
        {
            int current;
            lock (sync)
            {
                current = job;
            }
            new Thread(() =>
                {
                    if (Wait(current, delay))
                    {
                        Raise(current, ref pressureTrigger, () => CyclePressureReached);
                    }
                }) { IsBackground = true, Name = "INTACT1 pressure" }.Start();
        }

        /// <summary>
        /// Waits while the trigger is still set from the last time, then sets it and raises the
        /// event; nothing is raised once the job has been stopped.
        /// </summary>
        private void Raise(int current, ref bool trigger, Func<EventHandler> handler)
        {
            lock (sync)
            {
                while (trigger && current == job)
                {
                    Monitor.Wait(sync);
                }
                if (current != job)
                {
                    return;
                }
                trigger = true;
            }
            handler()?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns false when the job is stopped before the time is over.
        /// </summary>
        private bool Wait(int current, TimeSpan time)
        {
            DateTime end = DateTime.UtcNow + time;
            lock (sync)
            {
                while (current == job)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return true;
                    }
                    Monitor.Wait(sync, left);
                }
                return false;
            }
        }
    }
}

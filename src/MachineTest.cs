/*
 * Runs tire inspection tests on a machine site and passes vision server callbacks to the active
 * acquisition mode. The constructor registers four callbacks, initializes the vision server, reads
 * the timeouts and builds the Site. IPMode or the program's EvacMode then picks the symmetric or
 * unsymmetric mode, and a switch stops and uninitializes the old mode before the new one starts.
 * StartTest runs the test sequence on a worker task and polls INTACT1's busy state between steps,
 * while StopTest only raises a flag that the sequence checks between steps. Server callbacks are
 * posted to the synchronization context captured at construction and go to whichever mode is
 * current when they run.
 */
using System.Threading;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using System.Configuration;
using System.Collections.Generic;
using IntactVisionServerInterop;
using NeoIntactTwinCatMini;

namespace NeoIntactMachineTest
{
    using IntactVisionServer = IntactVisionServerInterop.IntactVisionServer;
    class MachineTest : IDisposable
    {
        /// <summary>
        /// These are static, so the delegates handed to the vision server stay referenced as long
        /// as the type is loaded; each new instance overwrites them with its own handlers before
        /// registering.
        /// </summary>
        private static NotifyCameraFreeDelegate NotifyCameraFreeDelegate;
        private static NotifyNewResultDelegate NotifyNewResultDelegate;
        private static NotifyImageProcessingSuspendedDelegate NotifyImageProcessingSuspendedDelegate;
        private static NotifyImageProcessingResumedDelegate NotifyImageProcessingResumedDelegate;

        private IMainWindow MainWindow { get; set; }
        private Site Site { get; set; }
        private NeoIntactTestProgram Program { get; set; }
        private ImageProcessingMode ipMode;
        private IMode Mode { get; set; }
        private TimeSpan FlipTimeout { get; set; }
        private TimeSpan LoadTimeout { get; set; }
        private SynchronizationContext synchronizationContext;
        public MachineTest(IMainWindow mainWindow)
        {
            // The OnNotify handlers post their work to this context, so it runs on the thread that
            // built this object whatever thread the callback came on.
            synchronizationContext = SynchronizationContext.Current;
            this.MainWindow = mainWindow;
            string path = Process.GetCurrentProcess().MainModule.FileName;

            NotifyCameraFreeDelegate = OnNotifyCameraFree;
            NotifyNewResultDelegate = OnNotifyNewResult;
            NotifyImageProcessingSuspendedDelegate = OnNotifyImageProcessingSuspended;
            NotifyImageProcessingResumedDelegate = OnNotifyImageProcessingResumed;
            IntactVisionServer.RegisterCallbackHandlers(NotifyCameraFreeDelegate, NotifyNewResultDelegate, NotifyImageProcessingSuspendedDelegate, NotifyImageProcessingResumedDelegate);

            IntactVisionServer.Initialize(path);

            // Both settings are whole seconds and must exist and parse, otherwise int.Parse throws
            // and construction fails; for example "30" gives a 30 s timeout.
            int flipTimeoutS = int.Parse(ConfigurationManager.AppSettings["FlipTimeoutS"]);
            int loadTimeoutS = int.Parse(ConfigurationManager.AppSettings["LoadTimeoutS"]);

            FlipTimeout = TimeSpan.FromSeconds(flipTimeoutS);
            LoadTimeout = TimeSpan.FromSeconds(loadTimeoutS);
            bool fakeHardware = bool.Parse(ConfigurationManager.AppSettings["DebugFakeHardware"]);
            // If building the real site throws, the message is shown and a fake-hardware site is
            // used instead, so the object can still be used without the machine.
            try
            {
                Site = new Site(fakeHardware);
            }
            catch (Exception exc)
            {
                this.MainWindow.ShowText(exc.Message);
                Site = new Site(true);
            }
            IsTestRunning = false;
            StopRequested = false;
        }

        public bool IsLooping { get; set; }

        /// <summary>
        /// Setting a mode creates and initializes it at once. Setting the mode that is already
        /// active does nothing, and any other enum value only stores the field.
        /// </summary>
        public ImageProcessingMode IPMode
        {
            get => ipMode;
            set
            {
                ipMode = value;
                switch(ipMode)
                {
                    case ImageProcessingMode.Symmetric:
                        RunSymmetricLoadMode();
                        break;
                    case ImageProcessingMode.Unsymmetric:
                        RunUnsymmetricLoadMode();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns at once. The test runs on a thread-pool task and reports through MainWindow, and
        /// every path through its try block ends with NotifyTestStopped.
        /// </summary>
        public void StartTest()
        {
            // Jobs are cleared before the running check, so a call made while a test runs still
            // clears the site's jobs.
            Site.ClearAllJobs();
            if (IsTestRunning)
            {
                return;
            }
            // The flag is set before the task starts, so a second quick StartTest call sees it.
            IsTestRunning = true;
            Task.Run(
                () =>
                {
                    // The program's evacuation mode overrides IPMode for this run. With no
                    // program, or with any other value, the current Mode stays.
                    if(Program?.EvacMode == "symmetric")
                    {
                        RunSymmetricLoadMode();
                    }
                    else if(Program?.EvacMode == "unsymmetric")
                    {
                        RunUnsymmetricLoadMode();
                    }

                    try
                    {
                        // Returning here still runs the finally block, which clears the flags and
                        // notifies the window.
                        if (Program == null)
                        {
                            MainWindow.ShowText("No program loaded");
                            return;
                        }

                        do
                        {
                            // Each pass pushes the program's load spec to the mode, which uses it
                            // when INTACT1 reports the cycle position.
                            Mode.SetLoadSpec(Program.SimulatePressure, Program.Pressure, Program.PressureSimulationDuration, Program.DelayBeforeAcquisition);
                            Stopwatch stopwatch;
                            if (Program.DoTransportBack)
                            {
                                try
                                {
                                    Site.LoadTire();
                                }
                                catch (Exception exc)
                                {
                                    MainWindow.ShowText("Load tire failed: " + exc.Message);
                                    return;
                                }
                            }

                            // StopRequested is checked only between steps, so a stop raised during
                            // a wait or a transport takes effect at the next check.
                            if (StopRequested)
                            {
                                return;
                            }
                            try
                            {
                                // One tolerance value serves all three measurements, and each
                                // measurement is enabled by its own flag.
                                if (!Site.CheckTireInIntact(Program.CheckTireOuterDiameter, Program.TireOuterDiameter, Program.CheckTireTolerance,
                                                       Program.CheckTireInnerDiameter, Program.TireInnerDiameter, Program.CheckTireTolerance,
                                                       Program.CheckTireWidth, Program.TireWidth, Program.CheckTireTolerance))
                                {
                                    MainWindow.ShowText("Tire checking failed");
                                    return;
                                }
                            }
                            catch (Exception exc)
                            {
                                MainWindow.ShowText("Tire checking failed: " + exc.Message);
                                return;
                            }

                            // With transport or flip the job is loaded as it is; otherwise a
                            // confirmation cycle for exhausting air is appended.
                            if (Program.DoTransportBack || Program.DoFlip)
                            {
                                Site.LoadProgramForTireOnIntact1(Program.Job);
                            }
                            else
                            {
                                List<JobCycle> jobCycles = Program.Job.ToList();
                                // The added cycle takes the index after the last one: if the last
                                // cycle has index 4, the new one gets 5. Last throws if the job is
                                // empty.
                                jobCycles.Add(new JobCycle(jobCycles.Last().Index + 1, CycleType.ConfirmationExhaustingAir));
                                Site.LoadProgramForTireOnIntact1(jobCycles);
                            }

                            if (StopRequested)
                            {
                                return;
                            }

                            stopwatch = new Stopwatch();

                            stopwatch.Start();
                            // Polls every 250 ms, first for INTACT1 to become busy and then for it
                            // to finish, with a fresh LoadTimeout for each phase; for example, 30
                            // s allows about 120 polls.
                            while (!Site.INTACT1.IsBusy)
                            {
                                Thread.Sleep(250);
                                if (stopwatch.Elapsed > LoadTimeout)
                                {
                                    MainWindow.ShowText("Start test timeout");
                                    return;
                                }
                            }

                            stopwatch.Restart();
                            while (Site.INTACT1.IsBusy)
                            {
                                Thread.Sleep(250);
                                if (stopwatch.Elapsed > LoadTimeout)
                                {
                                    MainWindow.ShowText("Test timeout");
                                    return;
                                }
                            }

                            // Reset stops and zeros the stopwatch, so the flip phase below starts
                            // timing from zero.
                            stopwatch.Reset();

                            MainWindow.StoreResults();

                            if (StopRequested)
                            {
                                return;
                            }
                            // After a flip the job runs a second time on the turned tire and its
                            // results are stored again. The busy phase is bounded by FlipTimeout
                            // instead of LoadTimeout.
                            if (Program.DoFlip)
                            {
                                Site.FlipTire();

                                // Blocks this worker thread for the configured delay before the
                                // job is loaded.
                                Task.Delay(Program.DelayAfterFlip).Wait();

                                Site.LoadProgramForTireOnIntact1(Program.Job);

                                stopwatch.Start();
                                while (!Site.INTACT1.IsBusy)
                                {
                                    Thread.Sleep(250);
                                    if (stopwatch.Elapsed > LoadTimeout)
                                    {
                                        MainWindow.ShowText("Start test timeout");
                                        return;
                                    }
                                }

                                stopwatch.Restart();
                                while (Site.INTACT1.IsBusy)
                                {
                                    Thread.Sleep(250);
                                    if (stopwatch.Elapsed > FlipTimeout)
                                    {
                                        MainWindow.ShowText("Test timeout");
                                        return;
                                    }
                                }

                                stopwatch.Reset();

                                MainWindow.StoreResults();
                            }

                            if (StopRequested)
                            {
                                return;
                            }
                            if (Program.DoTransportBack)
                            {
                                Site.UnloadTire();

                                Task.Delay(Program.DelayAfterTransportBack).Wait();
                            }
                            if (StopRequested)
                            {
                                return;
                            }
                        }
                        while (IsLooping);
                        // Reached only when IsLooping is false at the end of a full pass; an early
                        // return skips this message.
                        MainWindow.ShowText("Continuous test finished");
                    }
                    finally
                    {
                        // Cleared here so that a later StartTest can run and a stop request does
                        // not carry over into it.
                        IsTestRunning = false;
                        StopRequested = false;
                        MainWindow.NotifyTestStopped();
                    }
                }
            );
        }

        public bool IsTestRunning { get; private set; }

        private bool StopRequested { get; set; }

        /// <summary>
        /// Only requests a stop. The sequence ends at its next check or when a wait times out, and
        /// the finally block then reports that it stopped.
        /// </summary>
        public void StopTest()
        {
            if (!IsTestRunning)
            {
                return;
            }
            StopRequested = true;
        }

        public void LoadProgram(string path)
        {
            // Replaces the program for the next StartTest. A running test reads the property at
            // each step, so it uses the new program from then on.
            Program = ProgramReader.ReadProgram(path);
        }

        private void StartAcquisition()
        {
            Mode.StartAcquisition();
        }

        private void StopAcquisition()
        {
            Mode.StopAcquisition();
        }

        private void SuspendAcquisition()
        {
            Mode.SuspendAcquisition();
        }

        private void ResumeAcquisition()
        {
            Mode.ResumeAcquisition();
        }

        /// <summary>
        /// Only one mode holds the INTACT1 event handlers at a time. The old mode is stopped and
        /// uninitialized before the new one is created, and the new one assigns its own handlers in
        /// Initialize.
        /// </summary>
        private void RunUnsymmetricLoadMode()
        {
            if (Mode is UnsymmetricMode)
            {
                return;
            }
            if (Mode != null)
            {
                Mode.StopAcquisition();
                Mode.Uninitialize();
            }
            Mode = new UnsymmetricMode(MainWindow, Site);
            Mode.Initialize();
        }

        private void RunSymmetricLoadMode()
        {
            if (Mode is SymmetricLoadMode)
            {
                return;
            }
            if (Mode != null)
            {
                Mode.StopAcquisition();
                Mode.Uninitialize();
            }
            Mode = new SymmetricLoadMode(MainWindow, Site);
            Mode.Initialize();
        }

        /// <summary>
        /// The lambda reads Mode when it runs on the captured context, so a mode switched in the
        /// meantime receives the notification. If there is no mode at post time, the notification
        /// is dropped.
        /// </summary>
        private void OnNotifyCameraFree(string cameraName)
        {
            if (Mode != null)
            {
                synchronizationContext.Post(o => Mode.OnNotifyCameraFree(cameraName), null);
            }
        }
        private void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
            if (Mode != null)
            {
                synchronizationContext.Post(o => Mode.OnNotifyNewResult(resultId, imageProcessorId), null);
            }
        }
        private void OnNotifyImageProcessingSuspended(int groupId)
        {
            if(Mode != null)
            {
                synchronizationContext.Post(o => Mode.OnNotifyImageProcessingSuspended(groupId), null);
            }
        }
        private void OnNotifyImageProcessingResumed(int groupId)
        {
            if(Mode != null)
            {
                synchronizationContext.Post(o => Mode.OnNotifyImageProcessingResumed(groupId), null);
            }
        }

        private bool disposedValue = false;

        /// <summary>
        /// The vision server is released even when called from the finalizer, the site only by
        /// Dispose; the flag makes any repeated call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing && Site != null)
                {
                    Site.Dispose();
                }
                IntactVisionServer.Release();
                disposedValue = true;
            }
        }

        ~MachineTest()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

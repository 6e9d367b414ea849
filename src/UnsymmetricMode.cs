/*
 * Drives an inspection round in which each camera gets a plain image processor and reaching
 * pressure ends acquisition directly. A position-reached event waits, opens a group of ten
 * processors and starts real or simulated pressure. The pressure-reached event stops processing
 * and sends INTACT1 to the next position. Results are collected per processor; once all have
 * reported, the group is closed and the results are fetched and shown on a background task.
 * Suspend and resume only report that they are unsupported, and camera-free, suspended and resumed
 * notifications are ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IntactVisionServer.Common;
using IntactVisionServerInterop;
using NeoIntactTwinCatMini;

namespace NeoIntactMachineTest
{
    using IntactVisionServer = IntactVisionServerInterop.IntactVisionServer;
    class UnsymmetricMode : IMode
    {
        private int groupId;
        /// <summary>
        /// Maps processor id to camera number; entries are removed one by one as results arrive.
        /// </summary>
        private Dictionary<int, int> imageProcessors;
        private List<Tuple<int, int>> resultIds = new List<Tuple<int, int>>();

        private IMainWindow MainWindow { get; set; }
        private Site Site { get; set; }
        private bool ActionTriggerReady {get; set;}

        private bool SimulatePressure { get; set; }
        private float Pressure { get; set; }
        private TimeSpan Duration { get; set; }
        private TimeSpan DelayBeforeAcquisition { get; set; }

        public UnsymmetricMode(IMainWindow mainWindow, Site site)
        {
            this.MainWindow = mainWindow;
            Site = site;
            Pressure = 0.0f;
            // Simulation lasts 2 s until SetLoadSpec supplies a duration.
            Duration = TimeSpan.FromSeconds(2.0);
        }

        public void SetLoadSpec(bool simulate, float pressure, TimeSpan duration, TimeSpan delayBeforeAcquisition)
        {
            SimulatePressure = simulate;
            Pressure = pressure;
            Duration = duration;
            DelayBeforeAcquisition = delayBeforeAcquisition;
        }

        public void Initialize()
        {
            // -1 marks that no group is open. Assigning the handlers replaces those of the
            // previous mode.
            groupId = -1;
            imageProcessors = new Dictionary<int, int>();

            if(Site != null)
            {
                Site.INTACT1.CyclePositionReached = Intact_CyclePositionReached;
                Site.INTACT1.CyclePressureReached = Intact_CyclePressureReached;
                Site.INTACT1.OperationDone = Intact_ActionTriggerChanged;
            }
        }

        public void Uninitialize()
        {
        }

        public void StartAcquisition()
        {
            // A group is created only when none is open, so a second position event in the same
            // round reuses the open group.
            if (groupId < 0)
            {
                resultIds.Clear();
                groupId = IntactVisionServer.CreateGroup();
                for (int i = 1; i <= 10; i++)
                {
                    int imp = IntactVisionServer.CreateImageProcessorForCamera("Camera_" + i, -1);

                    IntactVisionServer.AddImageProcessorToGroup(imp, groupId);
                    imageProcessors.Add(imp, i);
                }

                IntactVisionServer.StartImageProcessing(groupId);

                MainWindow.ShowText("Image processors started");
            }
        }

        public void StopAcquisition()
        {
            // The message is shown even when no group is open.
            if (groupId > 0)
            {
                IntactVisionServer.StopImageProcessing(groupId);
            }
            MainWindow.ShowText("Image processors stopped");
        }

        private void Intact_ActionTriggerChanged(object sender, EventArgs e)
        {
            ActionTriggerReady = true;
        }

        private void Intact_CyclePressureReached(object sender, EventArgs e)
        {
            // Runs as a task so the event's caller returns at once. Acquisition stops before
            // INTACT1 is moved to the next position.
            _ = Task.Run(() =>
                {
                    Site.INTACT1.ResetCyclePressureReachedTrigger();
                    StopAcquisition();
                    Site.INTACT1.NextPosition();
                }
            );
        }

        private void Intact_CyclePositionReached(object sender, EventArgs e)
        {
            _ = Task.Run(() =>
                {
                    Site.INTACT1.ResetCyclePositionReachedTrigger();

                    // The delay blocks only this task.
                    Task.Delay(DelayBeforeAcquisition).Wait();

                    StartAcquisition();

                    if (SimulatePressure)
                    {
                        Site.INTACT1.StartSimulatePressure(Duration);
                    }
                    else
                    {
                        Site.INTACT1.StartPressure(Pressure);
                    }
                }
            );
        }

        public void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
            MainWindow.ShowText("Res-ID " + resultId + " Proc-ID " + imageProcessorId);
            // An id that is not in the map, such as a repeat from a removed processor, makes the
            // indexer throw.
            resultIds.Add(Tuple.Create(resultId, imageProcessors[imageProcessorId]));

            imageProcessors.Remove(imageProcessorId);

            // After the last result the group is closed, and -1 lets the next StartAcquisition
            // open a new one.
            if (imageProcessors.Count == 0)
            {
                IntactVisionServer.CloseGroup(groupId);
                groupId = -1;

                // Each round keeps its own ids and results, so a round started meanwhile neither
                // changes them nor shows them again.
                List<Tuple<int, int>> roundResultIds = new List<Tuple<int, int>>(resultIds);
                _ = Task.Run(
                    () =>
                    {
                        Dictionary<Tuple<int, int>, IntactVisionResult> roundResults = new Dictionary<Tuple<int, int>, IntactVisionResult>();
                        foreach (Tuple<int, int> resIdInd in roundResultIds)
                        {
                            // GetResult is called once for each result id in the round's order,
                            // and each result is then shown with its camera number.
                            IntactVisionServer.GetResult(resIdInd.Item1, out byte[] videoImage, out byte[] resultImage, out double[] anomalies, out DateTime timeStamp);

                            IntactVisionResult result = new IntactVisionResult
                            {
                                VideoImage = videoImage,
                                ResultImage = resultImage,
                                Anomalies = anomalies,
                                TimeStamp = timeStamp
                            };
                            roundResults.Add(resIdInd, result);
                        }
                        foreach (Tuple<int, int> resIdInd in roundResults.Keys)
                        {
                            MainWindow.ShowResultImages(roundResults[resIdInd], resIdInd.Item2);
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Reached through IMode, for example from MachineTest. This mode has no suspended state,
        /// so nothing changes.
        /// </summary>
        public void SuspendAcquisition()
        {
            MainWindow.ShowText("Mode supports no suspending");
        }

        public void ResumeAcquisition()
        {
            MainWindow.ShowText("Mode supports no resuming");
        }

        public void OnNotifyCameraFree(string cameraName)
        {
        }

        public void OnNotifyImageProcessingSuspended(int groupId)
        {

        }

        public void OnNotifyImageProcessingResumed(int groupId)
        {

        }
    }
}

/*
 * Drives one symmetric-load inspection round from INTACT1 events and vision server notifications.
 * A position-reached event waits, opens an image-processing group with a symmetric-load processor
 * for each of ten cameras, and starts real or simulated pressure. The first pressure-reached event
 * suspends processing and the second stops it. While the PLC is in control, the server's suspended
 * notification resumes processing and the resumed notification sets pressure to 0. Once every
 * processor has reported, the group is closed and the results are fetched and shown on a
 * background task, and ten free-camera notifications send INTACT1 to the next position.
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
    class SymmetricLoadMode : IMode
    {
        private int groupId;
        /// <summary>
        /// Maps image processor id to camera number 1 to 10. An entry is removed when its processor
        /// delivers a result, so the map empties as the round completes.
        /// </summary>
        private Dictionary<int, int> imageProcessors;
        /// <summary>
        /// Holds pairs of result id and camera number for the current round; the list is cleared
        /// when a new group is created.
        /// </summary>
        private List<Tuple<int, int>> resultIds = new List<Tuple<int, int>>();
        private List<string> freeCameras;

        private IMainWindow MainWindow { get; set; }
        private Site Site { get; set; }
        private bool ActionTriggerReady {get; set;}
        /// <summary>
        /// Counts pressure-reached events within a cycle. At 0 the next event is the first and
        /// suspends acquisition; any other value makes the event stop acquisition and reset the
        /// count to 0.
        /// </summary>
        private int PressureReachedCount {get; set;}

        /// <summary>
        /// True from a position-reached event until the second pressure-reached event; only during
        /// that span do the suspend and resume notifications act.
        /// </summary>
        private bool ControlledByPLC { get; set; } = false;

        private bool SimulatePressure { get; set; }
        private float Pressure { get; set; }
        private TimeSpan Duration { get; set; }
        private TimeSpan DelayBeforeAcquisition { get; set; }

        public SymmetricLoadMode(IMainWindow mainWindow, Site site)
        {
            this.MainWindow = mainWindow;
            Site = site;
            Pressure = 0.0f;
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
            // -1 marks that no group is open, and StartAcquisition creates a group only then.
            // Assigning the INTACT1 handlers replaces those of any previous mode.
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
            if (groupId < 0)
            {
                resultIds.Clear();
                freeCameras = new List<string>();

                groupId = IntactVisionServer.CreateGroup();

                // Cameras are named Camera_1 to Camera_10. A processor id that is already in the
                // map makes Add throw.
                for (int i = 1; i <= 10; i++)
                {
                    int imp = IntactVisionServer.CreateSymmetricLoadProcessorForCamera("Camera_" + i, -1);

                    IntactVisionServer.AddImageProcessorToGroup(imp, groupId);
                    imageProcessors.Add(imp, i);
                }

                IntactVisionServer.StartImageProcessing(groupId);

                MainWindow.ShowText("Image processors started");
            }
        }

        public void StopAcquisition()
        {
            if (groupId > 0)
            {
                MainWindow.ShowText("  Calling StopImageProcessing");
                IntactVisionServer.StopImageProcessing(groupId);
            }
        }

        public void SuspendAcquisition()
        {
            if (groupId > 0)
            {
                MainWindow.ShowText("  Calling SuspendImageProcessing");
                IntactVisionServer.SuspendImageProcessing(groupId);
            }
        }

        public void ResumeAcquisition()
        {
            if (groupId > 0)
            {
                MainWindow.ShowText("  Calling ResumeImageProcessing");
                IntactVisionServer.ResumeImageProcessing(groupId);
            }
        }

        private void Intact_ActionTriggerChanged(object sender, EventArgs e)
        {
            ActionTriggerReady = true;
        }

        private void Intact_CyclePositionReached(object sender, EventArgs e)
        {
            // The sequence runs on a thread-pool task, so the event's caller returns before the
            // delay and the hardware calls.
            _ = Task.Run(() =>
                {
                    MainWindow.ShowText(">CyclePositionReached-Handler");
                    ControlledByPLC = true;
                    PressureReachedCount = 0;
                    
                    MainWindow.ShowText("  ResetCyclePositionReachedTrigger");
                    Site.INTACT1.ResetCyclePositionReachedTrigger();

                    MainWindow.ShowText("  Connect");

                    MainWindow.ShowText("  Delay");
                    Task.Delay(DelayBeforeAcquisition).Wait();

                    MainWindow.ShowText("  StartAcquisition");
                    StartAcquisition();
                    
                    MainWindow.ShowText("  StartPressure");
                    if (SimulatePressure)
                    {
                        Site.INTACT1.StartSimulatePressure(Duration);
                    }
                    else
                    {
                        Site.INTACT1.StartPressure(Pressure);
                    }
                    MainWindow.ShowText("CyclePositionReached-Handler<");
                }
            );
        }

        private void Intact_CyclePressureReached(object sender, EventArgs e)
        {
            // The count is read when the event fires, before the task below increments it.
            if (PressureReachedCount == 0)
            {
                _ = Task.Run(() =>
                {
                    MainWindow.ShowText("> 1. CyclePressureReached");

                    PressureReachedCount++;
                    
                    MainWindow.ShowText("  ResetCyclePressureReachedTrigger");
                    Site.INTACT1.ResetCyclePressureReachedTrigger();
                    
                    MainWindow.ShowText("  SuspendAcquisition");
                    SuspendAcquisition();
                    
                    MainWindow.ShowText("1. CyclePressureReached<");
                }
                );
            }
            else
            {
                _ = Task.Run(() =>
                {
                    MainWindow.ShowText("> 2. CyclePressureReached");

                     ControlledByPLC = false;
                     PressureReachedCount = 0;

                     MainWindow.ShowText("  ResetCyclePressureReachedTrigger");
                     Site.INTACT1.ResetCyclePressureReachedTrigger();

                     MainWindow.ShowText("  StopAcquisition");
                     StopAcquisition();
                     
                     MainWindow.ShowText("2. CyclePressureReached<");
                 }
                );
            }
        }

        public void OnNotifyNewResult(int resultId, int imageProcessorId)
        {
            MainWindow.ShowText("Res-ID " + resultId + " Proc-ID " + imageProcessorId);
            // The indexer throws if the processor id is not in the map, for example on a second
            // result from a processor already removed.
            resultIds.Add(Tuple.Create(resultId, imageProcessors[imageProcessorId]));

            imageProcessors.Remove(imageProcessorId);

            // When the last of the ten processors has reported, the group is closed, and -1 lets
            // the next position-reached event open a new one.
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

        public void OnNotifyImageProcessingSuspended(int groupId)
        {
            // Notifications for other groups are ignored. After CloseGroup the field is -1, so
            // late notifications for the closed group are ignored too.
            if (groupId == this.groupId)
            {
                MainWindow.ShowText("OnNotifySuspended");
                if(ControlledByPLC)
                {
                    MainWindow.ShowText("OnNotifySuspended ResumeAcquisition");
                    ResumeAcquisition();
                }
            }
        }

        public void OnNotifyImageProcessingResumed(int groupId)
        {
            if (groupId == this.groupId)
            {
                MainWindow.ShowText("OnNotifyResumed");
                // Under PLC control, a resume is followed by a pressure of 0.
                if(ControlledByPLC)
                {
                    MainWindow.ShowText("OnNotifyResumed StartPressure 0");
                    Site?.INTACT1.StartPressure(0);
                }
            }
        }

        public void OnNotifyCameraFree(string cameraName)
        {
            MainWindow.ShowText($"{cameraName} is free");

            freeCameras.Add(cameraName);
            // Exactly ten notifications trigger the move, and duplicates count too. The list is
            // replaced only when a new group is created, so further notifications in the same
            // round go past 10 and send nothing.
            if (freeCameras.Count == 10)
            {
                MainWindow.ShowText("Send next position");
                Site?.INTACT1.NextPosition();
            }
        }
    }
}

/*
 * Declares two image processing modes and two interfaces: one for a test mode, driven through its
 * load spec, initialization, acquisition start, stop, suspend and resume, and notified when a
 * camera is free, a result is ready or image processing pauses or resumes; and one for a window
 * that shows result images and info text, stores results and learns the test stopped.
 */
using System;
using IntactVisionServer.Common;

namespace NeoIntactMachineTest {
    /// <summary>
    /// The explicit values fix the mapping, so an integer 0 or 1 casts to these two members.
    /// </summary>
    enum ImageProcessingMode {
        Symmetric = 0,
        Unsymmetric = 1
    }

    interface IMode {
        void SetLoadSpec(bool simulate, float pressure, TimeSpan duration, TimeSpan delayBeforeAcquisition);

        void Initialize();

        void Uninitialize();

        void StartAcquisition();

        void StopAcquisition();

        void SuspendAcquisition();

        void ResumeAcquisition();

        void OnNotifyCameraFree(string cameraName);

        void OnNotifyNewResult(int resultId, int imageProcessorId);

        void OnNotifyImageProcessingSuspended(int groupId);

        void OnNotifyImageProcessingResumed(int groupId);
    }

    interface IMainWindow {
        void ShowResultImages(IntactVisionResult intactVisionResult, int cameraNr);

        void WriteInfoResult(int id, string text);

        void WriteInfoVideo(int id, string text);

        void ShowText(string text);

        void StoreResults();

        void NotifyTestStopped();
    }
}

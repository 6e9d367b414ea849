// Stand-in for the vision server's interop (outside code of the machine maker, not to be had
// here): no cameras, no image processing. It keeps groups of processors, one per camera, and when
// a group is stopped each processor finishes with a result whose images are small BMP files made
// from the camera and the result. Callbacks come from the server's own thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using IntactVisionServer.Common;

namespace IntactVisionServerInterop
{
    public delegate void NotifyCameraFreeDelegate(string cameraName);

    public delegate void NotifyNewResultDelegate(int resultId, int imageProcessorId);

    public delegate void NotifyImageProcessingSuspendedDelegate(int groupId);

    public delegate void NotifyImageProcessingResumedDelegate(int groupId);

    public static class IntactVisionServer
    {
        private static readonly object sync = new object();

        private static NotifyCameraFreeDelegate notifyCameraFree;
        private static NotifyNewResultDelegate notifyNewResult;
        private static NotifyImageProcessingSuspendedDelegate notifyImageProcessingSuspended;
        private static NotifyImageProcessingResumedDelegate notifyImageProcessingResumed;

        private static BlockingCollection<Action> callbacks;
        private static int lastGroupId;
        private static int lastProcessorId;
        private static int lastResultId;
        private static Dictionary<int, string> processorCameras;
        private static Dictionary<int, List<int>> groups;
        private static Dictionary<int, IntactVisionResult> results;

        public static void RegisterCallbackHandlers(NotifyCameraFreeDelegate cameraFree, NotifyNewResultDelegate newResult,
                                                    NotifyImageProcessingSuspendedDelegate suspended, NotifyImageProcessingResumedDelegate resumed)
        {
            notifyCameraFree = cameraFree;
            notifyNewResult = newResult;
            notifyImageProcessingSuspended = suspended;
            notifyImageProcessingResumed = resumed;
        }

        public static void Initialize(string path)
        {
            lock (sync)
            {
                lastGroupId = 0;
                lastProcessorId = 0;
                lastResultId = 0;
                processorCameras = new Dictionary<int, string>();
                groups = new Dictionary<int, List<int>>();
                results = new Dictionary<int, IntactVisionResult>();
                BlockingCollection<Action> queue = new BlockingCollection<Action>();
                callbacks = queue;
                new Thread(() =>
                    {
                        foreach (Action callback in queue.GetConsumingEnumerable())
                        {
                            callback();
                        }
                    }) { IsBackground = true, Name = "IntactVisionServer" }.Start();
            }
        }

        public static void Release()
        {
            lock (sync)
            {
                callbacks?.CompleteAdding();
                callbacks = null;
                processorCameras = null;
                groups = null;
                results = null;
            }
        }

        public static int CreateGroup()
        {
            lock (sync)
            {
                groups.Add(++lastGroupId, new List<int>());
                return lastGroupId;
            }
        }

        public static int CreateImageProcessorForCamera(string cameraName, int parameterSet)
        {
            lock (sync)
            {
                processorCameras.Add(++lastProcessorId, cameraName);
                return lastProcessorId;
            }
        }

        public static int CreateSymmetricLoadProcessorForCamera(string cameraName, int parameterSet)
        {
            return CreateImageProcessorForCamera(cameraName, parameterSet);
        }

        public static void AddImageProcessorToGroup(int imageProcessorId, int groupId)
        {
            lock (sync)
            {
                groups[groupId].Add(imageProcessorId);
            }
        }

        public static void StartImageProcessing(int groupId)
        {
        }

        /// <summary>
        /// Each processor of the group keeps its result under a new id, reports it and then
        /// reports its camera free.
        /// </summary>
        public static void StopImageProcessing(int groupId)
        {
            lock (sync)
            {
                foreach (int processorId in groups[groupId])
                {
                    int resultId = ++lastResultId;
                    string cameraName = processorCameras[processorId];
                    int shade = cameraName.GetHashCode();
                    results.Add(resultId, new IntactVisionResult
                    {
                        VideoImage = Bitmap(shade, 0),
                        ResultImage = Bitmap(shade, resultId),
                        Anomalies = new double[0],
                        TimeStamp = DateTime.Now
                    });
                    Post(() => notifyNewResult?.Invoke(resultId, processorId));
                    Post(() => notifyCameraFree?.Invoke(cameraName));
                }
            }
        }

        public static void SuspendImageProcessing(int groupId)
        {
            Post(() => notifyImageProcessingSuspended?.Invoke(groupId));
        }

        public static void ResumeImageProcessing(int groupId)
        {
            Post(() => notifyImageProcessingResumed?.Invoke(groupId));
        }

        public static void CloseGroup(int groupId)
        {
            lock (sync)
            {
                foreach (int processorId in groups[groupId])
                {
                    processorCameras.Remove(processorId);
                }
                groups.Remove(groupId);
            }
        }

        public static void GetResult(int resultId, out byte[] videoImage, out byte[] resultImage, out double[] anomalies, out DateTime timeStamp)
        {
            IntactVisionResult result;
            lock (sync)
            {
                result = results[resultId];
            }
            videoImage = result.VideoImage;
            resultImage = result.ResultImage;
            anomalies = result.Anomalies;
            timeStamp = result.TimeStamp;
        }

        private static void Post(Action callback)
        {
            lock (sync)
            {
                callbacks?.Add(callback);
            }
        }

        /// <summary>
        /// A 32 x 24 BMP file, 24 bits a pixel: a gradient tinted by the camera, with a band whose
        /// height follows the result (none for a video image).
        /// </summary>
        private static byte[] Bitmap(int shade, int resultId)
        {
            const int width = 32, height = 24, size = 54 + width * height * 3;
            using (MemoryStream stream = new MemoryStream(size))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)'B');
                writer.Write((byte)'M');
                writer.Write(size);
                writer.Write(0);
                writer.Write(54);
                writer.Write(40);
                writer.Write(width);
                writer.Write(height);
                writer.Write((short)1);
                writer.Write((short)24);
                writer.Write(0);
                writer.Write(width * height * 3);
                writer.Write(2835);
                writer.Write(2835);
                writer.Write(0);
                writer.Write(0);
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        bool band = y < resultId % height;
                        writer.Write((byte)(x * 8));
                        writer.Write((byte)(band ? 255 : y * 10));
                        writer.Write((byte)shade);
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}

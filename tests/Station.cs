using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using IntactVisionServer.Common;
using Xunit;

// The vision server is static, so tests that use it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeoIntactMachineTest.Tests
{
    /// <summary>
    /// The program's MachineTest on a thread of its own with a single-threaded
    /// SynchronizationContext, as the window's UI thread is, and a recording window in place of
    /// MainWindow.
    /// </summary>
    sealed class Station : SynchronizationContext, IMainWindow, IDisposable
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly List<string> texts = new List<string>();
        private readonly List<Tuple<IntactVisionResult, int>> shown = new List<Tuple<IntactVisionResult, int>>();
        private readonly ManualResetEventSlim stopped = new ManualResetEventSlim();

        public Station()
        {
            new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach (Action action in queue.GetConsumingEnumerable())
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception exc)
                        {
                            Errors.Add(exc);
                        }
                    }
                }) { IsBackground = true }.Start();
            MachineTest = OnThread(() => new MachineTest(this));
        }

        public MachineTest MachineTest { get; }

        /// <summary>
        /// What threw on the UI thread, where a window would have crashed.
        /// </summary>
        public ConcurrentBag<Exception> Errors { get; } = new ConcurrentBag<Exception>();

        public int StoreCount;

        public string[] Texts
        {
            get { lock (texts) return texts.ToArray(); }
        }

        /// <summary>
        /// Each result shown, with its camera number, as often as it was shown.
        /// </summary>
        public Tuple<IntactVisionResult, int>[] Results
        {
            get { lock (shown) return shown.ToArray(); }
        }

        /// <summary>
        /// Writes a copy of the shipped example program in which each named element gets the
        /// value that follows its name, or is removed where that value is null.
        /// </summary>
        public static string WriteExample(params string[] nameValuePairs)
        {
            XDocument program = XDocument.Load("ExampleProgram.xml");
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                XElement element = program.Descendants().First(e => e.Name.LocalName == nameValuePairs[i]);
                if (nameValuePairs[i + 1] == null)
                {
                    element.Remove();
                }
                else
                {
                    element.Value = nameValuePairs[i + 1];
                }
            }
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            program.Save(path);
            return path;
        }

        public T OnThread<T>(Func<T> function)
        {
            TaskCompletionSource<T> done = new TaskCompletionSource<T>();
            queue.Add(() =>
                {
                    try
                    {
                        done.SetResult(function());
                    }
                    catch (Exception exc)
                    {
                        done.SetException(exc);
                    }
                });
            return done.Task.Result;
        }

        /// <summary>
        /// Loads a copy of the example program with short delays and the given changes, as Load
        /// Program does.
        /// </summary>
        public void Load(params string[] nameValuePairs)
        {
            string path = WriteExample(new[] { "delay_after_flip", "00:00:00", "delay_after_transport_back", "00:00:00",
                                               "delay_before_acquisition", "00:00:00" }.Concat(nameValuePairs).ToArray());
            OnThread(() =>
                {
                    MachineTest.LoadProgram(path);
                    return 0;
                });
        }

        /// <summary>
        /// Starts a test as the Run button does.
        /// </summary>
        public void Start(bool loop = false)
        {
            OnThread(() =>
                {
                    MachineTest.IsLooping = loop;
                    MachineTest.StartTest();
                    return 0;
                });
        }

        /// <summary>
        /// Waits until the window is told that the test stopped; nothing may have thrown on the
        /// UI thread.
        /// </summary>
        public void WaitStopped()
        {
            Assert.True(stopped.Wait(TimeSpan.FromSeconds(30)), "the test did not stop");
            Assert.Empty(Errors);
        }

        public void Run()
        {
            Start();
            WaitStopped();
        }

        public int Count(string text)
        {
            return Texts.Count(t => t == text);
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            queue.Add(() => d(state));
        }

        public void ShowResultImages(IntactVisionResult intactVisionResult, int cameraNr)
        {
            lock (shown) shown.Add(Tuple.Create(intactVisionResult, cameraNr));
        }

        public void WriteInfoResult(int id, string text)
        {
        }

        public void WriteInfoVideo(int id, string text)
        {
        }

        public void ShowText(string text)
        {
            lock (texts) texts.Add(text);
        }

        public void StoreResults()
        {
            Interlocked.Increment(ref StoreCount);
        }

        public void NotifyTestStopped()
        {
            stopped.Set();
        }

        public void Dispose()
        {
            MachineTest.Dispose();
        }
    }
}

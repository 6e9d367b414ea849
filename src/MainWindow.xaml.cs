/*
 * Main window of a WPF machine test tool: user actions such as loading a program, choosing a mode
 * and running or stopping are passed to a MachineTest, which reports back through the IMainWindow
 * methods. Those callbacks Post onto the synchronization context captured in the constructor, so
 * worker threads never touch controls directly. Window_Loaded must run first, because it resolves
 * the 5x4 grid of image cells by name; result and video images for ids 1..10 then land in
 * alternating columns. Clicking an image toggles a single-cell enlarged view, and StoreResults
 * copies the program file and writes every cell's image as BMP into a new timestamped folder.
 */
namespace NeoIntactMachineTest
{
    using NeoIntactTwinCatMini;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Input;
    using System.Configuration;
    using Microsoft.Win32;
    using System.Threading;
    using IntactVisionServer.Common;

    public partial class MainWindow : Window, IMainWindow
    {
        /// <summary>
        /// Holds the four controls of one grid cell so the callbacks can reach them by array index
        /// instead of by name lookup.
        /// </summary>
        internal class ImageCell
        {
            public Image CamImage;
            public TextBlock LabelId;
            public TextBlock LabelInfo;
            public ScrollViewer ScrollViewer;
        };

        /// <summary>
        /// True while one cell fills the whole grid; only ImageMouseLeftButtonDown flips it.
        /// </summary>
        bool isGridExpanded;
        /// <summary>
        /// Indexed [row, column]. Columns 0 and 2 hold result images and columns 1 and 3 hold video
        /// images. Entries stay null until Window_Loaded fills them, so every method that indexes
        /// this array relies on the window having loaded.
        /// </summary>
        ImageCell[,] imageCells = new ImageCell[5, 4];

        private LinkedList<String> ShownText { get; set; }
        /// <summary>
        /// Captured on the UI thread while the window is constructed; every IMainWindow callback
        /// Posts through it so control access happens on that thread.
        /// </summary>
        private SynchronizationContext synchronizationContext;

        private MachineTest MachineTest { get; set; }

        private String TestProgramFileName { get; set; }

        /// <summary>
        /// When true, no MachineTest is created and each call into it is skipped, so the window can
        /// be run on its own.
        /// </summary>
        private bool JustTestUI { get; set; }

        public MainWindow()
        {
            JustTestUI = false;

            // Take current synchronization context to invoke update from working threads.
            this.synchronizationContext = SynchronizationContext.Current;

            if (!JustTestUI)
            {
                // The window passes itself as the IMainWindow target. This runs before
                // InitializeComponent, so the named controls do not exist yet at this point.
                this.MachineTest = new MachineTest(this);
            }

            InitializeComponent();

            ShownText = new LinkedList<String>();
        }

        /// <summary>
        /// Depth-first search of the visual tree. It returns the first descendant of type T whose
        /// Name equals childName, or the first T of any name when childName is null or empty. It
        /// returns null when parent is null or nothing matches. Because it walks the visual tree,
        /// templates must already be applied, which is why it is used from Window_Loaded.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName)
           where T : DependencyObject
        {
            // Confirm parent is valid. 
            if (parent == null) return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                T childType = child as T;
                // Only children that are not T are descended into; a T whose name does not match
                // is skipped together with its subtree.
                if (childType == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else if (!string.IsNullOrEmpty(childName))
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }
                }
                else
                {
                    // child element found.
                    foundChild = (T)child;
                    break;
                }
            }

            return foundChild;
        }

        /// <summary>
        /// Callable from any thread. The newest line goes on top, prefixed with
        /// minute.second.millisecond without padding, so 14:05:07.089 gives "5.7.89: text".
        /// </summary>
        public void ShowText(String text)
        {
            // Post returns at once; the text update runs later on the UI thread.
            synchronizationContext.Post(new SendOrPostCallback(os =>
            {
                DateTime dt = DateTime.Now;
                resultText.Text = dt.Minute + "." + dt.Second + "." + dt.Millisecond + ": " + text + "\n" + resultText.Text;
            }), text);

        }

        /// <summary>
        /// Decodes the result and video byte arrays into bitmaps on the UI thread and places them
        /// into the result and video cells for cameraNr, which must be in 1..10.
        /// </summary>
        public void ShowResultImages(IntactVisionResult intactVisionResult, int cameraNr)
        {
            synchronizationContext.Post(new SendOrPostCallback(os =>
            {
                IntactVisionResult res = (IntactVisionResult)os;

                BitmapImage imgRes = null;
                BitmapImage imgVideo = null;


                using (MemoryStream memStream = new MemoryStream(res.ResultImage))
                {
                    imgRes = new BitmapImage();
                    imgRes.BeginInit();
                    imgRes.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    // OnLoad makes EndInit read the whole stream at once, so the bitmap stays
                    // usable after the using block disposes the MemoryStream.
                    imgRes.CacheOption = BitmapCacheOption.OnLoad;
                    imgRes.UriSource = null;
                    imgRes.StreamSource = memStream;
                    imgRes.EndInit();
                }

                using (MemoryStream memStream = new MemoryStream(res.VideoImage))
                {
                    imgVideo = new BitmapImage();
                    imgVideo.BeginInit();
                    imgVideo.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                    imgVideo.CacheOption = BitmapCacheOption.OnLoad;
                    imgVideo.UriSource = null;
                    imgVideo.StreamSource = memStream;
                    imgVideo.EndInit();
                }

                if (imgRes != null && imgVideo != null)
                {
                    // A cameraNr outside 1..10 makes GetResultIndices throw inside the posted
                    // callback, so the exception is raised on the UI thread, not in the caller.
                    GetResultImage(cameraNr).Source = imgRes;
                    GetVideoImage(cameraNr).Source = imgVideo;
                }
            }), intactVisionResult);
        }

        /// <summary>
        /// Sets the info label of the result cell for id 1..10 on the UI thread.
        /// </summary>
        public void WriteInfoResult(int id, String text)
        {
            synchronizationContext.Post(new SendOrPostCallback(os =>
            {
                int[] ind = GetResultIndices(id);
                imageCells[ind[0], ind[1]].LabelInfo.Text = text;
            }), null);
        }

        /// <summary>
        /// Same as WriteInfoResult, but for the video cell of id.
        /// </summary>
        public void WriteInfoVideo(int id, String text)
        {
            synchronizationContext.Post(new SendOrPostCallback(os =>
            {
                int[] ind = GetVideoIndices(id);
                imageCells[ind[0], ind[1]].LabelInfo.Text = text;
            }), null);
        }

        /// <summary>
        /// Posted so that the image Sources, which belong to the UI thread, are read on that
        /// thread.
        /// </summary>
        public void StoreResults()
        {
            synchronizationContext.Post(new SendOrPostCallback(os =>
            {
                StoreResultsInternal();
            }), null);
        }

        public void NotifyTestStopped()
        {
            synchronizationContext.Post(new SendOrPostCallback(os =>
            {
                // When the button was checked, this raises Unchecked, so butRun_Unchecked runs and
                // re-enables the controls that were locked at the start.
                butRun.IsChecked = false;
                butRun.Content = "Run Test";
            }), null);
        }

        /// <summary>
        /// Maps id 1..10 to row (id-1)/2, with column 0 for odd ids and 2 for even ids. For
        /// example, id 7 gives [3,0] and id 8 gives [3,2]. Any other id throws ArgumentException.
        /// </summary>
        private int[] GetResultIndices(int id)
        {
            switch (id)
            {
                case 1: return new int[] { 0, 0 };
                case 2: return new int[] { 0, 2 };
                case 3: return new int[] { 1, 0 };
                case 4: return new int[] { 1, 2 };
                case 5: return new int[] { 2, 0 };
                case 6: return new int[] { 2, 2 };
                case 7: return new int[] { 3, 0 };
                case 8: return new int[] { 3, 2 };
                case 9: return new int[] { 4, 0 };
                case 10: return new int[] { 4, 2 };
                default: throw new ArgumentException("GetResultImage: id not valid");
            }
        }

        /// <summary>
        /// Same rows as GetResultIndices, one column to the right: id 8 gives [3,3].
        /// </summary>
        private int[] GetVideoIndices(int id)
        {
            switch (id)
            {
                case 1: return new int[] { 0, 1 };
                case 2: return new int[] { 0, 3 };
                case 3: return new int[] { 1, 1 };
                case 4: return new int[] { 1, 3 };
                case 5: return new int[] { 2, 1 };
                case 6: return new int[] { 2, 3 };
                case 7: return new int[] { 3, 1 };
                case 8: return new int[] { 3, 3 };
                case 9: return new int[] { 4, 1 };
                case 10: return new int[] { 4, 3 };
                default: throw new ArgumentException("GetResultImage: id not valid");
            }
        }

        /// <summary>
        /// Returns the Image control of the result cell for id 1..10.
        /// </summary>
        private Image GetResultImage(int id)
        {
            int[] ind = GetResultIndices(id);
            return imageCells[ind[0], ind[1]].CamImage;
        }

        /// <summary>
        /// Returns the Image control of the video cell for id 1..10.
        /// </summary>
        private Image GetVideoImage(int id)
        {
            int[] ind = GetVideoIndices(id);
            return imageCells[ind[0], ind[1]].CamImage;
        }

        /// <summary>
        /// Gives the chosen row and column star size and every other row and column zero pixels, so
        /// one cell fills the grid. For row 2 and column 1, only RowDef2 and ColDef1 stay visible.
        /// The arrays follow the same order as imageCells.
        /// </summary>
        private void ExpandGrid(int row, int col)
        {
            RowDefinition[] rowDefinitions = new RowDefinition[] { RowDef0, RowDef1, RowDef2, RowDef3, RowDef4 };
            ColumnDefinition[] colDefinitions = new ColumnDefinition[] { ColDef0, ColDef1, ColDef2, ColDef3 };

            for (int r = 0; r < rowDefinitions.Length; r++)
            {
                if (row == r)
                {
                    rowDefinitions[r].Height = new GridLength(1, GridUnitType.Star);
                }
                else
                {
                    rowDefinitions[r].Height = new GridLength(0, GridUnitType.Pixel);
                }
            }

            for (int c = 0; c < colDefinitions.Length; c++)
            {
                if (col == c)
                {
                    colDefinitions[c].Width = new GridLength(1, GridUnitType.Star);
                }
                else
                {
                    colDefinitions[c].Width = new GridLength(0, GridUnitType.Pixel);
                }
            }
        }

        /// <summary>
        /// Restores equal star sizing for all five rows and four columns, undoing ExpandGrid.
        /// </summary>
        private void CompressGrid()
        {
            RowDef0.Height = new GridLength(1, GridUnitType.Star);
            RowDef1.Height = new GridLength(1, GridUnitType.Star);
            RowDef2.Height = new GridLength(1, GridUnitType.Star);
            RowDef3.Height = new GridLength(1, GridUnitType.Star);
            RowDef4.Height = new GridLength(1, GridUnitType.Star);

            ColDef0.Width = new GridLength(1, GridUnitType.Star);
            ColDef1.Width = new GridLength(1, GridUnitType.Star);
            ColDef2.Width = new GridLength(1, GridUnitType.Star);
            ColDef3.Width = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Linear search by reference over all 20 cells; returns [row, column], or null if the
        /// image is not in the grid.
        /// </summary>
        private int[] FindImage(Image image)
        {
            for (int r = 0; r < 5; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    if (imageCells[r, c].CamImage == image)
                    {
                        return new int[] { r, c };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Toggles between the grid and the enlarged view. The flag is shared across cells, but
        /// while expanded only the enlarged cell is visible, so the image clicked to collapse is
        /// the one whose Stretch and scroll bars were changed.
        /// </summary>
        private void ImageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image image = sender as Image;
            int[] ind = FindImage(image);

            ScrollViewer scrollViewer = imageCells[ind[0], ind[1]].ScrollViewer;

            int row = ind[0];
            int col = ind[1];

            if (!isGridExpanded)
            {
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                // Stretch.None shows the image at its own pixel size, and the visible scroll bars
                // let the user pan over it.
                image.Stretch = Stretch.None;
                ExpandGrid(row, col);
                isGridExpanded = true;
            }
            else
            {
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                // Uniform fits the whole image back into the cell, and the disabled scroll bars
                // stop panning.
                image.Stretch = Stretch.Uniform;
                CompressGrid();
                isGridExpanded = false;
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Run stays disabled until butLoadProgram_Click loads a program, so a test never
            // starts without one.
            butRun.IsEnabled = false;

            for (int r = 0; r < 5; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // Cell controls are found by name Content_ plus row and column digits, so row
                    // 2, column 3 is Content_23.
                    ContentControl contentControl = FindChild<ContentControl>(Application.Current.MainWindow, String.Format("Content_{0}{1}", r, c));
                    imageCells[r, c] = new ImageCell();
                    imageCells[r, c].CamImage = FindChild<Image>(contentControl, "CamImage");
                    imageCells[r, c].LabelId = FindChild<TextBlock>(contentControl, "Id");
                    imageCells[r, c].LabelInfo = FindChild<TextBlock>(contentControl, "Info");
                    imageCells[r, c].ScrollViewer = FindChild<ScrollViewer>(contentControl, "Scroller");
                }
            }

            // c takes only 0 and 2, and index counts 1..10. Row 0 reads R1 V1 R2 V2 and row 4
            // reads R9 V9 R10 V10, matching GetResultIndices and GetVideoIndices.
            int index = 1;
            for (int r = 0; r < 5; r++)
            {
                for (int c = 0; c < 3; c += 2)
                {
                    imageCells[r, c].LabelId.Text = "R" + index;
                    imageCells[r, c + 1].LabelId.Text = "V" + index;
                    ++index;
                }
            }
        }

        private void StoreResultsInternal()
        {
            // The lifted ! runs before ??. Checked gives false and saving goes on, unchecked gives
            // true and returns, and null stays null, then becomes false, so an indeterminate box
            // also saves.
            if (!chbSave.IsChecked ?? false)
            {
                return;
            }

            // The folder name has a resolution of one millisecond, so each save gets a folder of its
            // own.
            String timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            // The base folder comes from the ImageStorePath app setting; the subfolder name uses
            // the format yyyyMMdd_HHmmss_fff.
            String folderName = Path.Combine(ConfigurationManager.AppSettings["ImageStorePath"], timestamp);

            if (!Directory.Exists(folderName))
            {
                // CreateDirectory also creates any missing parent folders of ImageStorePath.
                Directory.CreateDirectory(folderName);
            }

            { // copy test program
                String sourceFile = this.TestProgramFileName;
                String destFile = Path.Combine(folderName, Path.GetFileName(this.TestProgramFileName));

                // Unlike StoreImage, this copy is not wrapped in try/catch, so a failure here
                // stops the image saves and surfaces in the posted callback.
                File.Copy(sourceFile, destFile);
            }

            // Result images
            StoreImage(imageCells[0, 0].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_0.BMP"));
            // File numbers are id minus 1, so Result_0 is cell R1 at [0,0] and Result_1 is R2 at
            // [0,2].
            StoreImage(imageCells[0, 2].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_1.BMP"));

            StoreImage(imageCells[1, 0].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_2.BMP"));
            StoreImage(imageCells[1, 2].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_3.BMP"));

            StoreImage(imageCells[2, 0].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_4.BMP"));
            StoreImage(imageCells[2, 2].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_5.BMP"));

            StoreImage(imageCells[3, 0].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_6.BMP"));
            StoreImage(imageCells[3, 2].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_7.BMP"));

            StoreImage(imageCells[4, 0].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_8.BMP"));
            StoreImage(imageCells[4, 2].CamImage.Source as BitmapImage, Path.Combine(folderName, "Result_9.BMP"));

            // Video images
            StoreImage(imageCells[0, 1].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_0.BMP"));
            // Video files follow the same numbering on the odd columns, so Video_1 is V2 at [0,3].
            StoreImage(imageCells[0, 3].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_1.BMP"));

            StoreImage(imageCells[1, 1].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_2.BMP"));
            StoreImage(imageCells[1, 3].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_3.BMP"));

            StoreImage(imageCells[2, 1].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_4.BMP"));
            StoreImage(imageCells[2, 3].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_5.BMP"));

            StoreImage(imageCells[3, 1].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_6.BMP"));
            StoreImage(imageCells[3, 3].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_7.BMP"));

            StoreImage(imageCells[4, 1].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_8.BMP"));
            StoreImage(imageCells[4, 3].CamImage.Source as BitmapImage, Path.Combine(folderName, "Video_9.BMP"));
        }

        /// <summary>
        /// Encodes one frame as BMP, and FileMode.Create overwrites an existing file. An empty
        /// cell, a Source that is not a BitmapImage, or any encoder or file error is caught, and
        /// that file is simply not written.
        /// </summary>
        private void StoreImage(BitmapImage image, String filename)
        {
            try
            {
                BmpBitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (FileStream stream = new FileStream(filename, FileMode.Create))
                {
                    encoder.Save(stream);
                }
            }
            catch
            {
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (!JustTestUI)
            {
                // Releases the MachineTest once the window is closed, including when
                // butRun_Unchecked closes it after a stop timeout.
                this.MachineTest.Dispose();
            }
        }

        private void butLoadProgram_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "xml files (*.xml)|*.xml|All files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == true)
            {
                // The path is stored before loading, so it keeps a file name even when LoadProgram
                // throws.
                TestProgramFileName = openFileDialog.FileName;

                if (!JustTestUI)
                {
                    try
                    {
                        this.MachineTest.LoadProgram(TestProgramFileName);
                        programDetailText.Text = TestProgramFileName;
                        // Run is enabled only after a successful load; a failure disables it again
                        // and shows the full exception.
                        butRun.IsEnabled = true;
                    }
                    catch (System.Exception ex)
                    {
                        butRun.IsEnabled = false;
                        MessageBox.Show(ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// The items stand in ImageProcessingMode's order. The selection made in XAML raises this
        /// while the window is built, so the mode shown is in force from the start.
        /// </summary>
        private void cmbMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!JustTestUI)
            {
                this.MachineTest.IPMode = (ImageProcessingMode)((ComboBox)sender).SelectedIndex;
            }
        }

        /// <summary>
        /// Loop mode is read once at start, and Loop, Save and Load stay locked until
        /// butRun_Unchecked unlocks them.
        /// </summary>
        private void butRun_Checked(object sender, RoutedEventArgs e)
        {
            butRun.Content = "Stop Test";

            if (!JustTestUI)
            {
                this.MachineTest.IsLooping = chbLoop.IsChecked ?? false;

                chbLoop.IsEnabled = false;
                chbSave.IsEnabled = false;
                butLoadProgram.IsEnabled = false;

                this.MachineTest.StartTest();
            }
        }

        /// <summary>
        /// Runs when the user unchecks Run and after NotifyTestStopped. If a test is running, it
        /// asks for a stop and then polls IsTestRunning every 500 ms off the UI thread. After 30 s
        /// it asks the user: Yes starts another 30 s round with a new stopwatch, No closes the
        /// window.
        /// </summary>
        private async void butRun_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!JustTestUI)
            {
                if (this.MachineTest.IsTestRunning)
                {
                    bool done = false;
                    bool timedOut = false;

                    this.MachineTest.StopTest();
                    // Run stays disabled while waiting, so the user cannot start a test again
                    // before the old one has stopped.
                    butRun.IsEnabled = false;

                    while (!done)
                    {

                        // LongRunning gives the sleeping poll its own thread. The await resumes on
                        // the UI thread, so the MessageBox and the control updates below run
                        // there.
                        await System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            System.Diagnostics.Stopwatch stopw = new System.Diagnostics.Stopwatch();

                            stopw.Start();

                            while (this.MachineTest.IsTestRunning)
                            {
                                System.Threading.Thread.Sleep(500);
                                // 30000 ms is the 30 s named in the prompt; at 500 ms per check
                                // that is about 60 checks per round.
                                if (stopw.ElapsedMilliseconds > 30000)
                                {
                                    timedOut = true;
                                    break;
                                }
                            }
                        }, System.Threading.CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default);

                        if (timedOut)
                        {
                            if (MessageBox.Show("Can not stop test, try another 30s? (else application will be closed)", "Warning", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                            {
                                // Close then disposes MachineTest in Window_Closed, and the loop
                                // ends.
                                this.Close();
                                done = true;
                            }
                            else
                            {
                                // Clearing the flag lets the outer loop run a fresh 30 s round.
                                timedOut = false;
                            }
                        }
                        else
                        {
                            done = true;
                        }
                    }
                }
            }

            // Reached on every path, whether or not a test was running, so the controls locked in
            // butRun_Checked are always unlocked.
            butRun.Content = "Run Test";
            chbLoop.IsEnabled = true;
            chbSave.IsEnabled = true;
            butLoadProgram.IsEnabled = true;
            butRun.IsEnabled = true;
        }
    }

    /// <summary>
    /// Holds the parameters of one test program; the private setters mean the values set in the
    /// constructor cannot change afterwards from outside the class.
    /// </summary>
    class NeoIntactTestProgram
    {
        public string Name { get; private set; }
        public DateTime CreatedAt { get; private set; }
        public DateTime ChangedAt { get; private set; }

        public float TireInnerDiameter { get; private set; }
        public bool CheckTireInnerDiameter { get; private set; }
        public float TireOuterDiameter { get; private set; }
        public bool CheckTireOuterDiameter { get; private set; }
        public float TireWidth { get; private set; }
        public bool CheckTireWidth { get; private set; }
        public float CheckTireTolerance { get; private set; }

        public string EvacMode { get; private set; }

        public bool SimulatePressure { get; private set; }
        public float Pressure { get; private set; }
        public TimeSpan PressureSimulationDuration { get; private set; }

        public bool DoFlip { get; private set; }
        public TimeSpan DelayAfterFlip { get; private set; }

        public bool DoTransportBack { get; private set; }
        public TimeSpan DelayAfterTransportBack { get; private set; }

        public TimeSpan DelayBeforeAcquisition { get; private set; }

        /// <summary>
        /// Stores the sequence of job cycles passed to the constructor as the same reference,
        /// without copying it.
        /// </summary>
        public IEnumerable<JobCycle> Job { get; private set; }

        public NeoIntactTestProgram(String name, DateTime createdAt, DateTime changedAt, float tireInnerDiameter, bool checkTireInnerDiameter, float tireOuterDiameter, bool checkTireOuterDiameter, float tireWidth, bool checkTireWidth, float checkTireTolerance, string evacMode, bool simulatePressure, float pressure, TimeSpan pressureSimulationDuration, bool doFlip, TimeSpan delayAfterFlip, bool doTransportBack, TimeSpan delayAfterTransportBack, TimeSpan delayBeforeAcquisition, IEnumerable<JobCycle> job)
        {
            this.Name = name;
            this.CreatedAt = createdAt;
            this.ChangedAt = changedAt;
            this.TireInnerDiameter = tireInnerDiameter;
            this.CheckTireInnerDiameter = checkTireInnerDiameter;
            this.TireOuterDiameter = tireOuterDiameter;
            this.CheckTireOuterDiameter = checkTireOuterDiameter;
            this.TireWidth = tireWidth;
            this.CheckTireWidth = checkTireWidth;
            this.CheckTireTolerance = checkTireTolerance;
            this.EvacMode = evacMode;
            this.SimulatePressure = simulatePressure;
            this.Pressure = pressure;
            this.PressureSimulationDuration = pressureSimulationDuration;
            this.DoFlip = doFlip;
            this.DelayAfterFlip = delayAfterFlip;
            this.DoTransportBack = doTransportBack;
            this.DelayAfterTransportBack = delayAfterTransportBack;
            this.DelayBeforeAcquisition = delayBeforeAcquisition;
            this.Job = job;
        }
    }
}

/*
 * Runs the main window. The user builds a list of videos and a list of text and image watermarks,
 * and each watermark is shown live as a panel over the preview thumbnail. Start turns the
 * watermark list into ffmpeg filter text, and a background worker then runs ffmpeg once per video.
 * Videos come from file dialogs, folder import or drag and drop, and a separate thread then fills
 * in thumbnails and durations with ffmpeg and ffprobe. Item i of lvWatermarks always pairs with
 * grdPreview child i+1, and every property handler relies on that. The program mode set by
 * StartupCheck limits video count, watermark count, duration and saved settings.
 */
using System;
using System.Xml;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Drawing.Text;
using System.ComponentModel;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace uMark_Video
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by RandomString for temp file names. It is seeded once from the clock when the
        /// class is first used.
        /// </summary>
        private static Random random = new Random((int)DateTime.Now.Ticks);

        #region Declaration
        /// <summary>
        /// Set in Window_Loaded. The property handlers ignore events raised before then, such as
        /// those fired while the XAML sets initial values.
        /// </summary>
        private bool WindowInitialized = false;
        /// <summary>
        /// True while LoadWatermarkUI copies a watermark into the controls. The Checked and
        /// SelectionChanged handlers then return early, so the copying does not write values back
        /// into the watermark.
        /// </summary>
        private bool WatermarkUILoadInProgress = false;
        /// <summary>
        /// Set by the worker and cleared on completion. Window_Closing reads it to decide whether
        /// to ask before quitting.
        /// </summary>
        private bool WatermarkingInProgress = false;

        private string TempFolder;
        /// <summary>
        /// Holds the "-i" inputs of all image watermarks in list order. Input 1 is the first image
        /// and input 2 the second, matching the [1], [2] labels written into sbAlphaCommand.
        /// </summary>
        private string WatermarkImages;
        /// <summary>
        /// Set by btnStart_Click when folder structure is preserved. The worker strips it from each
        /// video's folder to get the relative output subfolder.
        /// </summary>
        private string CommonParentPath;

        /// <summary>
        /// Frame count and rounded frame rate of the video in progress, read from ffprobe. The
        /// frame count turns ffmpeg's frame= lines into a percentage.
        /// </summary>
        private int CurrentVideoFrames;
        private int CurrentVideoFPS;
        private int CurrentVideoNum;
        /// <summary>
        /// Counts from the last Start. The worker uses them to decide which filter parts to emit
        /// and how to chain them.
        /// </summary>
        private int TextWatermarkCount;
        private int ImageWatermarkCount;

        /// <summary>
        /// Name of the video in progress, shown in the status text by the progress handler.
        /// </summary>
        private string CurrentVideo;

        private BackgroundWorker bwWatermark = new BackgroundWorker();
        /// <summary>
        /// Filter fragments built once per Start in btnStart_Click and reused for every video. The
        /// $FPS$ placeholders in them are replaced per video with that video's frame rate.
        /// </summary>
        private StringBuilder sbDrawTextCommand = new StringBuilder();
        private StringBuilder sbAlphaCommand = new StringBuilder();
        private StringBuilder sbOverlayCommand = new StringBuilder();
        /// <summary>
        /// Lowercase extensions without the dot. They feed both the open dialog filter and the
        /// drag-and-drop check.
        /// </summary>
        private List<string> VideoFormats = new List<string> { "mp4", "avi", "mov", "mpeg", "mpg", "wmv", "mkv", "qt", "ts" };
        /// <summary>
        /// Bound to lvVideos. ExtractThumbnails and the worker read it off the UI thread, and each
        /// of them walks a copy.
        /// </summary>
        private ObservableCollection<VideoItem> Videos = new ObservableCollection<VideoItem>();
        /// <summary>
        /// The ffmpeg process of the current video, kept so that Cancel and window closing can kill
        /// it.
        /// </summary>
        private Process FFProcess;
        #endregion

        public MainWindow()
        {
            InitializeComponent();

            // check if it is a free/trial/reg version
            StartupCheck();

            // StartupCheck above may already have hidden and re-shown the window, or closed it,
            // through the splash dialog by the time the list is bound.
            lvVideos.ItemsSource = Videos;

            //Create the AppData/Settings folder if it doesn't exist
            if (!Directory.Exists(Common.AppDataFolder))
            {
                Directory.CreateDirectory(Common.AppDataFolder);
            }


            //Create the temp folder if it doesn't exist
            TempFolder = Common.AppDataFolder + "\\Temp";
            if (!Directory.Exists(TempFolder))
            {
                Directory.CreateDirectory(TempFolder);
            }

            //Initialize background worker
            bwWatermark.WorkerSupportsCancellation = true;
            // Progress values are used as message codes, not percentages: 5 announces a new video
            // and 10 carries one ffmpeg output line. See bwWatermark_ProgressChanged.
            bwWatermark.WorkerReportsProgress = true;
            bwWatermark.DoWork += new DoWorkEventHandler(bwWatermark_DoWork);
            bwWatermark.ProgressChanged += new ProgressChangedEventHandler(bwWatermark_ProgressChanged);
            bwWatermark.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwWatermark_RunWorkerCompleted);
        }

        /// <summary>
        /// Empties the temp folder of thumbnails and text files left from earlier runs.
        /// Window_Loaded runs it on its own thread. A file that cannot be deleted, such as one
        /// still in use, is skipped without notice.
        /// </summary>
        private void ClearThumbnails()
        {
            if (Directory.Exists(TempFolder))
            {
                DirectoryInfo dir = new DirectoryInfo(TempFolder);
                foreach (FileInfo f in dir.GetFiles())
                {
                    try
                    {
                        f.Delete();
                    }
                    catch { }
                }

            }
        }

        #region Video Collection
        void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            AddVideos();
        }

        /// <summary>
        /// Shows a multi-select open dialog for the known video types and adds the chosen files,
        /// within the limits of the program mode. It then starts thumbnail extraction and updates
        /// the Start button.
        /// </summary>
        private void AddVideos()
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                string Filter = "";

                foreach (string s in VideoFormats)
                {
                    Filter += "*." + s + ";";
                }
                // Removes the trailing semicolon, e.g. "*.mp4;*.avi;" becomes "*.mp4;*.avi".
                // VideoFormats is never empty, so the cut is always valid.
                Filter = Filter.Substring(0, Filter.Length - 1);

                ofd.Filter = "Videos|" + Filter;
                ofd.Multiselect = true;
                ofd.Title = "Select one or more videos";

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Pro adds every selected file. Any other mode adds only the first selected
                    // file, and only when the list is still empty.
                    if (Common.ProgramMode == Common.Mode.Pro)
                    {
                        //no limitation
                        foreach (string filename in ofd.FileNames)
                        {
                            AddVideoToList(filename);
                        }
                    }
                    else
                    {
                        //only one video at a time
                        if (lvVideos.Items.Count == 0)
                        {
                            AddVideoToList(ofd.FileNames[0]);
                        }
                        else
                        {
                            this.ShowFreeModeMessage("You can watermark only one video at a time in Free mode. To watermark more than one please upgrade to Pro.");
                        }
                    }

                    //extract thumbnails in a bakground thread
                    Thread th = new Thread(ExtractThumbnails);
                    // A new thread is started on every add. It skips items that already have a
                    // thumbnail, so only new files are probed.
                    th.Start();

                    // Start needs at least one video and at least one watermark.
                    btnStart.IsEnabled = (Videos.Count > 0 && lvWatermarks.Items.Count > 0);
                }
            }
        }

        /// <summary>
        /// Adds a file once, keyed by its exact path string. The size text comes from SizeSuffix,
        /// and the empty thumbnail marks the item for ExtractThumbnails.
        /// </summary>
        private void AddVideoToList(string filename)
        {
            if (!IsVideoInList(filename))
            {
                VideoItem item = new VideoItem();
                item.FilePath = filename;
                item.FileName = Path.GetFileName(filename);
                // Reads the file length now, so a path that no longer exists throws here.
                item.FileSize = SizeSuffix((new FileInfo(filename)).Length);
                item.Thumbnail = "";
                Videos.Add(item);
            }
        }

        /// <summary>
        /// Linear, case-sensitive comparison of stored paths. Two spellings of the same path count
        /// as different videos.
        /// </summary>
        private bool IsVideoInList(string FilePath)
        {
            foreach (VideoItem item in Videos)
            {
                if (item.FilePath == FilePath)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs off the UI thread. For each video without a thumbnail, ffmpeg writes one frame from
        /// about one second into the video as a random eight-character .jpg in the temp folder.
        /// ffprobe then prints the duration in seconds, which btnStart_Click checks in Free mode.
        /// Each step logs its own failure, so a failed thumbnail still lets the duration be read.
        /// </summary>
        private void ExtractThumbnails()
        {
            // Walks a copy, because videos may be added or removed on the UI thread meanwhile.
            foreach (VideoItem item in Videos.ToList())
            {
                try
                {
                    // An empty thumbnail marks a video not yet probed. Once a thumbnail path is
                    // set, the video is skipped on later passes.
                    if (item.Thumbnail == "")
                    {
                        string destfilename = TempFolder + "\\" + RandomString(8) + ".jpg";

                        //extract thumbnail

                        try
                        {
                            // Both paths go through QuoteArgument, so spaces and quotes in file
                            // names survive the command line.
                            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg.exe", string.Format("-i {0} -vframes 1 -ss 1 {1}", QuoteArgument(item.FilePath), QuoteArgument(destfilename)));
                            psi.RedirectStandardOutput = true;
                            psi.RedirectStandardError = true;
                            psi.CreateNoWindow = true;
                            psi.WindowStyle = ProcessWindowStyle.Hidden;
                            psi.UseShellExecute = false;
                            Process p = System.Diagnostics.Process.Start(psi);
                            // Reads standard output until the stream ends, which happens when
                            // ffmpeg closes it, so the image file exists before its path is stored
                            // below.
                            using (var outPutReader = p.StandardOutput)
                            {
                                do
                                {
                                } while (!outPutReader.EndOfStream);
                            }
                            p.Close();

                            // lvVideos_SelectionChanged shows the thumbnail only when this path is
                            // non-empty.
                            item.Thumbnail = destfilename;
                        }
                        catch (Exception ex)
                        {
                            Common.WriteLog("Error extracting thumbnail: " + ex.ToString());
                        }

                        try
                        {
                            string FFProbeCommand = string.Format("-v error -show_entries format=duration -of default=noprint_wrappers=1:nokey=1 {0}", QuoteArgument(item.FilePath));
                            string Output = ExecuteCommand("ffprobe.exe", FFProbeCommand);

                            // ffprobe prints only the number plus a newline, e.g. "63.480000". The
                            // trailing whitespace is accepted by the conversion, and a failure
                            // leaves Duration as it was.
                            item.Duration = Convert.ToDouble(Output);
                        }
                        catch (Exception ex)
                        {
                            Common.WriteLog("Error extracting info from ffprobe: " + ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("Error in ExtractThumbnails: " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Accepts files dragged onto the window. Pro mode keeps only dropped paths whose
        /// extension, lowercased and without the dot, is in VideoFormats. Other modes take the
        /// first dropped path when the list is empty, without the extension check.
        /// </summary>
        private void Window_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] droppedFilePaths = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (Common.ProgramMode == Common.Mode.Pro)
                {
                    foreach (string s in droppedFilePaths)
                    {
                        // Example: "Clip.MP4" gives ".MP4", then "mp4", which is found in
                        // VideoFormats.
                        if (VideoFormats.IndexOf(Path.GetExtension(s).TrimStart('.').ToLower()) >= 0)
                        {
                            AddVideoToList(s);
                        }
                    }
                }
                else
                {
                    //only one video at a time
                    if (lvVideos.Items.Count == 0)
                    {
                        AddVideoToList(droppedFilePaths[0]);
                    }
                    else
                    {
                        this.ShowFreeModeMessage("You can watermark only one video at a time in Free mode. To watermark more than one please upgrade to Pro.");
                    }
                }

                //extract thumbnails in a bakground thread
                Thread th = new Thread(ExtractThumbnails);
                // Starts the same thumbnail pass as AddVideos for whatever was just added.
                th.Start();
            }
        }

        private void mnuAddVideos_Click(object sender, RoutedEventArgs e)
        {
            AddVideos();
        }

        /// <summary>
        /// Marks the window as ready so the property handlers start acting, clears old temp files
        /// on a separate thread, and fills the font list.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowInitialized = true;

            Thread th = new Thread(ClearThumbnails);
            th.Start();

            LoadFonts();

            // A valid serial key sets Pro mode with TrialDay -1, and only that case hides the
            // register and buy menu entries.
            if (Common.ProgramMode == Common.Mode.Pro && Common.TrialDay == -1)
            {
                mnuRegSeparator.Visibility = Visibility.Collapsed;
                mnuRegister.Visibility = Visibility.Collapsed;
                mnuBuy.Visibility = Visibility.Collapsed;
            }
        }

        #region HelperMethods
        /// <summary>
        /// Finds the longest common character prefix of all paths and cuts it back to the last
        /// backslash, so it ends on a folder boundary. Example: "D\Clips\a\x.mp4" and
        /// "D\Clips\b\y.mp4" share "D\Clips\", which becomes "D\Clips". The array must hold at
        /// least one path, and an empty common prefix returns an empty string.
        /// </summary>
        string GetLongestCommonPrefix(string[] s)
        {
            int k = s[0].Length;
            for (int i = 1; i < s.Length; i++)
            {
                k = Math.Min(k, s[i].Length);
                // k shrinks to the first mismatching index, so each later path is compared only
                // within the prefix still shared.
                for (int j = 0; j < k; j++)
                    if (s[i][j] != s[0][j])
                    {
                        k = j;
                        break;
                    }
            }
            string result = s[0].Substring(0, k);

            if (result == "")
            {
                return result;
            }
            else
            {
                // With a single video the whole path is the prefix, so this cuts it to that
                // video's folder.
                return result.Substring(0, result.LastIndexOf('\\'));
            }


        }

        /// <summary>
        /// Sets Common.TrialDay, IsActivated, RegisteredEmail and ProgramMode from the registry.
        /// TrialDay counts from the decrypted install date, the install day being day 1. After day
        /// 15 the mode falls to Free with TrialDay -1. A stored key that matches GenerateKey of the
        /// stored email gives Pro with TrialDay -1 and no splash. The no-value, email-only and
        /// wrong-key cases show the splash dialog, and any result other than true closes the
        /// window.
        /// </summary>
        void StartupCheck()
        {
            bool LoadSplash = false;
            // Starts at the first trial day, so a missing or unreadable install date counts as day
            // 1.
            Common.TrialDay = 1;

            //get trial day
            string InstallDate = Common.GetRegValue(Registry.CurrentUser, "Software\\Microsoft\\WHoldParameters6", "");
            if (!string.IsNullOrEmpty(InstallDate))
            {
                string sInstallDate = Common.Decrypt(InstallDate);
                if (!string.IsNullOrEmpty(sInstallDate))
                {
                    // Example: an install date three days ago gives 3 + 1 = 4.
                    Common.TrialDay = (int)(DateTime.Today - DateTime.Parse(sInstallDate)).TotalDays + 1;
                }
            }
            else
            {
                //if the value doesn't exist which is very unlikely but still
                Common.SetActivationDate();
            }

            string ActivationEmail = Common.GetRegValue(Registry.CurrentUser, "Software\\Landaren\\uMark-Video", "Email");

            string ActivationKey = Common.GetRegValue(Registry.CurrentUser, "Software\\Landaren\\uMark-Video", "Key");

            // Neither value stored: Pro for trial days 1 to 15, Free afterwards.
            if (string.IsNullOrEmpty(ActivationEmail) && string.IsNullOrEmpty(ActivationKey))
            {
                //free version or either trial
                Common.IsActivated = false;
                Common.ProgramMode = Common.Mode.Pro;
                if (Common.TrialDay > 15)
                {

                    Common.ProgramMode = Common.Mode.Free;
                    Common.TrialDay = -1;
                }
                LoadSplash = true;
            }
            else if (!string.IsNullOrEmpty(ActivationEmail) && string.IsNullOrEmpty(ActivationKey))
            {
                //registered version
                Common.RegisteredEmail = ActivationEmail;
                // An email with no key still marks the copy as activated, but the mode follows the
                // trial day as in the case above.
                Common.IsActivated = true;

                if (Common.TrialDay > 15)
                {
                    Common.ProgramMode = Common.Mode.Free;
                    Common.TrialDay = -1;
                }
                else
                {
                    Common.ProgramMode = Common.Mode.Pro;
                }
                LoadSplash = true;
            }
            else if (!string.IsNullOrEmpty(ActivationEmail) && !string.IsNullOrEmpty(ActivationKey))
            {
                //serial key activated version
                Common.RegisteredEmail = ActivationEmail;
                Common.IsActivated = true;
                // The stored key must equal the key generated from the stored email, the same test
                // KeyWindow applies before saving.
                string Hash = Common.GenerateKey(ActivationEmail);
                if (ActivationKey == Hash)
                {
                    //valid
                    Common.ProgramMode = Common.Mode.Pro;
                    Common.TrialDay = -1;
                }
                else
                {
                    //invalid
                    LoadSplash = true;
                    // A wrong key falls back to trial rules: Pro up to day 15, then Free.
                    if (Common.TrialDay > 15)
                    {
                        Common.ProgramMode = Common.Mode.Free;
                        Common.TrialDay = -1;
                    }
                    else
                    {
                        Common.ProgramMode = Common.Mode.Pro;
                    }
                }
            }

            // The main window stays hidden while the splash is modal. It is shown again only on a
            // true result; otherwise it closes from inside its own constructor.
            if (LoadSplash)
            {
                SplashWindow SplashWindow = new SplashWindow();
                Hide();
                bool? Retry = SplashWindow.ShowDialog();
                if (Retry == true)
                {
                    Show();
                }
                else
                {
                    Close();
                }
            }
        }
        #endregion

        /// <summary>
        /// Opens the folder dialog and imports matching files, then starts thumbnail extraction and
        /// updates the Start button. The dialog's ".mp4,.mkv" list is split on commas into the
        /// dotted forms that GetFilesByExtensions compares. An empty list splits into one empty
        /// entry, which matches only files that have no extension.
        /// </summary>
        private void btnAddFolder_Click(object sender, RoutedEventArgs e)
        {
            AddFolder af = new AddFolder();
            bool? Result = af.ShowDialog();
            if (Result == true)
            {
                ImportFolder(af.FolderPath, af.IncludeSubFolders, af.Extensions.Split(new char[] { ',' }));
                //extract thumbnails in a bakground thread
                Thread th = new Thread(ExtractThumbnails);
                th.Start();

                btnStart.IsEnabled = (Videos.Count > 0 && lvWatermarks.Items.Count > 0);
            }
            af = null;
        }

        /// <summary>
        /// Lowercases each file's extension before the exact match, e.g. ".MP4" becomes ".mp4", so
        /// the list must hold lowercase dotted entries. Only files directly in the folder are
        /// listed.
        /// </summary>
        public IEnumerable<FileInfo> GetFilesByExtensions(System.IO.DirectoryInfo dir, string[] extensions)
        {
            return dir.EnumerateFiles().Where(f => extensions.Contains(f.Extension.ToLower()));
        }

        /// <summary>
        /// Adds the matching files of one folder, then recurses into each subfolder when asked.
        /// AddVideoToList drops files already in the list.
        /// </summary>
        private void ImportFolder(string FolderPath, bool IncludeSubFolders, string[] Extensions)
        {

            DirectoryInfo dir = new DirectoryInfo(FolderPath);

            foreach (FileInfo FI in GetFilesByExtensions(dir, Extensions))
            {
                AddVideoToList(FI.FullName);
            }

            if (IncludeSubFolders)
            {
                foreach (DirectoryInfo dr in dir.GetDirectories())
                {
                    ImportFolder(dr.FullName, IncludeSubFolders, Extensions);
                }
            }
            dir = null;
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelected();
            if (lvVideos.Items.Count == 0)
            {
                btnStart.IsEnabled = false;
            }
        }

        /// <summary>
        /// Copies the selection to a list first, because removing from Videos changes SelectedItems
        /// during the loop.
        /// </summary>
        private void RemoveSelected()
        {
            foreach (VideoItem vi in lvVideos.SelectedItems.Cast<VideoItem>().ToList())
            {
                Videos.Remove(vi);
            }
        }

        /// <summary>
        /// Returns size characters drawn from uppercase letters and digits, e.g. eight characters
        /// for temp file names.
        /// </summary>
        private string RandomString(int size)
        {
            string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            char[] buffer = new char[size];

            for (int i = 0; i < size; i++)
            {
                buffer[i] = chars[random.Next(chars.Length)];
            }
            return new string(buffer);
        }

        private void btnRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            // Clearing videos leaves the watermark list and preview panels as they are.
            Videos.Clear();
            btnStart.IsEnabled = false;
        }

        private void lvVideos_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // The Delete key removes selected videos but does not update the Start button,
                // unlike btnRemove_Click.
                RemoveSelected();
            }
        }

        private void mnuRemoveAllVideos_Click(object sender, RoutedEventArgs e)
        {
            Videos.Clear();
        }

        private void mnuRemoveVideos_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelected();
        }

        /// <summary>
        /// Shows the selected video's thumbnail and sizes the preview grid to the bitmap. If the
        /// video has no thumbnail yet, the previous image stays in place.
        /// </summary>
        private void lvVideos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvVideos.SelectedIndex == -1)
            {
                imgPreview.Source = null;
            }
            else
            {
                string Source = ((VideoItem)lvVideos.SelectedItem).Thumbnail;
                if (!string.IsNullOrEmpty(Source))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(Source);
                    bi.EndInit();
                    imgPreview.Source = bi;
                    // Giving the grid the bitmap's size keeps the watermark panels, which align to
                    // the grid's edges, inside the thumbnail's area.
                    grdPreview.Width = bi.Width;
                    grdPreview.Height = bi.Height;
                }
            }
        }

        #endregion

        #region Watermark Settings

        #region TextWatermark

        private void btnTextWatermark_Click(object sender, RoutedEventArgs e)
        {
            AddTextWatermark();
        }

        /// <summary>
        /// Free mode stops at two watermarks of any kind. Otherwise a text watermark gets defaults
        /// (white Arial at size 20 with a black shadow, bottom-left, 50 percent transparency, no
        /// scroll) and is added to the list and the preview.
        /// </summary>
        private void AddTextWatermark()
        {
            if (Common.ProgramMode == Common.Mode.Free && lvWatermarks.Items.Count == 2)
            {
                ShowFreeModeMessage("In Free mode you can add up to 2 watermarks only. To add more watermarks please upgrade to Pro");
            }
            else
            {
                //Watermark Properties
                Watermark W = new Watermark();

                //TextWatermark
                W.Type = Watermark.WatermarkType.Text;
                W.WatermarkText = "Your Watermark";
                W.FontName = "Arial";
                W.FontSize = 20;
                W.TextColor = Colors.White;
                W.Shadow = true;
                W.ShadowColor = Colors.Black;

                //Default Values
                W.Position = Watermark.WatermarkPosition.Predefined;
                W.Placement = Watermark.PredefinedPosition.BottomLeft;
                W.CustomTop = 0;
                W.CustomLeft = 0;
                W.RandomInterval = 5;
                W.Transparency = 50;
                W.Scroll = Watermark.ScrollDirection.None;
                W.ScrollSpeed = 4;

                AddTextWatermarkUI(W);
            }
        }

        /// <summary>
        /// Appends the list item and its preview panel together, keeping item i paired with
        /// grdPreview child i+1. Selecting the new item raises SelectionChanged, which fills the
        /// property controls through LoadWatermarkUI before the preview is styled.
        /// LoadSavedWatermark uses the same method for loaded watermarks.
        /// </summary>
        private void AddTextWatermarkUI(Watermark w)
        {
            //Add a new watermark item to the watermarks list
            WatermarkItem wi = new WatermarkItem();
            wi.Icon = "pack://application:,,,/Images/Textw.png";
            wi.DisplayText = w.WatermarkText;
            wi.Watermark = w;
            lvWatermarks.Items.Add(wi);

            //Add a textblock as in the preview panel
            TextBlock txt = new TextBlock();
            StackPanel pnl = new StackPanel();
            // Clips the text to the panel's own bounds.
            pnl.ClipToBounds = true;
            pnl.Children.Add(txt);
            grdPreview.Children.Add(pnl);
            // The panel is added before the selection changes, so the pairing already holds when
            // the selection handlers run.
            lvWatermarks.SelectedIndex = lvWatermarks.Items.Count - 1;

            UpdateWatermarkPreview(pnl, w);
            // One watermark enables Start even if no video has been added yet; btnStart_Click
            // checks both lists again.
            btnStart.IsEnabled = true;

        }
        #endregion

        #region ImageWatermark

        private void btnImageWatermark_Click(object sender, RoutedEventArgs e)
        {
            AddImageWatermark();
        }

        /// <summary>
        /// Same two-watermark limit as text watermarks in Free mode. Nothing is added if the image
        /// dialog is cancelled.
        /// </summary>
        private void AddImageWatermark()
        {
            if (Common.ProgramMode == Common.Mode.Free && lvWatermarks.Items.Count == 2)
            {
                ShowFreeModeMessage("In Free mode you can add up to 2 watermarks only. To add more watermarks please upgrade to Pro");
            }
            else
            {

                using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
                {
                    ofd.Filter = "Images|*.jpg;*.jpeg;*.png;*.gif;*.bmp";
                    if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Image watermarks take the same position, transparency and scroll
                        // defaults as text ones.
                        Watermark W = new Watermark();
                        W.Type = Watermark.WatermarkType.Image;
                        W.WatermarkImage = ofd.FileName;

                        //Default Values
                        W.Position = Watermark.WatermarkPosition.Predefined;
                        W.Placement = Watermark.PredefinedPosition.BottomLeft;
                        W.CustomTop = 0;
                        W.CustomLeft = 0;
                        W.RandomInterval = 5;
                        W.Transparency = 50;
                        W.Scroll = Watermark.ScrollDirection.None;
                        W.ScrollSpeed = 4;

                        AddImageWatermarkUI(W);
                    }
                }
            }
        }

        /// <summary>
        /// Image counterpart of AddTextWatermarkUI: the list entry shows the file name, and the
        /// panel holds an Image shown at its natural size.
        /// </summary>
        private void AddImageWatermarkUI(Watermark w)
        {
            //Add a new watermark item to the watermarks list
            WatermarkItem wi = new WatermarkItem();
            wi.Icon = "pack://application:,,,/Images/Imagew.png";
            wi.DisplayText = Path.GetFileName(w.WatermarkImage);
            wi.Watermark = w;
            lvWatermarks.Items.Add(wi);

            //Add an image as in the preview panel
            Image img = new Image();
            img.Stretch = Stretch.None;
            StackPanel pnl = new StackPanel();
            pnl.ClipToBounds = true;
            pnl.Children.Add(img);
            grdPreview.Children.Add(pnl);
            lvWatermarks.SelectedIndex = lvWatermarks.Items.Count - 1;

            UpdateWatermarkPreview(pnl, w); 
            btnStart.IsEnabled = true;

        } 
        #endregion

        #region GeneralWatermarkSettings

        #region HelperMethods
        /// <summary>
        /// Copies one watermark's settings into the property controls and shows the expander for
        /// its type. The load flag stays set for the whole copy, so the Checked and
        /// SelectionChanged events raised by setting controls do not write values back. The
        /// LostFocus handlers are not guarded by the flag.
        /// </summary>
        private void LoadWatermarkUI(WatermarkItem wi)
        {
            WatermarkUILoadInProgress = true;

            svWatermarkProperties.Visibility = Visibility.Visible;

            if (wi.Watermark.Type == Watermark.WatermarkType.Text)
            {
                expTextWatermark.Visibility = Visibility.Visible;
                expImageWatermark.Visibility = Visibility.Collapsed;

                expTextWatermark.IsExpanded = true;

                txtWatermarkText.Text = wi.Watermark.WatermarkText;
                // Selects the font by exact name. If that name is not in the combo, the previous
                // selection stays.
                for (int i = 0; i < cmbFontName.Items.Count; i++)
                {
                    if (cmbFontName.Items[i].ToString() == wi.Watermark.FontName)
                    {
                        cmbFontName.SelectedIndex = i;
                        break;
                    }
                }
                txtFontSize.Text = wi.Watermark.FontSize.ToString();
                chkBold.IsChecked = wi.Watermark.Bold;
                chkItalic.IsChecked = wi.Watermark.Italic;
                chkUnderline.IsChecked = wi.Watermark.Underline;
                btnTextColor.Background = new SolidColorBrush(wi.Watermark.TextColor);
                // Perceived brightness with weights 0.299, 0.587 and 0.114. Above 186 the button
                // label turns black, otherwise white. Example: white (255,255,255) gives 255, so
                // black text; pure red (255,0,0) gives about 76, so white text.
                double brightness = wi.Watermark.TextColor.R * 0.299 + wi.Watermark.TextColor.G * 0.587 + wi.Watermark.TextColor.B * 0.114;
                if (brightness > 186)
                {
                    btnTextColor.Foreground = Brushes.Black;
                }
                else
                {
                    btnTextColor.Foreground = Brushes.White;
                }
                chkShadow.IsChecked = wi.Watermark.Shadow;
                btnShadowColor.Background = new SolidColorBrush(wi.Watermark.ShadowColor);
                // Same brightness rule for the shadow color button.
                double brightness2 = wi.Watermark.ShadowColor.R * 0.299 + wi.Watermark.ShadowColor.G * 0.587 + wi.Watermark.ShadowColor.B * 0.114;
                if (brightness2 > 186)
                {
                    btnShadowColor.Foreground = Brushes.Black;
                }
                else
                {
                    btnShadowColor.Foreground = Brushes.White;
                }
            }
            else if (wi.Watermark.Type == Watermark.WatermarkType.Image)
            {
                expTextWatermark.Visibility = Visibility.Collapsed;
                expImageWatermark.Visibility = Visibility.Visible;
                expImageWatermark.IsExpanded = true;

                txtImage.Text = wi.Watermark.WatermarkImage;
            }

            // Only the controls for the stored position mode are filled. The boxes of the other
            // modes keep whatever they showed for the previously selected watermark.
            if (wi.Watermark.Position == Watermark.WatermarkPosition.Predefined)
            {
                radPredefined.IsChecked = true;
                switch (wi.Watermark.Placement)
                {
                    case Watermark.PredefinedPosition.TopLeft:
                        radPreTopLeft.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.TopCenter:
                        radPreTopCenter.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.TopRight:
                        radPreTopRight.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.CenterLeft:
                        radPreCenterLeft.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.Center:
                        radPreCenter.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.CenterRight:
                        radPreCenterRight.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.BottomLeft:
                        radPreBottomLeft.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.BottomCenter:
                        radPreBottomCenter.IsChecked = true;
                        break;
                    case Watermark.PredefinedPosition.BottomRight:
                        radPreBottomRight.IsChecked = true;
                        break;
                    default:
                        break;
                }
            }
            else if (wi.Watermark.Position == Watermark.WatermarkPosition.Custom)
            {
                // Values written here raise no handler, since only LostFocus reads these boxes
                // back.
                radCustom.IsChecked = true;
                txtTop.Text = wi.Watermark.CustomTop.ToString();
                txtLeft.Text = wi.Watermark.CustomLeft.ToString();
            }
            else if (wi.Watermark.Position == Watermark.WatermarkPosition.Random)
            {
                radRandom.IsChecked = true;
                txtRandomInterval.Text = wi.Watermark.RandomInterval.ToString();
            }

            // The label is set here directly because the slider's handler returns early while the
            // load flag is set.
            sldTransparency.Value = wi.Watermark.Transparency;
            lblTransparency.Text = sldTransparency.Value.ToString() + " %";

            expPosition.IsExpanded = true;
            expEffects.IsExpanded = true;
            WatermarkUILoadInProgress = false;
        }

        /// <summary>
        /// Restyles one preview panel from a watermark: the child control's look, the panel's
        /// alignment or margin for the position, and the scroll combo selections. Opacity is (100 -
        /// Transparency) / 100, e.g. 50 gives 0.5 and 20 gives 0.8. btnStart_Click uses the same
        /// figure for ffmpeg's alpha.
        /// </summary>
        private void UpdateWatermarkPreview(StackPanel pnl, Watermark w)
        {
            double d = 100 - w.Transparency;
            d = d / 100;

            if (w.Type == Watermark.WatermarkType.Text)
            {
                // The panel's only child is a TextBlock for text watermarks and an Image for image
                // ones, as built by the two AddUI methods.
                TextBlock txt = (TextBlock)pnl.Children[0];
                txt.Text = w.WatermarkText;
                txt.FontFamily = new System.Windows.Media.FontFamily(w.FontName);
                txt.FontSize = w.FontSize;
                if (w.Bold)
                {
                    txt.FontWeight = FontWeights.Bold;
                }
                else
                {
                    txt.FontWeight = FontWeights.Normal;
                }
                if (w.Italic)
                {
                    txt.FontStyle = FontStyles.Italic;
                }
                else
                {
                    txt.FontStyle = FontStyles.Normal;
                }
                if (w.Underline)
                {
                    txt.TextDecorations = TextDecorations.Underline;
                }
                else
                {
                    txt.TextDecorations = null;
                }
                txt.Foreground = new SolidColorBrush(w.TextColor);
                // Opacity is set on the TextBlock, not the panel, so the shadow gets the same
                // value separately below.
                txt.Opacity = d;

                if (w.Shadow)
                {
                    System.Windows.Media.Effects.DropShadowEffect Shadow = new System.Windows.Media.Effects.DropShadowEffect();
                    Shadow.Color = w.ShadowColor;
                    // A one-unit hard shadow toward the lower right, like drawtext's
                    // shadowx=1:shadowy=1.
                    Shadow.ShadowDepth = 1;
                    Shadow.Direction = 315;
                    Shadow.Opacity = d;
                    Shadow.BlurRadius = 0;

                    txt.Effect = Shadow;
                }
                else
                {
                    txt.Effect = null;
                }



            }
            else if (w.Type == Watermark.WatermarkType.Image)
            {
                // An empty image path leaves the previous picture in place.
                if (!string.IsNullOrEmpty(w.WatermarkImage))
                {
                    Image img = (Image)pnl.Children[0];
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    bi.UriSource = new Uri(w.WatermarkImage);
                    bi.EndInit();
                    img.Source = bi;
                    img.Opacity = d;
                }
            }

            // Only a custom position keeps a margin.
            pnl.Margin = new Thickness(0);
            // Each placement sets both alignments, so any earlier placement is fully replaced.
            if (w.Position == Watermark.WatermarkPosition.Predefined)
            {
                switch (w.Placement)
                {
                    case Watermark.PredefinedPosition.TopLeft:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

                        break;
                    case Watermark.PredefinedPosition.TopCenter:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

                        break;
                    case Watermark.PredefinedPosition.TopRight:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

                        break;
                    case Watermark.PredefinedPosition.CenterLeft:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

                        break;
                    case Watermark.PredefinedPosition.Center:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

                        break;
                    case Watermark.PredefinedPosition.CenterRight:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

                        break;
                    case Watermark.PredefinedPosition.BottomLeft:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

                        break;
                    case Watermark.PredefinedPosition.BottomCenter:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

                        break;
                    case Watermark.PredefinedPosition.BottomRight:
                        pnl.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                        pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

                        break;
                    default:
                        break;
                }

            }
            else if (w.Position == Watermark.WatermarkPosition.Custom)
            {
                pnl.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                // Custom offsets become a top-left margin, e.g. Left 40 and Top 10 give
                // Thickness(40, 10, 0, 0).
                pnl.Margin = new Thickness(w.CustomLeft, w.CustomTop, 0, 0);
            }
            else if (w.Position == Watermark.WatermarkPosition.Random)
            {
                // A random position has no fixed spot, so the preview centers it.
                pnl.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                pnl.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            }

            // Items match by Tag text equal to the enum name, e.g. "LeftToRight". Selecting an
            // item raises cmbScroll_SelectionChanged and cmbScrollSpeed_SelectionChanged, which
            // write the same values back to the selected watermark.
            foreach (ComboBoxItem item in cmbScroll.Items)
            {
                if (item.Tag.ToString() == w.Scroll.ToString())
                {
                    item.IsSelected = true;
                    break;
                }
            }

            // Speed only matters while scrolling, so its combo is disabled for None.
            cmbScrollSpeed.IsEnabled = (w.Scroll != Watermark.ScrollDirection.None);
            foreach (ComboBoxItem item in cmbScrollSpeed.Items)
            {
                if (item.Tag.ToString() == w.ScrollSpeed.ToString())
                {
                    item.IsSelected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Fills the font combo with the name of each installed font family. LoadWatermarkUI and
        /// GetSystemFontFileName work from these names.
        /// </summary>
        private void LoadFonts()
        {
            using (var fonts = new InstalledFontCollection())
            {
                foreach (var fontFamily in fonts.Families)
                {
                    cmbFontName.Items.Add(fontFamily.Name);
                }
            }
        }

        /// <summary>
        /// Formats a byte count with one decimal and a binary unit. mag is the whole base-1024
        /// logarithm, and the value is divided by 2 to the power 10 times mag. Example: 1,572,864
        /// bytes gives mag 2 and 1,572,864 / 1,048,576 = 1.5, so "1.5 MB".
        /// </summary>
        private string SizeSuffix(Int64 value)
        {
            string[] SizeSuffixes =
                   { "B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
            // Negative values recurse on the absolute value and get a minus sign.
            if (value < 0) { return "-" + SizeSuffix(-value); }
            // Zero is handled separately because its logarithm has no finite value.
            if (value == 0) { return "0.0 bytes"; }

            int mag = (int)Math.Log(value, 1024);
            // 1L << (mag * 10) is 1024 to the power mag, e.g. 1,048,576 for mag 2.
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            return string.Format("{0:n1} {1}", adjustedSize, SizeSuffixes[mag]);
        }



        #endregion

        /// <summary>
        /// Saves the typed text, renames the list entry and repaints its panel. It runs without the
        /// ready or load checks, so a watermark must be selected when the box loses focus.
        /// </summary>
        private void txtWatermarkText_LostFocus(object sender, RoutedEventArgs e)
        {
            WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
            wi.Watermark.WatermarkText = txtWatermarkText.Text;
            wi.DisplayText = txtWatermarkText.Text;
            UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
        }

        /// <summary>
        /// With a selection, the property panel is filled. With none, the panel stays visible;
        /// btnRemoveWatermark_Click collapses it afterwards, so that path ends hidden.
        /// </summary>
        private void lvWatermarks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lvWatermarks.SelectedIndex > -1)
            {
                LoadWatermarkUI((WatermarkItem)lvWatermarks.SelectedItem);
            }
            else
            {
                svWatermarkProperties.Visibility = Visibility.Visible;
            }
        }

        private void cmbFontName_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                // SelectedValue is one of the family name strings added by LoadFonts.
                wi.Watermark.FontName = cmbFontName.SelectedValue.ToString();
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        /// <summary>
        /// Accepts only positive whole numbers. Anything else, such as 0 or text, puts the stored
        /// size back into the box.
        /// </summary>
        private void txtFontSize_LostFocus(object sender, RoutedEventArgs e)
        {
            WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
            int i;
            if (int.TryParse(txtFontSize.Text, out i))
            {
                if (i > 0)
                {
                    wi.Watermark.FontSize = i;
                    UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
                }
                else
                {
                    txtFontSize.Text = wi.Watermark.FontSize.ToString();
                }
            }
            else
            {
                txtFontSize.Text = wi.Watermark.FontSize.ToString();
            }
        }

        /// <summary>
        /// Copies the box's current state, so it stores the right value whichever check event calls
        /// it. The same holds for the Italic, Underline and Shadow handlers.
        /// </summary>
        private void chkBold_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Bold = (bool)chkBold.IsChecked;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void chkItalic_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Italic = (bool)chkItalic.IsChecked;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        /// <summary>
        /// Copies the chosen System.Drawing color into a WPF color channel by channel, alpha
        /// included. ffmpeg later receives only the RGB part as 0xRRGGBB.
        /// </summary>
        private void btnTextColor_Click(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                using (ColorDialog colorDialog = new ColorDialog())
                {
                    if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Color MediaColor = new Color();
                        MediaColor.R = colorDialog.Color.R;
                        MediaColor.G = colorDialog.Color.G;
                        MediaColor.B = colorDialog.Color.B;
                        MediaColor.A = colorDialog.Color.A;

                        btnTextColor.Background = new SolidColorBrush(MediaColor);

                        WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                        wi.Watermark.TextColor = MediaColor;

                        double brightness = MediaColor.R * 0.299 + MediaColor.G * 0.587 + MediaColor.B * 0.114;
                        if (brightness > 186)
                        {
                            btnTextColor.Foreground = Brushes.Black;
                        }
                        else
                        {
                            btnTextColor.Foreground = Brushes.White;
                        }

                        UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
                    }
                }
            }
        }

        /// <summary>
        /// Switches only the position mode and keeps the stored placement. The nine radPre handlers
        /// below each set one corner, edge or center and repaint.
        /// </summary>
        private void radPredefined_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Position = Watermark.WatermarkPosition.Predefined;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        /// <summary>
        /// The custom mode reuses the CustomLeft and CustomTop values already stored, 0 and 0 by
        /// default.
        /// </summary>
        private void radCustom_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Position = Watermark.WatermarkPosition.Custom;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        /// <summary>
        /// Each placement handler changes Placement even while another position mode is active. The
        /// preview and the filter use it only in Predefined mode.
        /// </summary>
        private void radPreTopLeft_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.TopLeft;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreTopCenter_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.TopCenter;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreTopRight_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.TopRight;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreCenterLeft_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.CenterLeft;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreCenter_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.Center;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreCenterRight_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.CenterRight;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreBottomLeft_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.BottomLeft;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreBottomCenter_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.BottomCenter;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void radPreBottomRight_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Placement = Watermark.PredefinedPosition.BottomRight;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        /// <summary>
        /// Any integer is kept, negatives included. Text that does not parse restores the stored
        /// value. The preview is repainted either way.
        /// </summary>
        private void txtTop_LostFocus(object sender, RoutedEventArgs e)
        {
            WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
            int i;
            if (int.TryParse(txtTop.Text, out i))
            {
                wi.Watermark.CustomTop = i;

            }
            else
            {
                txtTop.Text = wi.Watermark.CustomTop.ToString();
            }
            UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
        }

        /// <summary>
        /// Same rule as txtTop_LostFocus, for the left offset.
        /// </summary>
        private void txtLeft_LostFocus(object sender, RoutedEventArgs e)
        {
            WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
            int i;
            if (int.TryParse(txtLeft.Text, out i))
            {
                wi.Watermark.CustomLeft = i;
            }
            else
            {
                txtLeft.Text = wi.Watermark.CustomLeft.ToString();
            }
            UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
        }

        private void chkUnderline_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Underline = (bool)chkUnderline.IsChecked;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        /// <summary>
        /// Turning the shadow off keeps ShadowColor, so turning it back on restores the same color.
        /// </summary>
        private void chkShadow_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Shadow = (bool)chkShadow.IsChecked;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        private void btnShadowColor_Click(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                using (ColorDialog colorDialog = new ColorDialog())
                {
                    if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Color MediaColor = new Color();
                        MediaColor.R = colorDialog.Color.R;
                        MediaColor.G = colorDialog.Color.G;
                        MediaColor.B = colorDialog.Color.B;
                        MediaColor.A = colorDialog.Color.A;

                        btnShadowColor.Background = new SolidColorBrush(MediaColor);

                        WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                        wi.Watermark.ShadowColor = MediaColor;

                        double brightness = MediaColor.R * 0.299 + MediaColor.G * 0.587 + MediaColor.B * 0.114;
                        if (brightness > 186)
                        {
                            btnShadowColor.Foreground = Brushes.Black;
                        }
                        else
                        {
                            btnShadowColor.Foreground = Brushes.White;
                        }

                        UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
                    }
                }
            }
        }

        /// <summary>
        /// The slider value is cast to int, so 37.6 is stored as 37 while the label shows the
        /// slider value as it is.
        /// </summary>
        private void sldTransparency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                lblTransparency.Text = sldTransparency.Value.ToString() + " %";
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Transparency = (int)sldTransparency.Value;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }
        #endregion
        #endregion

        #region Watermarking
        /// <summary>
        /// Checks the Free-mode duration limit, takes output options, prepares the output folder,
        /// then turns every watermark into ffmpeg filter text before starting the worker. Text
        /// watermarks become a comma-joined chain of drawtext filters in sbDrawTextCommand. Image
        /// watermarks become extra inputs, alpha filters and a chain of overlays labelled [o1],
        /// [o2] and so on.
        /// </summary>
        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            if (lvVideos.Items.Count > 0 && lvWatermarks.Items.Count > 0)
            {
                if (Common.ProgramMode == Common.Mode.Free)
                {
                    foreach (VideoItem item in Videos)
                    {
                        // Durations come from ExtractThumbnails. The limit is 15 * 60 = 900
                        // seconds, and one longer video blocks the whole run.
                        if (item.Duration > 15 * 60)
                        {
                            System.Windows.MessageBox.Show("In the Free Mode you can only watermark videos of up to 15 minutes duration.\nIf you wish to watermark longer videos please upgrade to Pro.", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return;
                        }
                    }

                }

                //Show video output settings
                OutputOptions OutputOptions = new OutputOptions();
                bool? OutputResult = OutputOptions.ShowDialog();

                // Closing the dialog without OK gives false and stops here. Only the OK button
                // stores settings and returns true.
                if (OutputResult.HasValue && !OutputResult.Value)
                {
                    //go back
                    return;
                }

                //Output Settings Start
                if (Common.OutputPath != "OriginalFolder")
                {

                    // A trailing backslash lets file names be appended directly.
                    if (!Common.OutputPath.EndsWith("\\"))
                    {
                        Common.OutputPath = Common.OutputPath + "\\";
                    }

                    //ensure the path exists
                    if (!Directory.Exists(Common.OutputPath))
                    {
                        // A folder that cannot be created stops the run with a message.
                        try
                        {
                            Directory.CreateDirectory(Common.OutputPath);
                        }
                        catch
                        {
                            System.Windows.MessageBox.Show("Error creating output directory!", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            btnStart.IsEnabled = true;
                            return;
                        }
                    }
                    DirectoryInfo dir = new DirectoryInfo(Common.OutputPath);
                    // Only files directly inside the folder count; a folder holding only
                    // subfolders is not questioned.
                    if (dir.GetFiles().Length > 0)
                    {
                        //not empty, prompt first
                        if (System.Windows.MessageBox.Show("The chosen output directory is not empty, any existing files with the same name will be overwritten. Proceed?", "uMark", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                }
                //Output Settings End

                //Preserve folder structure Start
                if (Common.PreserveFolderStructure)
                {
                    //extract the common path
                    string[] s = new string[Videos.Count];
                    for (int i = 0; i < Videos.Count; i++)
                    {
                        // Removes the drive colon and doubled backslashes so the prefix and the
                        // worker's relative paths share one form, e.g. "D:\Clips\a.mp4" becomes
                        // "D\Clips\a.mp4".
                        s[i] = Videos[i].FilePath.Replace(":", "").Replace(@"\\", @"\");
                    }
                    // CommonParentPath keeps its value from an earlier run when the option is off,
                    // but the worker reads it only when the option is on.
                    CommonParentPath = GetLongestCommonPrefix(s);

                }
                //Preserve folder structure End


                btnStart.IsEnabled = false;
                // The Start button stays hidden until RunWorkerCompleted, or until a font error
                // below restores it.
                btnStart.Visibility = Visibility.Collapsed;
                pnlWorkInProgress.Visibility = Visibility.Visible;
                btnCancel.IsEnabled = true;

                txtProgress.Text = "Preparing watermarks";
                // Lays out the status text now, before the synchronous preparation below.
                txtProgress.UpdateLayout();

                // drawtext needs a font file path. Registry entries that hold only a file name are
                // resolved against this folder.
                string systemFontPath = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                // Counters and builders are reset on every Start, so a run that stopped early
                // leaves nothing behind for the next one.
                TextWatermarkCount = 0;
                ImageWatermarkCount = 0;
                WatermarkImages = "";
                sbDrawTextCommand.Clear();
                sbAlphaCommand.Clear();
                sbOverlayCommand.Clear();
                foreach (WatermarkItem wi in lvWatermarks.Items)
                {
                    Watermark W = wi.Watermark;
                    #region Text Watermark Code

                    if (W.Type == Watermark.WatermarkType.Text)
                    {
                        //### Text Watermark ###
                        TextWatermarkCount += 1;

                        // The text goes to a temp file that drawtext reads through textfile, so
                        // quotes, colons and commas in the text need no filter escaping.
                        string textfile = SaveWatermarkTextToFile(W.WatermarkText);



                        // Paths go through EscapeString because a colon separates drawtext
                        // options.
                        sbDrawTextCommand.Append(string.Format("drawtext=textfile='{0}':", EscapeString(textfile)));

                        System.Drawing.Font font;

                        // A size-10 System.Drawing font is built only to carry the name and style
                        // into GetSystemFontFileName, which reads just those.
                        if (W.Bold && W.Italic)
                        {
                            font = new System.Drawing.Font(W.FontName, 10, (System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic));
                        }
                        else if (W.Bold && !W.Italic)
                        {
                            font = new System.Drawing.Font(W.FontName, 10, System.Drawing.FontStyle.Bold);
                        }
                        else if (!W.Bold && W.Italic)
                        {
                            font = new System.Drawing.Font(W.FontName, 10, System.Drawing.FontStyle.Italic);
                        }
                        else
                        {
                            font = new System.Drawing.Font(W.FontName, 10);
                        }

                        string fontfile = GetSystemFontFileName(font);

                        // An unresolvable font stops the whole run and restores the Start button.
                        // The builders keep their partial text until the next Start clears them.
                        if (fontfile == null)
                        {
                            System.Windows.MessageBox.Show("Can't find the font file for " + W.FontName + ". Please use another font.", "uMark Video", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            btnStart.IsEnabled = true;
                            btnStart.Visibility = Visibility.Visible;
                            pnlWorkInProgress.Visibility = Visibility.Collapsed;
                            return;
                        }
                        else
                        {
                            // A value without a backslash is a bare file name in the system fonts
                            // folder, e.g. "arial.ttf".
                            if (fontfile.IndexOf("\\") == -1)
                            {
                                fontfile = systemFontPath + "\\" + fontfile;
                            }
                            sbDrawTextCommand.Append(string.Format("fontfile='{0}':", EscapeString(fontfile)));
                        }

                        string sFontSize = W.FontSize.ToString();
                        // FontSize goes to drawtext as a plain integer with no scaling from the
                        // preview.
                        sbDrawTextCommand.Append(string.Format("fontsize={0}:", sFontSize));

                        // Example: white gives fontcolor=0xFFFFFF.
                        string sFontColor = string.Format("0x{0:X2}{1:X2}{2:X2}", W.TextColor.R, W.TextColor.G, W.TextColor.B);
                        sbDrawTextCommand.Append(string.Format("fontcolor={0}:", sFontColor));


                        if (W.Shadow)
                        {
                            string sShadowColor = string.Format("0x{0:X2}{1:X2}{2:X2}", W.ShadowColor.R, W.ShadowColor.G, W.ShadowColor.B);
                            sbDrawTextCommand.Append(string.Format("shadowcolor={0}:shadowx=1:shadowy=1:", sShadowColor));
                        }

                        // Offsets default to 0, so TopLeft, and any placement without a case,
                        // draws at the top-left corner.
                        string sCustomLeft = "0";
                        string sCustomTop = "0";

                        if (W.Position == Watermark.WatermarkPosition.Custom)
                        {
                            sCustomLeft = W.CustomLeft.ToString();
                            sCustomTop = W.CustomTop.ToString();
                        }
                        else if (W.Position == Watermark.WatermarkPosition.Predefined)
                        {
                            switch (W.Placement)
                            {
                                case Watermark.PredefinedPosition.TopCenter:
                                    sCustomLeft = "(w-text_w)/2";
                                    break;
                                case Watermark.PredefinedPosition.TopRight:
                                    // In drawtext, w and h are the video size and text_w and
                                    // text_h the text size. Right and bottom placements leave a
                                    // 2-pixel gap.
                                    sCustomLeft = "(w-text_w)-2";
                                    break;
                                case Watermark.PredefinedPosition.CenterLeft:
                                    sCustomTop = "(h-text_h)/2";
                                    break;
                                case Watermark.PredefinedPosition.Center:
                                    sCustomLeft = "(w-text_w)/2";
                                    sCustomTop = "(h-text_h)/2";
                                    break;
                                case Watermark.PredefinedPosition.CenterRight:
                                    sCustomLeft = "(w-text_w)-2";
                                    sCustomTop = "(h-text_h)/2";
                                    break;
                                case Watermark.PredefinedPosition.BottomLeft:
                                    sCustomTop = "(h-text_h)-2";
                                    break;
                                case Watermark.PredefinedPosition.BottomCenter:
                                    sCustomLeft = "(w-text_w)/2";
                                    sCustomTop = "(h-text_h)-2";
                                    break;
                                case Watermark.PredefinedPosition.BottomRight:
                                    sCustomLeft = "(w-text_w)-2";
                                    sCustomTop = "(h-text_h)-2";
                                    break;
                                default:
                                    break;
                            }
                        }
                        else if (W.Position == Watermark.WatermarkPosition.Random)
                        {
                            // With interval 5 this becomes (5*$FPS$), and the worker swaps in the
                            // frame rate, e.g. (5*30). On every 150th frame n the text jumps to a
                            // random spot; otherwise it keeps its last x or y.
                            string Interval = string.Format("({0}*$FPS$)", W.RandomInterval.ToString());
                            sCustomLeft = "'" + "if(eq(mod(n," + Interval;
                            sCustomLeft += "),0),rand(0,(w-tw)),x)'";
                            sCustomTop = "'" + "if(eq(mod(n," + Interval;
                            sCustomTop += "),0),rand(0,(h-th)),y)'";
                        }

                        // Scrolling runs after the position is set, so it overrides the position
                        // on the axis it moves along and keeps the other. Example: LeftToRight at
                        // speed 4 starts at -tw, adds 4 pixels each frame, and restarts at -tw
                        // once x passes w.
                        if (W.Scroll == Watermark.ScrollDirection.LeftToRight)
                        {
                            sCustomLeft = "'" + "if(eq(t,0),-tw,if(gt(x,w),-tw,x+";
                            sCustomLeft += W.ScrollSpeed.ToString() + "))'";

                        }
                        else if (W.Scroll == Watermark.ScrollDirection.RightToLeft)
                        {
                            sCustomLeft = "'" + "if(eq(t,0),w,if(lt(x,-tw),w,x-";
                            sCustomLeft += W.ScrollSpeed.ToString() + "))'";
                        }
                        else if (W.Scroll == Watermark.ScrollDirection.TopToBottom)
                        {
                            sCustomTop = "'" + "if(eq(t,0),-th,if(gt(y,h),-th,y+";
                            sCustomTop += W.ScrollSpeed.ToString() + "))'";
                        }
                        else if (W.Scroll == Watermark.ScrollDirection.BottomToTop)
                        {
                            sCustomTop = "'" + "if(eq(t,0),h,if(lt(y,-th),h,y-";
                            sCustomTop += W.ScrollSpeed.ToString() + "))'";
                        }


                        // Single-quoted expressions keep their inner commas from splitting the
                        // filter chain.
                        sbDrawTextCommand.Append(string.Format("x={0}:y={1}:", sCustomLeft, sCustomTop));

                        double Alpha = 100 - W.Transparency;
                        Alpha = Alpha / 100;
                        // Invariant culture keeps a decimal point, e.g. 0.5, because a comma would
                        // end the filter. The trailing comma chains the next drawtext, and the
                        // worker removes the last one.
                        sbDrawTextCommand.Append(string.Format("alpha={0},", Alpha.ToString(System.Globalization.CultureInfo.InvariantCulture)));

                    }

                    #endregion

                    #region Image Watermark Code

                    else if (W.Type == Watermark.WatermarkType.Image)
                    {
                        ImageWatermarkCount += 1;
                        //### Image Watermark ###
                        double d = 100 - W.Transparency;
                        // Same alpha as the text case, e.g. 30 percent transparency gives 0.7.
                        d = d / 100;
                        string sCustomLeft = "0";
                        string sCustomTop = "0";

                        if (W.Position == Watermark.WatermarkPosition.Custom)
                        {
                            sCustomLeft = W.CustomLeft.ToString();
                            sCustomTop = W.CustomTop.ToString();
                        }
                        else if (W.Position == Watermark.WatermarkPosition.Predefined)
                        {
                            // In overlay, W and H are the main video size and w and h the image
                            // size. Unlike the text case, right and bottom edges sit flush.
                            switch (W.Placement)
                            {
                                case Watermark.PredefinedPosition.TopCenter:
                                    sCustomLeft = "(W-w)/2";
                                    break;
                                case Watermark.PredefinedPosition.TopRight:
                                    sCustomLeft = "W-w";
                                    break;
                                case Watermark.PredefinedPosition.CenterLeft:
                                    sCustomTop = "(H-h)/2";
                                    break;
                                case Watermark.PredefinedPosition.Center:
                                    sCustomLeft = "(W-w)/2";
                                    sCustomTop = "(H-h)/2";
                                    break;
                                case Watermark.PredefinedPosition.CenterRight:
                                    sCustomLeft = "W-w";
                                    sCustomTop = "(H-h)/2";
                                    break;
                                case Watermark.PredefinedPosition.BottomLeft:
                                    sCustomTop = "H-h";
                                    break;
                                case Watermark.PredefinedPosition.BottomCenter:
                                    sCustomLeft = "(W-w)/2";
                                    sCustomTop = "H-h";
                                    break;
                                case Watermark.PredefinedPosition.BottomRight:
                                    sCustomLeft = "W-w";
                                    sCustomTop = "H-h";
                                    break;
                                default:
                                    break;
                            }
                        }
                        else if (W.Position == Watermark.WatermarkPosition.Random)
                        {
                            Random R = new Random();

                            // The random() term yields a value from 0 to 1, scaled by the room
                            // left, W-w or H-h. The same per-interval rule as the text case
                            // decides when the image moves.
                            string Interval = string.Format("({0}*$FPS$)", W.RandomInterval.ToString());
                            sCustomLeft = "'" + "if(eq(mod(n,";
                            sCustomLeft += Interval + "),0),(random(" + R.Next().ToString() + ")*(W-w)),x)'";
                            sCustomTop = "'" + "if(eq(mod(n,";
                            sCustomTop += Interval + "),0),(random(" + R.Next().ToString() + ")*(H-h)),y)'";
                        }

                        // Scroll expressions mirror the text case, using the image's own w and h
                        // in place of tw and th.
                        if (W.Scroll == Watermark.ScrollDirection.LeftToRight)
                        {
                            sCustomLeft = "'" + "if(eq(t,0),-w,if(gt(x,W),-w,x+";
                            sCustomLeft += W.ScrollSpeed.ToString() + "))'";

                        }
                        else if (W.Scroll == Watermark.ScrollDirection.RightToLeft)
                        {
                            sCustomLeft = "'" + "if(eq(t,0),W,if(lt(x,-w),W,x-";
                            sCustomLeft += W.ScrollSpeed.ToString() + "))'";
                        }
                        else if (W.Scroll == Watermark.ScrollDirection.TopToBottom)
                        {
                            sCustomTop = "'" + "if(eq(t,0),-h,if(gt(y,H),-h,y+";
                            sCustomTop += W.ScrollSpeed.ToString() + "))'";
                        }
                        else if (W.Scroll == Watermark.ScrollDirection.BottomToTop)
                        {
                            sCustomTop = "'" + "if(eq(t,0),H,if(lt(y,-h),H,y-";
                            sCustomTop += W.ScrollSpeed.ToString() + "))'";
                        }
                        // Image inputs are numbered from 1, after the source video at 0, in list
                        // order, which is why the alpha label [count] matches the input.
                        WatermarkImages += string.Format("-i {0} ", QuoteArgument(W.WatermarkImage));
                        // Example for the second image at 20 percent transparency: "[2]
                        // format=argb,colorchannelmixer=aa=0.8 [w2]; ".
                        sbAlphaCommand.Append(string.Format("[{0}] format=argb,colorchannelmixer=aa={1} [w{0}]; ", ImageWatermarkCount.ToString(), d.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                        if (ImageWatermarkCount == 1)
                        {
                            // The first overlay reads the video [0], and each later one reads the
                            // previous result, e.g. "[o1] [w2] overlay=... [o2]; ", so images
                            // stack in list order.
                            sbOverlayCommand.Append(string.Format("[0] [w{0}] overlay={1}:{2} [o{0}]; ", ImageWatermarkCount.ToString(), sCustomLeft, sCustomTop));
                        }
                        else
                        {
                            sbOverlayCommand.Append(string.Format("[o{0}] [w{1}] overlay={2}:{3} [o{1}]; ", (ImageWatermarkCount - 1).ToString(), ImageWatermarkCount.ToString(), sCustomLeft, sCustomTop));
                        }
                    }
                    #endregion

                }

                // The worker reads the builders and counters set above, and the hidden Start
                // button keeps them from changing until it completes.
                bwWatermark.RunWorkerAsync();

            }
        }

        /// <summary>
        /// Processes the videos one at a time on the worker thread. For each it probes the streams
        /// with ffprobe, picks the video bitrate, works out the output path, builds and runs one
        /// ffmpeg command, then applies the overwrite and copy options. Cancellation is checked
        /// before each video and after a failed ffmpeg exit, and any exception ends the run and
        /// reaches RunWorkerCompleted as e.Error.
        /// </summary>
        private void bwWatermark_DoWork(object sender, DoWorkEventArgs e)
        {
            WatermarkingInProgress = true;

            StringBuilder sbFFCommand = new StringBuilder();
            CurrentVideoNum = 0;
            // Copying the list keeps the loop valid if the UI changes Videos during a run.
            foreach (VideoItem item in Videos.ToList())
            {


                // Rebuilt for each video from the shared builder, because $FPS$ is replaced with
                // each video's own frame rate.
                string sDrawText = sbDrawTextCommand.ToString();
                if (sDrawText.Length > 0)
                {
                    //remove the end ','
                    sDrawText = sDrawText.Substring(0, sDrawText.Length - 1);
                }

                #region WatermarkItem

                // Checked before each video. A cancel between videos stops the run before the next
                // one starts.
                if (bwWatermark.CancellationPending)
                {
                    return;
                }

                CurrentVideoNum++;
                CurrentVideo = item.FileName;
                // Code 5 makes the progress handler show the video name and its place in the list.
                bwWatermark.ReportProgress(5);

                //original bitrate
                double dOrgVBitrate = 0;
                double VideoDuration = 0;
                double dOrgABitrate = 0;

                // ffprobe prints XML with one stream element per stream, carrying attributes such
                // as bit_rate, nb_frames and avg_frame_rate.
                string arguments = string.Format("-v quiet -print_format xml -show_entries stream=width,height,bit_rate,duration,nb_frames,avg_frame_rate,codec_type {0}", QuoteArgument(item.FilePath));
                string Output = ExecuteCommand("ffprobe.exe", arguments);

                XmlTextReader reader = new XmlTextReader(new StringReader(Output));

                // Walks every element. A file with several streams of one type keeps the values of
                // the last one.
                while (reader.Read())
                {
                    //only children
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "stream")
                    {
                        if (reader.GetAttribute("codec_type") == "video")
                        {
                            dOrgVBitrate = Convert.ToDouble(reader.GetAttribute("bit_rate"));
                            VideoDuration = Convert.ToDouble(reader.GetAttribute("duration"));
                            // A missing attribute converts to 0, which makes the progress handler
                            // skip the percentage.
                            CurrentVideoFrames = Convert.ToInt32(reader.GetAttribute("nb_frames"));
                            string[] sfps = reader.GetAttribute("avg_frame_rate").Split(new char[] { '/' });
                            // avg_frame_rate is a ratio such as 30000/1001, which gives 29.97 and
                            // rounds to 30.
                            CurrentVideoFPS = Convert.ToInt32(Math.Round(Convert.ToDouble(sfps[0]) / Convert.ToDouble(sfps[1])));
                        }
                        if (reader.GetAttribute("codec_type") == "audio")
                        {
                            dOrgABitrate = Convert.ToDouble(reader.GetAttribute("bit_rate"));
                        }
                    }
                }

                // Example: "(5*$FPS$)" becomes "(5*30)" for a 30 fps video.
                sDrawText = sDrawText.Replace("$FPS$", CurrentVideoFPS.ToString());

                // A fixed bitrate in kb/s, e.g. 1000, becomes 1,000,000 b/s.
                if (Common.VBitrate > -1)
                {
                    dOrgVBitrate = Common.VBitrate * 1000;
                }
                if (Common.OutputSize > -1)
                {
                    // A target size in megabytes overrides that. MB × 1,048,576 / 128 gives
                    // kilobits, which are divided by the duration and multiplied by 1000 to give
                    // b/s. Example: 25 MB over 100 s gives 204,800 / 100 = 2048, so 2,048,000 b/s.
                    // The kept audio bitrate is then subtracted so the total fits.
                    dOrgVBitrate = Math.Round((Common.OutputSize * 1048576 / 128) / VideoDuration, 0) * 1000;
                    if (!Common.RemoveAudio)
                    {
                        dOrgVBitrate -= dOrgABitrate;
                    }

                }

                string sOutputPath = "";
                string sOutputFilename = "";
                // "OriginalFolder" is the marker OutputOptions stores for writing beside each
                // source.
                if (Common.OutputPath == "OriginalFolder")
                {
                    sOutputPath = Path.GetDirectoryName(item.FilePath) + "\\";
                }
                else
                {
                    sOutputPath = Common.OutputPath;
                    if (Common.PreserveFolderStructure)
                    {
                        // Example: with common parent "D\Clips" and a video in
                        // "D:\Clips\trip\a.mp4", s becomes "D\Clips\trip", then "\trip", then
                        // "trip", so the output goes to the output folder's trip subfolder.
                        string s = Path.GetDirectoryName(item.FilePath).Replace(":", "").Replace(@"\\", @"\");

                        if (CommonParentPath != "")
                        {
                            s = s.Replace(CommonParentPath, "");
                        }
                        if (s.StartsWith("\\"))
                        {
                            s = s.Substring(1);
                        }
                        sOutputPath = Path.Combine(Common.OutputPath, s) + "\\";
                    }
                }

                // Creates the target folder, including a preserved subfolder, before ffmpeg writes
                // into it.
                if (!Directory.Exists(sOutputPath))
                {
                    Directory.CreateDirectory(sOutputPath);
                }

                // With overwrite, ffmpeg writes a _tmp file that later replaces the source.
                // Otherwise the suffix is added unless it is the "None" marker.
                if (Common.Overwrite)
                {
                    sOutputFilename = sOutputPath + Path.GetFileNameWithoutExtension(item.FilePath) + "_tmp";
                }
                else
                {
                    sOutputFilename = sOutputPath + Path.GetFileNameWithoutExtension(item.FilePath) + (Common.Suffix.ToLower() == "none" ? "" : Common.Suffix);
                }

                // Example: a.mov with format MP4 and suffix _edit gives a_edit.mp4.
                if (Common.OutputFormat == "Same as source")
                {
                    sOutputFilename += Path.GetExtension(item.FilePath);
                }
                else
                {
                    sOutputFilename = sOutputFilename + "." + Common.OutputFormat.ToLower();
                }
                // Removes any file already at the output name before ffmpeg writes it.
                if (File.Exists(sOutputFilename))
                {
                    File.Delete(sOutputFilename);
                }

                item.OutPath = sOutputFilename;

                sbFFCommand.Clear();
                // Argument order: source input, image inputs, video bitrate, one quoted
                // -filter_complex graph, audio options, then the quoted output path.
                sbFFCommand.Append(string.Format("-i {0} ", QuoteArgument(item.FilePath)));
                if (ImageWatermarkCount > 0)
                {
                    sbFFCommand.Append(WatermarkImages);
                }

                // With no measured or chosen bitrate, -b:v is left out.
                if (dOrgVBitrate > 0)
                {
                    sbFFCommand.Append(string.Format(@" -b:v {0} ", dOrgVBitrate.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }

                //Open the filter command
                sbFFCommand.Append(@" -filter_complex """);
                //Append alpha command if exists
                if (ImageWatermarkCount > 0)
                {
                    sbFFCommand.Append(sbAlphaCommand.ToString());
                    string sOverlay = sbOverlayCommand.ToString();
                    sOverlay = sOverlay.Replace("$FPS$", CurrentVideoFPS.ToString());
                    if (TextWatermarkCount == 0)
                    {
                        // With images only, the last overlay's output label and its semicolon are
                        // removed so the graph ends unlabelled; e.g. "... [o2]; " loses "[o2];".
                        sOverlay = sOverlay.Replace("[o" + ImageWatermarkCount + "];", "");
                    }
                    sbFFCommand.Append(sOverlay);
                }



                //Append draw text command if exists
                if (TextWatermarkCount > 0)
                {
                    // With text only, the drawtext chain reads the video input directly.
                    if (ImageWatermarkCount == 0)
                    {
                        //Only text watermark
                        sbFFCommand.Append(string.Format(@" {0} ", sDrawText));
                    }
                    else
                    {
                        // With both kinds, the drawtext chain reads the last overlay, e.g. [o2],
                        // so the text is drawn above every image.
                        sbFFCommand.Append(string.Format(@" [o" + ImageWatermarkCount.ToString() + "] {0} ", sDrawText));
                    }
                }

                if (Common.OutputWidth > -1)
                {
                    // OutputWidth sets the width, and -1 as the height keeps the aspect ratio.
                    sbFFCommand.Append(string.Format(@" [lo]; [lo] scale={0}:-1 ", Common.OutputWidth.ToString()));

                }

                //Close the filter command
                sbFFCommand.Append(@""" ");

                // Audio is copied as is by default. Removing audio or choosing a bitrate replaces
                // that.
                string sABitrate = " -acodec copy ";
                if (Common.RemoveAudio)
                {
                    sABitrate = " -an ";
                }
                else if (Common.ABitrate > -1)
                {
                    // Example: 128 gives " -b:a 128k ".
                    sABitrate = " -b:a " + Common.ABitrate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "k ";
                }

                sbFFCommand.Append(sABitrate);
                sbFFCommand.Append(string.Format(" {0}", QuoteArgument(sOutputFilename)));

                //Write the command to log file
                Common.WriteLog(sbFFCommand.ToString());



                // Same hidden, redirected start as the thumbnail process. The process is kept in
                // FFProcess for Cancel.
                ProcessStartInfo psi = new ProcessStartInfo("ffmpeg.exe", sbFFCommand.ToString());
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.UseShellExecute = false;
                FFProcess = new Process();
                FFProcess.StartInfo = psi;

                // ffmpeg writes its progress lines to standard error, so both streams are
                // forwarded as code 10 for the status text.
                FFProcess.OutputDataReceived += new DataReceivedEventHandler((a, b) =>
                {
                    if (!String.IsNullOrEmpty(b.Data))
                    {
                        bwWatermark.ReportProgress(10, b.Data);
                    }
                });

                FFProcess.ErrorDataReceived += new DataReceivedEventHandler((a, b) =>
                {
                    if (!String.IsNullOrEmpty(b.Data))
                    {
                        bwWatermark.ReportProgress(10, b.Data);
                    }
                });

                FFProcess.Start();
                FFProcess.BeginOutputReadLine();
                FFProcess.BeginErrorReadLine();
                // Blocks the worker until ffmpeg exits. Cancel and window closing kill the process
                // to end this wait.
                FFProcess.WaitForExit();
                int ExitCode = FFProcess.ExitCode;
                FFProcess.Close();

                // A killed or failed ffmpeg leaves no complete output, so the source is neither
                // replaced nor copied. Cancel ends the run quietly; a failure is reported.
                if (ExitCode != 0)
                {
                    if (bwWatermark.CancellationPending)
                    {
                        return;
                    }
                    throw new Exception(string.Format("ffmpeg exited with code {0} on {1}", ExitCode, item.FilePath));
                }

                // Replaces the source with the _tmp output, then points OutPath at the source name
                // for the copy step.
                if (Common.Overwrite)
                {
                    //delete the original file and rename the output file to the original one
                    File.Delete(item.FilePath);
                    File.Move(item.OutPath, item.FilePath);
                    item.OutPath = item.FilePath;

                }

                // With more than one copy, numbered copies _1 to _N are written next to the output
                // and the output itself is then deleted. Example: 3 copies of a_edit.mp4 give
                // a_edit_1.mp4, a_edit_2.mp4 and a_edit_3.mp4.
                if (Common.NumberOfCopies > 1)
                {
                    for (int i = 1; i <= Common.NumberOfCopies; i++)
                    {
                        File.Copy(item.OutPath, Path.GetDirectoryName(item.OutPath) + "\\" + Path.GetFileNameWithoutExtension(item.OutPath) + "_" + i.ToString() + Path.GetExtension(item.OutPath));
                    }
                    File.Delete(item.OutPath);
                }

                #endregion
            }
        }

        /// <summary>
        /// Runs on the UI thread after the worker returns, whether it finished, stopped early or
        /// failed. It restores the Start button, and unless the worker threw, it opens a custom
        /// output folder through the shell.
        /// </summary>
        private void bwWatermark_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            WatermarkingInProgress = false;
            pnlWorkInProgress.Visibility = Visibility.Collapsed;
            btnStart.Visibility = Visibility.Visible;
            btnStart.IsEnabled = true;
            // e.Error holds the exception thrown in DoWork, such as a non-zero ffmpeg exit.
            if (e.Error != null)
            {
                Common.WriteLog("Error in watermarking: " + e.Error.ToString());
                System.Windows.MessageBox.Show("Watermarking failed: " + e.Error.Message, "uMark", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            System.Windows.MessageBox.Show("Done", "uMark", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            if (Common.OutputPath != "OriginalFolder")
            {
                System.Diagnostics.Process.Start(Common.OutputPath);
            }
        }

        /// <summary>
        /// Runs on the UI thread for each report. The percentage is only a message code: 5 for a
        /// new video, 10 for one ffmpeg output line, 50 for text to append to the output box.
        /// </summary>
        private void bwWatermark_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 5)
            {
                txtProgress.Text = string.Format("Watermarking {0} {1}/{2}", CurrentVideo, CurrentVideoNum.ToString(), Videos.Count.ToString());
            }
            else if (e.ProgressPercentage == 10)
            {
                string Data = e.UserState.ToString().Trim();
                // Example: "frame=  120 fps= 30 q=28.0 ..." yields "120". Against 600 total frames
                // that gives 100 × 120 / 600 = 20 percent, computed in integers before rounding.
                if (Data.StartsWith("frame="))
                {
                    string CurrentFrame = Data.Substring(0, Data.IndexOf("fps="));
                    CurrentFrame = CurrentFrame.Substring(CurrentFrame.IndexOf("=") + 1).Trim();
                    if (!string.IsNullOrEmpty(CurrentFrame))
                    {
                        int i = Convert.ToInt32(CurrentFrame);
                        // nb_frames can be missing, giving 0, so only the name and count are
                        // shown.
                        if (CurrentVideoFrames > 0)
                        {
                            txtProgress.Text = string.Format("Watermarking {0}  {1}/{2} - {3}%", CurrentVideo, CurrentVideoNum.ToString(), Videos.Count.ToString(), Math.Round((decimal)(100 * i / CurrentVideoFrames), 0).ToString());
                        }
                        else
                        {
                            txtProgress.Text = string.Format("Watermarking {0}  {1}/{2}", CurrentVideo, CurrentVideoNum.ToString(), Videos.Count.ToString());
                        }

                    }
                }
            }
            else if (e.ProgressPercentage == 50)
            {
                this.txtOutput.AppendText(e.UserState.ToString() + "\n");
            }
        }

        /// <summary>
        /// Runs a tool with no window and returns its standard output, each non-empty line followed
        /// by "\n". It blocks until the process exits.
        /// </summary>
        private string ExecuteCommand(string Exe, string command)
        {
            StringBuilder sbOutput = new StringBuilder();
            ProcessStartInfo psi = new ProcessStartInfo(Exe, command);
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.UseShellExecute = false;
            Process p = new Process();
            p.StartInfo = psi;
            p.OutputDataReceived += new DataReceivedEventHandler((a, b) =>
                {
                    if (!String.IsNullOrEmpty(b.Data))
                    {
                        sbOutput.Append(b.Data + "\n");
                    }
                });
            p.Start();

            p.BeginOutputReadLine();

            // The parameterless WaitForExit also waits for the asynchronous output to be fully
            // read, so sbOutput is complete when it is returned.
            p.WaitForExit();
            p.Close();
            return sbOutput.ToString();
        }

        /// <summary>
        /// Wraps one argument in double quotes following Windows command-line parsing. A run of
        /// backslashes before a quote is doubled and the quote gets its own backslash. Backslashes
        /// elsewhere stay as they are, and a trailing run is doubled so it cannot escape the
        /// closing quote. Example: C:\My Videos\ becomes "C:\My Videos\\".
        /// </summary>
        private static string QuoteArgument(string arg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    // Backslashes are held back until the next character shows whether they come
                    // before a quote.
                    continue;
                }
                if (c == '"')
                {
                    // Example: a\"b becomes a\\\"b, two backslashes for the one before the quote
                    // plus one escaping the quote.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Escapes a path for a single-quoted drawtext option: C:\Windows\Fonts\arial.ttf becomes
        /// C\:\\Windows\\Fonts\\arial.ttf.
        /// </summary>
        private string EscapeString(string Text)
        {
            //replace backwards slash with 2
            Text = Text.Replace(@"\", @"\\");
            // Backslashes must be doubled first, or the backslash added before each colon would be
            // doubled too.
            Text = Text.Replace(":", @"\:");
            return Text;
        }

        /// <summary>
        /// Removes the selected list item and the preview panel at the matching offset, keeping the
        /// pairing for the remaining items.
        /// </summary>
        private void btnRemoveWatermark_Click(object sender, RoutedEventArgs e)
        {
            if (lvWatermarks.SelectedIndex > -1)
            {
                int i = lvWatermarks.SelectedIndex;
                lvWatermarks.Items.RemoveAt(i);
                grdPreview.Children.RemoveAt(i + 1); //the image basee is index 0
                lvWatermarks.SelectedIndex = -1;
                // Collapsed after the deselection, because the selection handler shows the panel
                // again when nothing is selected.
                svWatermarkProperties.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Pro only. Writes every watermark, in list order, to a file named after the chosen name
        /// plus .settings in the Settings folder. Each item becomes one Watermark element with a
        /// Type attribute, and only the fields of the item's position mode are written. A file with
        /// the same name is replaced.
        /// </summary>
        private void btnSaveWatermark_Click(object sender, RoutedEventArgs e)
        {
            if (Common.ProgramMode == Common.Mode.Pro)
            {
                SaveWatermark SaveWatermark = new SaveWatermark();
                bool? Result = SaveWatermark.ShowDialog();
                if (Result == true)
                {
                    if (!string.IsNullOrEmpty(SaveWatermark.SettingsName))
                    {
                        string SettingsPath = Common.AppDataFolder + "\\Settings";

                        if (!Directory.Exists(SettingsPath))
                        {
                            Directory.CreateDirectory(SettingsPath);
                        }

                        string SettingsFile = SettingsPath + "\\" + SaveWatermark.SettingsName + ".settings";

                        System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                        settings.Encoding = Encoding.UTF8;
                        settings.Indent = true;
                        // The indented layout lets LoadSavedWatermark read element by element.
                        // Each ReadElementContentAs call there ends on whitespace, which the next
                        // Read skips.
                        using (XmlWriter writer = XmlWriter.Create(SettingsFile, settings))
                        {
                            writer.WriteStartDocument();
                            writer.WriteStartElement("Watermarks");
                            foreach (WatermarkItem wi in lvWatermarks.Items)
                            {
                                Watermark W = wi.Watermark;

                                writer.WriteStartElement("Watermark");
                                writer.WriteAttributeString("Type", W.Type.ToString());

                                if (W.Type == Watermark.WatermarkType.Text)
                                {
                                    writer.WriteElementString("WatermarkText", W.WatermarkText);
                                    writer.WriteElementString("FontName", W.FontName);
                                    writer.WriteElementString("FontSize", W.FontSize.ToString());
                                    writer.WriteElementString("Bold", W.Bold.ToString());
                                    writer.WriteElementString("Italic", W.Italic.ToString());
                                    writer.WriteElementString("Underline", W.Underline.ToString());
                                    // WPF Color.ToString gives "#AARRGGBB" text, which
                                    // ColorConverter reads back in LoadSavedWatermark.
                                    writer.WriteElementString("TextColor", W.TextColor.ToString());
                                    writer.WriteElementString("Shadow", W.Shadow.ToString());
                                    writer.WriteElementString("ShadowColor", W.ShadowColor.ToString());
                                }
                                else if (W.Type == Watermark.WatermarkType.Image)
                                {
                                    writer.WriteElementString("WatermarkImage", W.WatermarkImage);
                                }
                                writer.WriteElementString("Position", W.Position.ToString());

                                if (W.Position == Watermark.WatermarkPosition.Custom)
                                {
                                    writer.WriteElementString("Left", W.CustomLeft.ToString());
                                    writer.WriteElementString("Top", W.CustomTop.ToString());
                                }
                                else if (W.Position == Watermark.WatermarkPosition.Predefined)
                                {
                                    writer.WriteElementString("Placement", W.Placement.ToString());
                                }
                                else if (W.Position == Watermark.WatermarkPosition.Random)
                                {
                                    writer.WriteElementString("RandomInterval", W.RandomInterval.ToString());
                                }

                                // Transparency and scroll settings are written for every mode.
                                writer.WriteElementString("Transparency", W.Transparency.ToString());
                                writer.WriteElementString("Scroll", W.Scroll.ToString());
                                writer.WriteElementString("ScrollSpeed", W.ScrollSpeed.ToString());



                                writer.WriteEndElement();
                            }
                            writer.WriteEndElement();
                            writer.WriteEndDocument();
                            writer.Close();
                        }
                        System.Windows.MessageBox.Show("Watermark saved", "uMark", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
            else
            {
                ShowFreeModeMessage("");
            }
        }

        private void btnSavedWatermark_Click(object sender, RoutedEventArgs e)
        {
            AddSavedWatermark();
        }

        /// <summary>
        /// Pro only. The chosen name is appended to the current list through LoadSavedWatermark,
        /// not swapped in for it.
        /// </summary>
        private void AddSavedWatermark()
        {
            if (Common.ProgramMode == Common.Mode.Pro)
            {
                SavedWatermarks SavedWatermarks = new SavedWatermarks();
                bool? Result = SavedWatermarks.ShowDialog();
                if (Result == true)
                {
                    LoadSavedWatermark(SavedWatermarks.SettingsToLoad);
                }
            }
            else
            {
                ShowFreeModeMessage("");
            }
        }

        /// <summary>
        /// Reads a settings file written by btnSaveWatermark_Click and appends its watermarks to
        /// the current list. Each Watermark element creates a new object and moves i to it, so the
        /// child elements that follow fill the newest one. Fields missing from the file keep the
        /// Watermark type's defaults.
        /// </summary>
        private void LoadSavedWatermark(string SettingsName)
        {
            string XmlFileName = string.Format(@"{0}\Settings\{1}.settings", Common.AppDataFolder, SettingsName);
            List<Watermark> Watermarks = new List<Watermark>();
            // Starts at -1, so the first Watermark element moves it to index 0.
            int i = -1;
            XmlTextReader reader = new XmlTextReader(XmlFileName);
            // DTDs are refused, so a file with a doctype fails to load.
            reader.DtdProcessing = DtdProcessing.Prohibit;
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "Watermark")
                    {
                        Watermark W = new Watermark();
                        // Enum.Parse ignores case here, so "text" and "Text" both load.
                        W.Type = (Watermark.WatermarkType)Enum.Parse(typeof(Watermark.WatermarkType), reader.GetAttribute("Type"), true);
                        Watermarks.Add(W);
                        i++;
                    }
                    else if (reader.Name == "WatermarkText")
                    {
                        Watermarks[i].WatermarkText = reader.ReadElementContentAsString();
                    }
                    else if (reader.Name == "WatermarkImage")
                    {
                        Watermarks[i].WatermarkImage = reader.ReadElementContentAsString();
                    }
                    else if (reader.Name == "FontName")
                    {
                        Watermarks[i].FontName = reader.ReadElementContentAsString();
                    }
                    else if (reader.Name == "FontSize")
                    {
                        Watermarks[i].FontSize = reader.ReadElementContentAsInt();
                    }
                    else if (reader.Name == "Bold")
                    {
                        // ParseTrueFalse accepts "True" in any case; anything else is false.
                        Watermarks[i].Bold = ParseTrueFalse(reader.ReadElementContentAsString());
                    }
                    else if (reader.Name == "Italic")
                    {
                        Watermarks[i].Italic = ParseTrueFalse(reader.ReadElementContentAsString());
                    }
                    else if (reader.Name == "Underline")
                    {
                        Watermarks[i].Underline = ParseTrueFalse(reader.ReadElementContentAsString());
                    }
                    else if (reader.Name == "TextColor")
                    {
                        // Parses the "#AARRGGBB" form written on save, alpha included.
                        Watermarks[i].TextColor = (System.Windows.Media.Color)ColorConverter.ConvertFromString(reader.ReadElementContentAsString());
                    }
                    else if (reader.Name == "Shadow")
                    {
                        Watermarks[i].Shadow = ParseTrueFalse(reader.ReadElementContentAsString());
                    }
                    else if (reader.Name == "ShadowColor")
                    {
                        Watermarks[i].ShadowColor = (System.Windows.Media.Color)ColorConverter.ConvertFromString(reader.ReadElementContentAsString());
                    }
                    else if (reader.Name == "Position")
                    {
                        Watermarks[i].Position = (Watermark.WatermarkPosition)Enum.Parse(typeof(Watermark.WatermarkPosition), reader.ReadElementContentAsString(), true);
                    }
                    else if (reader.Name == "Placement")
                    {
                        Watermarks[i].Placement = (Watermark.PredefinedPosition)Enum.Parse(typeof(Watermark.PredefinedPosition), reader.ReadElementContentAsString(), true);
                    }
                    else if (reader.Name == "Left")
                    {
                        Watermarks[i].CustomLeft = reader.ReadElementContentAsInt();
                    }
                    else if (reader.Name == "Top")
                    {
                        Watermarks[i].CustomTop = reader.ReadElementContentAsInt();
                    }
                    else if (reader.Name == "RandomInterval")
                    {
                        Watermarks[i].RandomInterval = reader.ReadElementContentAsInt();
                    }
                    else if (reader.Name == "Transparency")
                    {
                        Watermarks[i].Transparency = reader.ReadElementContentAsInt();
                    }
                    else if (reader.Name == "Scroll")
                    {
                        Watermarks[i].Scroll = (Watermark.ScrollDirection)Enum.Parse(typeof(Watermark.ScrollDirection), reader.ReadElementContentAsString(), true);
                    }
                    else if (reader.Name == "ScrollSpeed")
                    {
                        Watermarks[i].ScrollSpeed = reader.ReadElementContentAsInt();
                    }

                }
            }
            reader.Close();
            // Watermarks are added to the UI only after the whole file is read, each through the
            // same method as a new one. Each becomes the selection in turn, so the last one ends
            // up selected.
            foreach (Watermark w in Watermarks)
            {
                if (w.Type == Watermark.WatermarkType.Text)
                {
                    AddTextWatermarkUI(w);
                }
                else if (w.Type == Watermark.WatermarkType.Image)
                {
                    AddImageWatermarkUI(w);
                }
            }
        }

        /// <summary>
        /// Writes text to a random .txt in the temp folder for drawtext. StreamWriter with only a
        /// path writes UTF-8 without a byte order mark. ClearThumbnails removes these files at the
        /// next launch.
        /// </summary>
        private string SaveWatermarkTextToFile(string Text)
        {
            string filename = TempFolder + "\\" + RandomString(8) + ".txt";

            //save file as utf8
            using (StreamWriter writer = new StreamWriter(filename))
            {
                writer.Write(Text);
                writer.Close();
            }

            return filename;
        }

        private void mnuAddText_Click(object sender, RoutedEventArgs e)
        {
            AddTextWatermark();
        }

        private void mnuAddImage_Click(object sender, RoutedEventArgs e)
        {
            AddImageWatermark();
        }

        private void mnuAddSaved_Click(object sender, RoutedEventArgs e)
        {
            AddSavedWatermark();
        }

        /// <summary>
        /// Copies every saved settings file to a chosen folder. With no Settings folder, or no
        /// .settings files in it, a message says there is nothing to export.
        /// </summary>
        private void mnuExport_Click(object sender, RoutedEventArgs e)
        {
            string Folder = Common.AppDataFolder + "\\Settings";
            if (Directory.Exists(Folder))
            {
                DirectoryInfo Dir = new DirectoryInfo(Folder);

                FileInfo[] FI = Dir.GetFiles("*.settings");

                if (FI.Length == 0)
                {
                    System.Windows.MessageBox.Show("There are no saved watermarks to export", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                    {
                        fbd.ShowNewFolderButton = true;
                        fbd.Description = "Select folder to export watermark settings to";
                        if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            foreach (FileInfo File in FI)
                            {
                                // CopyTo without overwrite raises an IOException when the target
                                // already holds a file of that name.
                                File.CopyTo(fbd.SelectedPath + "\\" + File.Name);
                            }
                            System.Windows.MessageBox.Show("Watermarks exported to " + fbd.SelectedPath, "uMark", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                    }
                }
            }
            else
            {
                System.Windows.MessageBox.Show("There are no saved watermarks to export", "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Copies chosen settings files into the Settings folder under their own names, where
        /// SavedWatermarks lists them.
        /// </summary>
        private void mnuImport_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Title = "Select watermark settings to import";
                ofd.Multiselect = true;
                ofd.Filter = "Watermark settings (*.settings)|*.settings";
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string Folder = Common.AppDataFolder + "\\Settings\\";
                    if (!Directory.Exists(Folder))
                    {
                        Directory.CreateDirectory(Folder);
                    }
                    foreach (string File in ofd.FileNames)
                    {
                        // File.Copy without overwrite raises an IOException when a settings file
                        // of that name already exists.
                        System.IO.File.Copy(File, Folder + Path.GetFileName(File));
                    }
                    System.Windows.MessageBox.Show("Watermarks imported", "uMark", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }

        }

        /// <summary>
        /// Swaps the image of the selected image watermark, updating the list text, the stored path
        /// and the preview.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog())
            {
                ofd.Filter = "Images|*.jpg;*.jpeg;*.png;*.gif;*.bmp";
                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    txtImage.Text = ofd.FileName;
                    WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                    wi.DisplayText = Path.GetFileName(ofd.FileName);
                    wi.Watermark.WatermarkImage = txtImage.Text;
                    UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
                }
            }
        }

        /// <summary>
        /// Asks first, then requests cancellation and kills the running ffmpeg. The worker sees the
        /// non-zero exit with cancellation pending and returns without replacing or copying output.
        /// The empty catch absorbs any exception from Kill, for example when no process is running.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("Are you sure you want to cancel the watermarking process?", "uMark", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Disabled at once so a second click cannot repeat the request. btnStart_Click
                // enables it again on the next run.
                this.btnCancel.IsEnabled = false;
                bwWatermark.CancelAsync();
                try
                {
                    FFProcess.Kill();
                }
                catch { }
            }
        }

        private void mnuAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow ab = new AboutWindow();
            ab.ShowDialog();
        }

        private void mnuHelp_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.software-vendor.example/Products/uMark-Video/UserGuide.aspx");
        }

        private void mnuWeb_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.software-vendor.example/Products/uMark-Video/Default.aspx");
        }

        private void mnuBuy_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.software-vendor.example/NewCart.aspx");
        }

        /// <summary>
        /// Looks up a font's file in the machine-wide Fonts registry key, whose value names look
        /// like "Arial Bold (TrueType)" and whose data is a file name or a full path. It tries the
        /// exact styled name, then the plain name, then the Italic name, then any value whose name
        /// contains the family name, and returns null when none matches. Example: bold Arial tries
        /// "Arial Bold (TrueType)", then "Arial (TrueType)", then "Arial Italic (TrueType)".
        /// </summary>
        public static string GetSystemFontFileName(System.Drawing.Font font)
        {
            RegistryKey fontsKey = null;
            try
            {
                fontsKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts", false);
                if (fontsKey == null)
                {
                    // Tries a second key location when the first is absent. An exception is thrown
                    // only when both are missing.
                    fontsKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Fonts", false);
                    if (fontsKey == null)
                    {
                        throw new Exception("Can't find font registry database.");
                    }
                }

                //List the values to fill the cache in.
                string[] valueNames = fontsKey.GetValueNames();

                StringBuilder sb = new StringBuilder(font.Name);
                if (font.Bold)
                {
                    sb.Append(" Bold");
                }
                if (font.Italic)
                {
                    sb.Append(" Italic");
                }
                // Only TrueType entries are tried by exact name. Other font kinds can be reached
                // only through the substring search below.
                sb.Append(" (TrueType)");
                string regFontName = sb.ToString();
                string regFontNameNoStyle = font.Name + " (TrueType)";  //for fonts installed as Regular style but no style name
                string regFontNameNoBold = font.Name + " Italic (TrueType)";  // for fonts installed as Regular and italic but no bold

                object fileNameObject = fontsKey.GetValue(regFontName);

                // Falls back to the unstyled entry, so a bold request can resolve to the regular
                // file.
                if (fileNameObject == null)
                {
                    if (regFontName != regFontNameNoStyle)
                    {
                        fileNameObject = fontsKey.GetValue(regFontNameNoStyle);
                    }
                }

                if (fileNameObject == null)
                {
                    if (regFontName != regFontNameNoBold)
                    {
                        fileNameObject = fontsKey.GetValue(regFontNameNoBold);
                    }
                }

                if (fileNameObject == null)
                {
                    // The first value name containing the family name wins, in the order the
                    // registry lists them.
                    foreach (string valueName in fontsKey.GetValueNames())
                    {
                        if (valueName.Contains(font.Name))
                        {
                            fileNameObject = fontsKey.GetValue(valueName);
                            break;
                        }
                    }
                }

                if (fileNameObject != null)
                {
                    return fileNameObject.ToString();
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                // The key is disposed on every path, including the thrown error.
                if (fontsKey != null)
                {
                    fontsKey.Dispose();
                }
            }
        }

        private void mnuRegister_Click(object sender, RoutedEventArgs e)
        {
            KeyWindow kw = new KeyWindow();
            kw.ShowDialog();
        }

        /// <summary>
        /// Asks only while watermarking. Confirming cancels and kills ffmpeg and lets the window
        /// close; declining cancels the close.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (WatermarkingInProgress)
            {
                if (System.Windows.MessageBox.Show("Watermarking is in progress. Are you sure you want to exit uMark?", "uMark", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    bwWatermark.CancelAsync();
                    try
                    {
                        FFProcess.Kill();
                    }
                    catch { }
                }
                else
                {
                    e.Cancel = true;
                }
            }
        }

        private void radRandom_Checked(object sender, RoutedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                wi.Watermark.Position = Watermark.WatermarkPosition.Random;
                UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
            }
        }

        /// <summary>
        /// Any integer is stored. Text that does not parse restores the stored interval. The value
        /// is in seconds and becomes a frame count once multiplied by the frame rate in the filter.
        /// </summary>
        private void txtRandomInterval_LostFocus(object sender, RoutedEventArgs e)
        {
            WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;

            int _randomInterval;

            if (Int32.TryParse(txtRandomInterval.Text, out _randomInterval))
            {
                wi.Watermark.RandomInterval = _randomInterval;
            }
            else
            {
                txtRandomInterval.Text = wi.Watermark.RandomInterval.ToString();
            }
            UpdateWatermarkPreview((StackPanel)grdPreview.Children[lvWatermarks.SelectedIndex + 1], wi.Watermark);
        }

        /// <summary>
        /// Maps the item's Tag text to the enum by name, ignoring case, and treats index 0 as None
        /// when enabling the speed combo. It does not repaint, since the preview does not animate
        /// scrolling.
        /// </summary>
        private void cmbScroll_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;
                string Scroll = ((ComboBoxItem)cmbScroll.SelectedItem).Tag.ToString();
                wi.Watermark.Scroll = (Watermark.ScrollDirection)Enum.Parse(typeof(Watermark.ScrollDirection), Scroll, true);

                cmbScrollSpeed.IsEnabled = (cmbScroll.SelectedIndex != 0);
            }
        }

        private void cmbScrollSpeed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (WindowInitialized && !WatermarkUILoadInProgress && lvWatermarks.SelectedIndex > -1)
            {
                WatermarkItem wi = (WatermarkItem)lvWatermarks.SelectedItem;

                // Tag holds the pixel step per frame used in the x+speed and y-speed scroll
                // expressions.
                wi.Watermark.ScrollSpeed = Convert.ToInt32(((ComboBoxItem)cmbScrollSpeed.SelectedItem).Tag);
            }
        }

        /// <summary>
        /// Case-insensitive match of "true". Any other text, including "yes" or "1", gives false.
        /// </summary>
        private bool ParseTrueFalse(string s)
        {
            if (s.ToUpper() == "TRUE")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Marks the input as handled, so it is dropped, when the typed text contains any
        /// non-digit. For example "-" and "." are refused, so only non-negative whole numbers can
        /// be typed.
        /// </summary>
        private void NumberValidationTextBox(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// An empty message shows the generic upgrade prompt.
        /// </summary>
        private void ShowFreeModeMessage(string Message = "")
        {
            if (Message == "")
            {
                Message = "To use this option please upgrade to Pro";
            }
            System.Windows.MessageBox.Show(Message, "uMark", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
        #endregion Watermarking
    }
}

/*
 * Scans a web page for image, embed, link and anchor URLs, lists them in a grid, and downloads the
 * selected ones one after another into the folder held in the FilePath setting. ScanURL fills the
 * grid with ScanResult values. Action_Download copies the window's controls into static fields and
 * calls Download_Begin, which snapshots the selection into the shared static DownloadList. Each
 * file then runs through Download_GetFile, and its completion or skip handler moves the list
 * cursor on and starts the next file, so the batch is a chain of callbacks rather than a loop. The
 * batch ends in AllDownloadsCompleted or Download_FileSkipped, which replace DownloadList with an
 * empty one and swap the Begin and Cancel buttons back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SimpleDownloader {
    /// <summary>
    /// Interaction logic for DownloadWindow.xaml
    /// </summary>
    public partial class DownloadWindow : Window {
        #region Globals
        /// <summary>
        /// Shared batch state; a non-empty Items list means a batch is running, which
        /// Download_Begin uses to refuse a second start.
        /// </summary>
        static DownloadList Downloading = new DownloadList();
        /// <summary>
        /// The control fields below are static so the static download callbacks can reach the UI;
        /// they stay null until Action_Download assigns them.
        /// </summary>
        public static ProgressBar FileProgress;
        public static ProgressBar ListProgress;
        public static TextBlock FileProgressText;
        public static TextBlock ListProgressText;
        public static DataGrid ScanResults;
        public static Button BeginDownload;
        public static Button CancelDownload;
        /// <summary>
        /// The client for the file in progress; it is replaced for every file, so cancelling always
        /// targets the current one.
        /// </summary>
        public static WebClientEx CurrentDownload;
        public static Window Me;
        #endregion

        public DownloadWindow() {
            InitializeComponent();
            // Falls back to the user's Pictures folder when the saved path is blank, one character
            // long or no longer exists.
            if (Properties.Settings.Default.FilePath.Length < 2 || !Directory.Exists(Properties.Settings.Default.FilePath)) {
                Properties.Settings.Default.FilePath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            }
        }

        /// <summary>
        /// One found link: its absolute URL, the tag name it came from and the tag's inner text,
        /// plus names derived from the URL for saving.
        /// </summary>
        public struct ScanResult {
            string url;
            string type;
            string comment;

            public ScanResult(string _url, string _type, string _comment) {
                url = _url;
                type = _type;
                comment = _comment;
            }
            public string URL {
                get {
                    return url;
                }
                set {
                    url = value;
                }
            }
            public string Type {
                get {
                    return type;
                }
                set {
                    type = value;
                }
            }
            public string Comment {
                get {
                    return comment;
                }
                set {
                    comment = value;
                }
            }
            public string File {
                // return "file.ext" from "http://www.domain.com/file.ext?param=value
                get {
                    int left = url.Split('?')[0].LastIndexOf('/') + 1;
                    int safe = url.LastIndexOf('?');
                    if (safe > 0) {
                        return url.Substring(left, safe - left);
                    } else {
                        return url.Substring(left);
                    }
                }
            }
            public string Params {
                // returns "param=value" from "http://www.domain.com/file.ext?param=value
                get {
                    if (url.Contains('?')) {
                        // Takes everything after the last '?' and turns HTML-escaped "&amp;"
                        // separators back into '&'.
                        return url.Substring(url.LastIndexOf('?') + 1).Replace("&amp;","&");
                    }
                    return "";
                }
            }
            public string Domain {
                // returns "www.mydomain.com" from "http://www.mydomain.com/folder/file.ext"
                get {
                    int left = url.IndexOf("//") + 2;
                    int width = url.Substring(left).IndexOf('/');
                    return url.Substring(left, width);
                }
            }
            /// <summary>
            /// The name used to save the file
            /// </summary>
            public string SaveAs {
                get {
                    // Splits File at its last dot: "img.png" gives fn "img" and ext ".png", while
                    // a name with no dot leaves ext empty.
                    string fn = File, ext = fn.Contains('.') ? fn.Substring(fn.LastIndexOf('.')) : "";
                    fn = fn.Contains('.') ? fn.Substring(0, fn.LastIndexOf('.')) : fn;
                    string sparam = "";
                    // Characters that are not allowed in file names become '_', so params "p=a/b"
                    // become "p=a_b".
                    foreach (char c in Params) {
                        sparam += System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c;
                    }
                    // Parameters go between the name and the extension, so differing query strings
                    // give distinct files, e.g. "img_p=a_b.png"; without parameters the result is
                    // just "img.png".
                    return sparam.Length > 0 ? fn + '_' + sparam + ext : fn + ext;
                }
            }
            /// <summary>
            /// Where we will be saving the file
            /// </summary>
            public string SaveAsFullPath {
                get {
                    return Properties.Settings.Default.FilePath + "\\" + SaveAs;
                }
            }
        }

        /// <summary>
        /// Holds the files of one batch with a cursor into them; Current, CurrentIndex and
        /// ListProgress all read that cursor.
        /// </summary>
        public class DownloadList {
            public bool CancelDownload { get; set; }
            public List<ScanResult> Items { get; set; }
            public DownloadList() {
                Items = new List<ScanResult>();
                CancelDownload = false;
                GoFirst();
            }
            private int _current;
            public void GoFirst() {
                _current = 0;
            }
            public void GoLast() {
                _current = Items.Count - 1;
            }
            /// <summary>
            /// Moves to the next item; past the end it wraps to 0 and returns false, which the
            /// completion handlers read as the end of the batch.
            /// </summary>
            public bool GoNext() {
                _current++;
                if (_current >= Items.Count) {
                    _current = 0;
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Indexes Items directly, so it may only be read while the list is non-empty.
            /// </summary>
            public ScanResult Current {
                get {
                    return Items[_current];
                }
            }
            public int CurrentIndex {
                get {
                    return _current;
                }
            }
            public double ListProgress {
                get {
                    // Percentage of items reached, counting the current one; cursor 1 of 4 items
                    // gives 50.
                    double p = _current + 1;
                    p /= Items.Count;
                    p *= 100;
                    Console.WriteLine("ListProgress: " + p);
                    return p;
                }
            }
        }

        /// <summary>
        /// WebClient with a request timeout in milliseconds (30 seconds by default) and an option
        /// to send HEAD instead of GET.
        /// </summary>
        public class WebClientEx : WebClient {
            public bool HeadOnly { get; set; }
            public int Timeout { get; set; }
            public WebClientEx() : this(30000) {
            }
            public WebClientEx(int timeout) {
                Timeout = timeout;
            }
            protected override WebRequest GetWebRequest(Uri address) {
                WebRequest req = base.GetWebRequest(address);
                if (req != null) {
                    req.Timeout = Timeout;
                }
                // Only GET is rewritten, so other methods keep their verb while HeadOnly is set.
                if (HeadOnly && req.Method == "GET") {
                    req.Method = "HEAD";
                }
                return req;
            }
            /// <summary>
            /// Sends a HEAD request and returns the Content-Type header; any failure yields an
            /// empty string, and HeadOnly is cleared afterwards so later requests use GET.
            /// </summary>
            public string GetMimeType(string URL) {
                string mimeType = "";
                HeadOnly = true;
                try {
                    DownloadData(URL);
                    mimeType = ResponseHeaders["content-type"];
                } catch { }
                HeadOnly = false;
                return mimeType;
            }
        }

        /// <summary>
        /// Maps false to Hidden rather than Collapsed, so the bound element keeps its layout space.
        /// </summary>
        public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
                return ((bool)value) ? Visibility.Visible : Visibility.Hidden;
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
                return ((Visibility)value) == Visibility.Visible;
            }
        }

        /// <summary>
        /// Divides by ten, so 1000 becomes 100, and multiplies by ten when converting back.
        /// </summary>
        public class ThousandToHundredConverter : System.Windows.Data.IValueConverter {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
                return (double)value / 10;
            }
            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
                return (double)value * 10;
            }
        }

        private void Action_ScanURL(object sender, RoutedEventArgs e) {
            ScanURL(sender, e);
        }
        
        private void Action_PreviewDestination(object sender, RoutedEventArgs e) {
            // Opens the image viewer as a modal dialog on the destination folder.
            SimpleViewer.ImageViewer v = new SimpleViewer.ImageViewer();
            v.LoadDirectory(Properties.Settings.Default.FilePath);
            v.ShowDialog();
        }
        private void Action_BrowseDestination(object sender, RoutedEventArgs e) {
            // Opens the destination folder through the shell.
            Process.Start(Properties.Settings.Default.FilePath);
        }

        private void Action_SelectDestination(object sender, MouseButtonEventArgs e) {
            System.Windows.Forms.FolderBrowserDialog dia = new System.Windows.Forms.FolderBrowserDialog();
            dia.SelectedPath = Properties.Settings.Default.FilePath;
            if (dia.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                // This only changes the setting in memory; it is written to disk by Settings.Save
                // in Action_Download or when the window closes.
                Properties.Settings.Default.FilePath = dia.SelectedPath;
            }
        }

        private void Action_Download(object sender, RoutedEventArgs e) {
            // Saved first, so the chosen folder and other settings persist even if the batch
            // fails.
            Properties.Settings.Default.Save();
            // These assignments must run before Download_Begin, because the static methods reach
            // the controls only through these fields.
            FileProgress = barDownloadFile;
            ListProgress = barDownloadTotal;
            FileProgressText = txtDownloadFile;
            ListProgressText = txtDownloadTotal;
            ScanResults = gridScanResults;
            BeginDownload = btnBeginDownload;
            CancelDownload = btnCancelDownload;
            Me = this;
            BeginDownload.Visibility = Visibility.Hidden;
            CancelDownload.Visibility = Visibility.Visible;

            Download_Begin();
        }

        private void Action_CancelDownload(object sender, RoutedEventArgs e) {
            // Cancelling raises DownloadFileCompleted with Cancelled set, which ends the batch and
            // deletes the partial file.
            CurrentDownload.CancelAsync();
        }

        /// <summary>
        /// Begin downloading selected files
        /// </summary>
        public static void Download_Begin() {
            // A running batch keeps Items filled; the list is emptied only when a new DownloadList
            // replaces it at the end of the batch.
            if (Downloading.Items.Count > 0) {
                MessageBox.Show("Please wait for the downloads to finish!");
                return;
            }
            Downloading.Items = new List<ScanResult>();
            // Copies the selection, so later changes in the grid do not affect the running batch.
            foreach (ScanResult d in ScanResults.SelectedItems) {
                Downloading.Items.Add(d);
            }
            // If nothing is selected, this restores the buttons that Action_Download just swapped
            // and stops.
            if (Downloading.Items.Count == 0) {
                CancelDownload.Visibility = Visibility.Hidden;
                BeginDownload.Visibility = Visibility.Visible;
                return;
            }
            Downloading.GoFirst();
            ListProgress.Value = 0;
            ListProgress.Visibility = System.Windows.Visibility.Visible;
            ListProgress.UpdateLayout();
            ScanResult f = Downloading.Current;
            // Only the first file is started here; each following file is started by the handler
            // for the previous one.
            Download_GetFile(f.URL, Downloading.Current.SaveAsFullPath);
        }

        /// <summary>
        /// Handles the download of a single file, called again for the next file each time one completes or is skipped
        /// </summary>
        public static void Download_GetFile(string address, string destination) {
            Console.WriteLine("Begin download {0} to {1}", address, destination);
            FileProgress.Tag = Downloading.Current.SaveAs;
            FileProgress.Value = 0;
            FileProgress.Visibility = System.Windows.Visibility.Visible;
            // The counter is one-based, so cursor 2 of 5 items shows "3 of 5".
            ListProgressText.Tag = (Downloading.CurrentIndex + 1) + " of " + Downloading.Items.Count;
            CurrentDownload = new WebClientEx();

            // A file that already exists at the destination is not fetched again. The skip path
            // moves the cursor on synchronously, so a run of existing files nests one call per
            // file.
            if (File.Exists(destination)) {
                Download_FileSkipped();
                return;
            }

            Uri dlUri = new Uri(address);
            // Handlers are attached before the asynchronous download starts, so no event is
            // missed.
            CurrentDownload.DownloadFileCompleted += new AsyncCompletedEventHandler(Download_FileCompleted);
            CurrentDownload.DownloadProgressChanged += new DownloadProgressChangedEventHandler(Download_ProgressChanged);
            CurrentDownload.DownloadFileAsync(dlUri, destination);
        }

        private static void Download_ProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
            // The batch-level flag cancels the sender, which then completes as cancelled.
            if (Downloading.CancelDownload) {
                ((WebClientEx)sender).CancelAsync();
            }
            FileProgress.Maximum = (double)e.TotalBytesToReceive;
            FileProgress.Value = (double)e.BytesReceived;
            FileProgressText.Text = Downloading.Current.SaveAs + " (" + e.ProgressPercentage + "%)";

            ListProgress.Maximum = 1;
            // Progress under 1 percent counts as zero; otherwise the percentage becomes a
            // fraction, so 50 becomes 0.5.
            double currentFileProgress = e.ProgressPercentage < 1 ? 0 : e.ProgressPercentage / 100d;
            // Completed files plus the current fraction, divided by the item count: index 2 of 4
            // at 50 percent gives (2 + 0.5) / 4 = 0.625. The first file reports 0 until it passes
            // 1 percent.
            double TotalProgress = (Downloading.CurrentIndex < 1 && e.ProgressPercentage < 1 ? 0 : (Downloading.CurrentIndex + currentFileProgress) / Downloading.Items.Count);
            ListProgress.Value = TotalProgress;
            // Taskbar progress uses the same 0 to 1 scale, which is why ListProgress.Maximum is
            // set to 1.
            Me.TaskbarItemInfo.ProgressValue = TotalProgress;

            Console.WriteLine("currentFileProgress:" + currentFileProgress);
            Console.WriteLine("TotalProgress:" + TotalProgress);
            // Converts back to a whole percentage for the text, so 0.625 shows as 62.
            int i = (int)(((double)ListProgress.Value / (double)ListProgress.Maximum) * 100);
            ListProgressText.Text = "Downloading " + (Downloading.CurrentIndex + 1) + "/" + Downloading.Items.Count + " (" + i + "%)";
            Console.WriteLine("{0}    downloaded {1} of {2} bytes. {3} % complete...",
                (string)e.UserState,
                e.BytesReceived,
                e.TotalBytesToReceive,
                e.ProgressPercentage);
        }

        private static void Download_FileCompleted(object sender, AsyncCompletedEventArgs e) {
            FileProgress.Visibility = Visibility.Hidden;
            Console.WriteLine(e.ToString());
            // Only a clean finish moves on; a cancel or an error stops the whole batch, so later
            // files are not attempted.
            if (!e.Cancelled && e.Error == null) {
                if (Downloading.GoNext()) {
                    ScanResult f = Downloading.Current;
                    Download_GetFile(f.URL, Downloading.Current.SaveAsFullPath);
                    return;
                } 
            }
            // Also reached after the last file succeeds, once GoNext has wrapped the cursor back
            // to 0.
            AllDownloadsCompleted(sender, e);
        }

        /// <summary>
        /// Uses the same advance-or-finish logic as Download_FileCompleted, but when the skipped
        /// file is the last one it resets the batch itself, because there is no completion event to
        /// pass on.
        /// </summary>
        private static void Download_FileSkipped() {
            FileProgress.Visibility = Visibility.Hidden;
            if (!Downloading.CancelDownload) {
                if (Downloading.GoNext()) {
                    ScanResult f = Downloading.Current;
                    Download_GetFile(f.URL, Downloading.Current.SaveAsFullPath);
                    return;
                }
            }
            ListProgress.Visibility = Visibility.Hidden;
            // An empty list lets Download_Begin start a new batch.
            Downloading = new DownloadList();
            CancelDownload.Visibility = Visibility.Hidden;
            BeginDownload.Visibility = Visibility.Visible;
        }

        private static void AllDownloadsCompleted(object sender, AsyncCompletedEventArgs e) {
            ListProgress.Visibility = Visibility.Hidden;
            Console.WriteLine("Downloads complete! {0}    {1} cancelled, type of {2}",
                                (string)e.UserState,
                                e.Cancelled ? "is" : "not",
                                sender.GetType().ToString());
            // The cursor still points at the interrupted file, so its partial output is removed.
            if (e.Cancelled) {
                File.Delete(Downloading.Current.SaveAsFullPath);
            } else {
                if (e.Error != null) {
                    // On an error, the user decides whether to keep the part of the file written
                    // so far.
                    if (MessageBox.Show(e.Error.Message + "\n\nDelete the file?", "Download Error: " + Downloading.Current.SaveAs, MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                        File.Delete(Downloading.Current.SaveAsFullPath);
                    }
                }
            }
            // Emptying the batch lets Download_Begin start again.
            Downloading = new DownloadList();
            CancelDownload.Visibility = Visibility.Hidden;
            BeginDownload.Visibility = Visibility.Visible;

        }

        private void ScanURL(object sender, RoutedEventArgs e) {
            string url = txtUrl.Text;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri) || !uri.IsAbsoluteUri) {
                if (!Uri.TryCreate("http://" + url, UriKind.RelativeOrAbsolute, out uri) || !uri.IsAbsoluteUri) {
                    MessageBox.Show(url,"Invalid URL");
                    return;
                }
            }
            gridScanResults.Items.Clear();
            HtmlAgilityPack.HtmlWeb web = new HtmlAgilityPack.HtmlWeb();
            // Any exception while loading or parsing the page ends in one "Could not load url"
            // message, after the grid has already been cleared.
            try {
                url = uri.ToString();
                HtmlAgilityPack.HtmlDocument doc = web.Load(url);
                string rootPath = url.Substring(0, url.IndexOf('/', url.IndexOf("://") + 3));
                string actualPath = url.Substring(0, url.LastIndexOf('/'));
                // Protocol-relative links get the scheme of the scanned page.
                string proto = "http:";
                if (url.StartsWith("https://")) {
                    proto = "https:";
                }
                List<ScanResult> links = new List<ScanResult>();

                // SelectNodes returns null when nothing matches, hence the empty fallback.
                foreach (HtmlAgilityPack.HtmlNode img in doc.DocumentNode.SelectNodes("//img[@src] | //embed[@src] | //a[@href] | //link[@href]") ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>()) {

                    // img and embed tags are read by src, a and link tags by href.
                    var src = img.Attributes.Contains("src") ? img.Attributes["src"] : img.Attributes["href"];
                    string imageSrc = src.Value;
                    if (imageSrc.StartsWith("//")) { // protocol unknown
                        imageSrc = proto + imageSrc;
                    } else if (imageSrc.StartsWith("./")) { // relative path
                        imageSrc = actualPath + '/' + imageSrc.Substring(2);
                    } else if (imageSrc.StartsWith("/")) { // root is relative
                        imageSrc = rootPath + imageSrc;
                    } else if (imageSrc.IndexOf("http://") != 0 && imageSrc.IndexOf("https://") != 0) {
                        imageSrc = actualPath + '/' + imageSrc;
                    }
                    // Duplicates are checked after resolution, so links written differently but
                    // pointing to the same URL are kept once.
                    bool dup = links.Where(p => p.URL == imageSrc).ToList().Count >= 1;
                    if (!dup) {
                        // Anchors must pass the extension filter; img, embed and link entries are
                        // always kept.
                        if (img.Name != "a" || validateFileExtension(imageSrc)) {
                            links.Add(new ScanResult(imageSrc, img.Name, img.InnerText));
                        }
                    }
                }
                // Sorted with String.CompareTo, which compares using the current culture.
                links.Sort((x, y) => x.URL.CompareTo(y.URL));
                foreach (var link in links) {
                    gridScanResults.Items.Add(link);
                }
            } catch {
                MessageBox.Show(url, "Could not load url");
            }
        }

        private static bool validateFileExtension(string filename) {

            if (filename.Contains('?')) { // Strip Query String
                filename = filename.Substring(0, filename.IndexOf('?'));
            }

            if (!Properties.Settings.Default.LimitExtensions) {
                return true;
            }

            // AllowedExtensions is a comma-separated list; its entries are trimmed and matched
            // case-insensitively against the end of the name, so ".JPG" matches ".jpg".
            string[] sExtensions = Properties.Settings.Default.AllowedExtensions.Split(',');

            List<string> aExtensions = sExtensions.Select(s => s.Trim()).ToList();

            foreach (string extension in aExtensions) {
                if (filename.EndsWith(extension, true, CultureInfo.CurrentCulture))
                    return true;
            }

            return false;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Persists settings such as the chosen folder when the window closes.
            Properties.Settings.Default.Save();
        }

        private void barDownloadTotal_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Taskbar progress shows only while the total progress bar is visible.
            TaskbarItemInfo.ProgressState = ((ProgressBar)sender).Visibility == Visibility.Visible ?
                System.Windows.Shell.TaskbarItemProgressState.Normal :
                System.Windows.Shell.TaskbarItemProgressState.None;
        }

        private void TaskbarItemInfo_Changed(object sender, EventArgs e) {
            Console.WriteLine(sender.ToString());
            
        }
    }
}

/*
 * Shows the images of one folder in a window and pages through them. The folder path lives in the
 * FilePath user setting. LoadDirectory fills FileNames from that path, and every navigation, move,
 * delete or slideshow step ends in LoadImageAtIndex. That method wraps the current file in a new
 * ViewingFile and makes it the DataContext the XAML binds for the title, the bitmap and the flip
 * and rotate transforms. Both timers raise Elapsed off the UI thread, so their handlers go back
 * through the Dispatcher. At startup Window_Initialized loads the folder, then the first
 * ContentRendered picks the starting image.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using WpfAnimatedGif;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;

// Directory
using System.Reflection;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using Forms = System.Windows.Forms;

// Slideshow
using System.Timers;


namespace SimpleViewer
{
    /// <summary>
    /// Interaction logic for ImageViewer.xaml
    /// </summary>
    public partial class ImageViewer : Window
    {
        /// <summary>
        /// Replaced on every DisplayMessage call; the stop there keeps an older timer from hiding a
        /// newer message early.
        /// </summary>
        System.Timers.Timer MessageTimer = new System.Timers.Timer();
        /// <summary>
        /// Delay in seconds for still or single-frame images; animated GIFs advance when their
        /// animation ends instead.
        /// </summary>
        int SlideshowSeconds = 3; // First implementation

        /// <summary>
        /// Stopped inside its own Elapsed handler, so each Start gives exactly one advance.
        /// </summary>
        System.Timers.Timer SlideshowClock;
        bool SlideshowActive;

        /// <summary>
        /// Full paths in the order the folder enumeration returns them, unsorted; FileIndex indexes
        /// into this list.
        /// </summary>
        List<string> FileNames = new List<string>();
        int FileIndex;
        string ImageFile = string.Empty;
        /// <summary>
        /// Starts as the parameterless ViewingFile, whose LayoutComplete is true, so the layout
        /// handler does not size the window before an image is loaded.
        /// </summary>
        ViewingFile ContextImage = new ViewingFile();

        // Image Animation Library
        ImageAnimationController _controller;

        public ImageViewer()
        {
            // Slideshow Timer
            SlideshowClock = new System.Timers.Timer();
            // Registered once here; SlideshowStart only starts and stops the clock.
            SlideshowClock.Elapsed += SlideshowClock_Elapsed;
            try
            {
                // Icon File
                Uri iconURI = new Uri("pack://application:,,,/SimpleViewer;component/icons/SimpleViewer.ico", UriKind.RelativeOrAbsolute);
                Console.WriteLine(iconURI.ToString());
                InitializeComponent();
            } catch (Exception e)
            {
                MessageBox.Show((e.InnerException ?? e).Message, "Error");
            }

            // Keeps the folder that Window_Initialized loaded; if that is missing, FilePath falls
            // back to My Pictures, or to the executable's folder if that does not exist.
            FixDirectory(Properties.Settings.Default.FilePath);
        }

        public void FixDirectory(string Dir = null)
        {
            string cwd = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            // A given folder wins only if it exists and its path is longer than one character;
            // otherwise the fallbacks apply.
            if (Dir != null && Dir.Length > 1 && Directory.Exists(Dir))
            {
                Properties.Settings.Default.FilePath = Dir;
            }
            else if (!Directory.Exists(pics))
            {
                Properties.Settings.Default.FilePath = cwd;
            }
            else
            {
                Properties.Settings.Default.FilePath = pics;
            }
        }

        public void LoadDirectory(string Dir)
        {
            FixDirectory(Dir);
            LoadDirectory();
        }

        public void LoadDirectory()
        {
            // A full reload; FileIndex is left as it is, so callers choose the image to show next.
            FileNames.Clear();
            ImageFile = "initialized";

            if (!Directory.Exists(Properties.Settings.Default.FilePath))
                Properties.Settings.Default.FilePath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);

            // Only the ending of each path is compared, ignoring case, so Photo.JPG and shot.jpeg
            // both qualify; other files are skipped.
            foreach (var fi in (from fi in Directory.EnumerateFiles(Properties.Settings.Default.FilePath, "*.*")
                                where fi.EndsWith("GIF", StringComparison.InvariantCultureIgnoreCase) ||
                                 fi.EndsWith("PNG", StringComparison.InvariantCultureIgnoreCase) ||
                                 fi.EndsWith("JPG", StringComparison.InvariantCultureIgnoreCase) ||
                                 fi.EndsWith("JPEG", StringComparison.InvariantCultureIgnoreCase) ||
                                 fi.EndsWith("BMP", StringComparison.InvariantCultureIgnoreCase) ||
                                 fi.EndsWith("TIF", StringComparison.InvariantCultureIgnoreCase) ||
                                 fi.EndsWith("TIFF", StringComparison.InvariantCultureIgnoreCase)
                                select fi))
            {
                FileNames.Add(fi);
            }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Element 0 is the program path, so a count above 1 means the user passed something;
            // only the last argument is used.
            if (Environment.GetCommandLineArgs().Count() > 1)
            {
                string f = Environment.GetCommandLineArgs().Last();
                // Load a Directory or File??
                if (f.Length > 0 && Directory.Exists(f))
                {
                    Properties.Settings.Default.FilePath = f;
                }
                else if (f.Length > 0 && File.Exists(f))
                {
                    // When given a file, its folder is loaded, and iView_ContentRendered later
                    // selects the file itself.
                    Properties.Settings.Default.FilePath = Path.GetDirectoryName(f);
                }
            }
            LoadDirectory();
        }

        private void iView_ContentRendered(object sender, EventArgs e)
        {
            if (Environment.GetCommandLineArgs().Count() > 1)
            {
                string f = Environment.GetCommandLineArgs().Last();
                if (f.Length > 0 && File.Exists(f)) {
                    // IndexOf needs the exact same path string; if it returns -1,
                    // LoadImageAtIndex(int) clamps that to 0 and the first image shows.
                    LoadImageAtIndex(FileNames.IndexOf(f));
                }
                else
                {
                    FirstImage();
                }
            }
            else
            {
                FirstImage();
            }
            // Unhooked so the starting image is chosen on the first render only.
            iView.ContentRendered -= iView_ContentRendered;
        }

        private void iView_KeyDown(object sender, KeyEventArgs e)
        {
            // Matches on the key's name; aliased Key members share one value, so both names are
            // listed to catch whichever one ToString returns.
            switch (e.Key.ToString())
            {
                case "Escape":
                    Close();
                    break;
                case "Enter":
                case "Return":
                    ToggleFullscreen();
                    break;
                case "Right":
                case "Down":
                    NextImage();
                    break;
                case "Up":
                case "Left":
                    PrevImage();
                    break;
                case "Next":
                case "PageDn":
                case "PageDown":
                case "End":
                    // Last Image
                    LastImage();
                    break;
                case "PageUp":
                case "Prior":
                case "Home":
                    FirstImage();
                    break;
                case "Space":
                    // Toggle Image Display Modes
                    ToggleImageSizeMode();
                    break;
                case "M":
                    // Move
                    MoveImageFile();
                    break;
                case "Delete":
                    DeleteImageFile();
                    break;

                case "X":
                    ContextImage.FlipX();
                    break;

                case "Y":
                    ContextImage.FlipY();
                    break;

                case "R":
                    ContextImage.Rotate();
                    break;

                case "B":
                case "D":
                    OpenDirectory();
                    break;

                case "S":
                    SlideshowStart();
                    break;
            }
        }

        private void ToggleFullscreen()
        {
            if (WindowStyle == WindowStyle.None)
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = WindowState.Normal;

                // Clearing the flag and calling the layout handler at once resizes the window to
                // the current image's size.
                ContextImage.LayoutComplete = false;
                ImageView_LayoutUpdated(null, null);
                DisplayMessage("Windowed Mode");
            }
            else
            {
                WindowStyle = WindowStyle.None;
                // Going through Normal makes the Maximized assignment a real state change even if
                // the window was already maximized, so it is maximized again without a border.
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
                DisplayMessage("Full-Screen Mode");
            }
        }

        private void ToggleImageSizeMode()
        {
            // Steps through the Stretch values 0 to 3 and wraps; from the default Uniform (2) the
            // order is UniformToFill, None, Fill, then Uniform again.
            int size = (int)this.ImageView.Stretch + 1;
            if (size > 3)
            {
                size = 0;
            }
            this.ImageView.Stretch = (Stretch)size;
        }

        public void MoveImageFile()
        {
            Forms.FolderBrowserDialog folderBrowser = new Forms.FolderBrowserDialog();
            folderBrowser.SelectedPath = Properties.Settings.Default.FilePath;
            folderBrowser.ShowNewFolderButton = true;
            folderBrowser.Description = "Select a destination folder for this image.";

            if (folderBrowser.ShowDialog() == Forms.DialogResult.OK)
            {
                MoveImageFile(folderBrowser.SelectedPath);
            }
        }
        public void MoveImageFile(string Directory)
        {
            try
            {
                try
                {
                    // The target keeps the source file name inside the chosen folder.
                    File.Move(FileNames[FileIndex], Directory + "\\" + Path.GetFileName(FileNames[FileIndex]));
                    // Removing the entry moves the next file into FileIndex, so the reload below
                    // shows it; if the last file went, LoadImageAtIndex(int) clamps to the new
                    // last one.
                    FileNames.RemoveAt(FileIndex);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
            finally
            {
                // Runs even when the move failed, redisplaying the same image.
                LoadImageAtIndex(FileIndex);
            }
        }

        private void DeleteImageFile(bool UseRecycleBin = true)
        {
            try
            {
                try
                {
                    // The VB FileSystem call is what allows sending to the Recycle Bin; by default
                    // the file goes there, not permanently away.
                    FileSystem.DeleteFile(FileNames[FileIndex],
                                    UIOption.OnlyErrorDialogs, UseRecycleBin ? RecycleOption.SendToRecycleBin : RecycleOption.DeletePermanently);
                    FileNames.RemoveAt(FileIndex);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
            finally
            {
                LoadImageAtIndex(FileIndex);
            }
        }

        private void UnloadImage()
        {
            this._controller = null;
        }

        public void NextImage()
        {
            // Wraps to 0 after the last file; with an empty list this also gives 0, which
            // LoadImageAtIndex then reports as nothing to show.
            FileIndex = (FileIndex >= FileNames.Count - 1) ? 0 : FileIndex + 1;
            LoadImageAtIndex();
        }

        public void PrevImage()
        {
            // Wraps from the first file to the last; with 5 files, index 0 becomes 4.
            FileIndex = (FileIndex == 0) ? FileNames.Count - 1 : FileIndex - 1;
            LoadImageAtIndex();
        }

        public void FirstImage()
        {
            LoadImageAtIndex(0);
        }

        public void LastImage()
        {
            LoadImageAtIndex(FileNames.Count - 1);
        }

        private void ControllerCurrentFrameChanged(object sender, EventArgs e)
        {
        }

        public void LoadImageAtIndex()
        {
            // Reached with an empty list or a stale index; the user either picks another folder or
            // the window closes.
            if (FileIndex < 0 || FileIndex > FileNames.Count - 1) // Dont wait! Its the end of the world!
            {
                MessageBoxResult res = MessageBox.Show("No Images to display in " + Properties.Settings.Default.FilePath + "\nTry a different directory?", "SimpleViewer!", MessageBoxButton.YesNo);
                if (res == MessageBoxResult.Yes)
                {
                    OpenDirectory();
                }
                else
                {
                    Close();
                }
                return;
            }
            // A new ViewingFile per image, so flips, rotation and LayoutComplete reset for every
            // file.
            ContextImage = new ViewingFile(FileNames.ElementAt(FileIndex));
            // Viewer_DataContextChanged copies this to the window, which drives the title binding
            // as well as the image bindings.
            this.Viewer.DataContext = ContextImage;
            // Render the img
            ImageView.SetCurrentValue(Image.SourceProperty, ContextImage.FileData);

            // Slideshow Event hook for next file
            if (SlideshowActive) {
                // Returns null for images the animation library does not animate; those and
                // single-frame images use the fixed timer instead.
                _controller = ImageBehavior.GetAnimationController(this.ImageView);
                if (_controller == null || _controller.FrameCount <= 1)
                {
                    SlideshowClock.Interval = SlideshowSeconds * 1000;
                    SlideshowClock.Start();
                }
                else
                {
                    // _controller is kept so the handler can unhook from this same controller when
                    // the animation reports its end.
                    _controller.CurrentFrameChanged += ctrl_CurrentFrameChanged;
                }
            }
        }

        private void ctrl_CurrentFrameChanged(object sender, EventArgs e)
        {
            if (((WpfAnimatedGif.ImageAnimationController)sender).CurrentFrame == -1) // Gif looping has ended, update slideshows!
            {
                // Unhooked before NextImage, because the next load may hook a new controller into
                // the same field.
                _controller.CurrentFrameChanged -= ctrl_CurrentFrameChanged;
                NextImage();
            }
        }

        private void SlideshowClock_Elapsed(Object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread; stopping first keeps a second tick from firing while
            // the UI thread handles this one.
            SlideshowClock.Stop();
            // Fix InvokeRequired message:"The calling thread cannot access this object because a different thread owns it."
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Send, (Action)delegate ()
            {
                NextImage();
            });
        }

        private void SlideshowStart()
        {
            // Toggle Slideshow
            SlideshowActive = !SlideshowActive;
            // Turning it on advances at once, and that load arms the timer or the GIF hook;
            // turning it off stops the timer and unhooks the GIF hook.
            if (SlideshowActive)
            {
                NextImage(); // Starts the slideshow, too
            }
            else
            {
                SlideshowClock.Stop();
                if (_controller != null) _controller.CurrentFrameChanged -= ctrl_CurrentFrameChanged;
            }
            DisplayMessage("Slideshow " + (SlideshowActive?"ON":"OFF"));
        }

        public void LoadImageAtIndex(int Index)
        {
            // Clamps into range: with 5 files, 9 becomes 4 and -1 becomes 0; with 0 files the
            // result is -1, which leads to the no-images prompt.
            if (Index < 0) Index = 0;
            else if (Index >= FileNames.Count) Index = FileNames.Count - 1; // check contents!

            if (FileIndex != Index)
            {
                FileIndex = Index;
            }
            LoadImageAtIndex();
        }

        private void Viewer_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Copies the grid's context to the window so the window's Title binding to Name
            // follows the current file.
            this.iView.DataContext = ((Grid)sender).DataContext;
        }

        private void ImageView_FocusableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void ImageView_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private void iView_Closed(object sender, EventArgs e)
        {
            // Persists FilePath, so the next start can reuse this folder.
            Properties.Settings.Default.Save(); // Save the last used directory
        }

        public void OpenDirectory()
        {
            Forms.FolderBrowserDialog folderBrowser = new Forms.FolderBrowserDialog();
            folderBrowser.SelectedPath = Properties.Settings.Default.FilePath;
            folderBrowser.ShowNewFolderButton = false;
            folderBrowser.Description = "Select a folder to view its contents.";
            if (folderBrowser.ShowDialog() == Forms.DialogResult.OK)
            {
                // Nothing changes on Cancel; on OK the list is rebuilt and the view starts from
                // the first file.
                Properties.Settings.Default.FilePath = folderBrowser.SelectedPath;
                LoadDirectory(); // Reloads FileNames with new content
                FirstImage();
            }
        }

        private void ImageView_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires on every layout pass; the flag limits the resize to once per
            // loaded file.
            if (ContextImage.LayoutComplete == false) // run until done
            {
                if (this.WindowStyle != WindowStyle.None)
                {
                    // Autosize the Window - This has no effect in Maximized or Fullscreen
                    double wdiff = (this.RenderSize.Width - this.Viewer.RenderSize.Width);
                    double hdiff = (this.RenderSize.Height - this.Viewer.RenderSize.Height);
                    Console.WriteLine("Frame: " + new Size(wdiff, hdiff).ToString());

                    // Each read of FileData decodes the file again; BitmapImage Width and Height
                    // are in device-independent units, matching the window size.
                    this.Width = ContextImage.FileData.Width + wdiff;
                    this.Height = ContextImage.FileData.Height + hdiff;
                }
                ContextImage.LayoutComplete = true;
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            OpenDirectory();
        }

        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            MoveImageFile();
        }

        private void MenuItem_Click_3(object sender, RoutedEventArgs e)
        {
            DeleteImageFile();
        }
        public void DisplayMessage(string Message)
        {
            // Restart message timer
            MessageTimer.Stop();
            // Hiding and then showing again brings the panel back even if a previous message is
            // still visible.
            this.MessagePanel.Visibility = Visibility.Hidden;
            this.MessageText.Text = Message;
            this.MessagePanel.Visibility = Visibility.Visible;

            MessageTimer = new System.Timers.Timer(1000);
            MessageTimer.Elapsed += MessageTimer_Elapsed;
            MessageTimer.Start();
        }
        private void MessageTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();

            // we can't access the invoker thread, so this magic is required to present a message and hide it after the time elapses
            this.Dispatcher.Invoke(new Action(() =>
            {
                // A newer message has its own timer; only the current timer hides the panel.
                if (sender == MessageTimer) this.MessagePanel.Visibility = Visibility.Hidden;
            }));
            // Unhooked because the next DisplayMessage creates a fresh timer with its own handler.
            ((System.Timers.Timer)sender).Elapsed -= MessageTimer_Elapsed;
        }
    }

    /// <summary>
    /// Holds the current file's path and view state; the XAML binds to its Name, FileData and the
    /// three Img properties.
    /// </summary>
    public class ViewingFile : INotifyPropertyChanged
    {
        public string FileName { get; set; }
        /// <summary>
        /// False for a freshly loaded file until ImageView_LayoutUpdated has sized the window for
        /// it.
        /// </summary>
        public bool LayoutComplete { get; set; }

        /// <summary>
        /// Set only when the FileData getter fails; Name then adds an error note.
        /// </summary>
        bool imageError = false;

        /// <summary>
        /// Scales stay 1 or -1 and rotation one of 0, 90, 180 or 270.
        /// </summary>
        int _ScaleX = 1, _ScaleY = 1, _Rotation = 0;

        public ViewingFile(string file)
        {
            FileName = file;
            LayoutComplete = false;
        }

        public ViewingFile()
        {
            FileName = "";
            // True so the layout handler never sizes the window for this empty placeholder.
            LayoutComplete = true;
        }

        public override string ToString()
        {
            return FileName;
        }

        public string Name
        {
            get
            {
                // A path without a backslash, such as the placeholder's empty name, yields the
                // no-image title; otherwise the text after the last backslash is used.
                return FileName.Contains('\\') ? FileName.Substring(FileName.LastIndexOf('\\') + 1) + (imageError?" (error loading image)":"") : "SimpleViewer (No Image)";
            }
        }

        public BitmapImage FileData
        {
            get
            {
                try
                {
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad decodes everything during EndInit and closes the file, so the viewer
                    // can still move or recycle it.
                    img.CacheOption = BitmapCacheOption.OnLoad; // This is important to prevent the file stealing function from failing from holding onto the file
                    // Skips the shared WPF image cache, so a changed file on the same path is read
                    // again.
                    img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    img.UriSource = new Uri(FileName, UriKind.Absolute);
                    img.EndInit();

                    return img;
                }
                catch (Exception e)
                {
                    imageError = true;
                    Console.WriteLine("Blargh!" + e.Message);
                    // On failure the application icon stands in, so the bindings still get a
                    // bitmap.
                    return new BitmapImage(new Uri("pack://application:,,,/SimpleViewer;component/icons/SimpleViewer.ico", UriKind.RelativeOrAbsolute));
                }

            }
        }

        public int ImgRotation
        {
            get { return this._Rotation; }
            // The setters do not raise PropertyChanged; FlipX, FlipY and Rotate change the fields
            // and notify themselves.
            set { this._Rotation = value; }
        }
        public int ImgScaleX
        {
            get { return this._ScaleX; }
            set { this._ScaleX = value; }
        }
        public int ImgScaleY
        {
            get { return this._ScaleY; }
            set { this._ScaleY = value; }
        }

        public void FlipX()
        {
            // Multiplying by -1 switches between 1 and -1, mirroring the image around its centre
            // because RenderTransformOrigin is 0.5,0.5.
            this._ScaleX *= -1;
            NotifyPropertyChanged("ImgScaleX");
            Console.WriteLine("ScaleX:" + this._ScaleX);
        }

        public void FlipY()
        {
            this._ScaleY *= -1;
            NotifyPropertyChanged("ImgScaleY");
            Console.WriteLine("ScaleY:" + this._ScaleY);
        }

        public void Rotate() // Roatate 90*
        {
            this._Rotation += 90;
            // From 270, adding 90 reaches 360, which is stored as 0.
            if (this._Rotation >= 360){
                this._Rotation = 0;
            }
            NotifyPropertyChanged("ImgRotation");
            Console.WriteLine("Rotation:" + this._Rotation);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // The local copy keeps a handler removed between the null check and the call from
            // causing a null reference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

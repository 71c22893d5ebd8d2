/*
 * Members the downloader calls that .NET Framework 4.8 lacks even with Polyfill, each doing the same
 * work with what .NET Framework and Mono have.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { SystemAware }
}

// In the global namespace, so that ApplicationConfiguration, which has no namespace, sees it too.
internal static class Compatibility
{
    extension(TextBox box)
    {
        /// <summary>
        /// The hint is a grey label inside the box, shown while the box is empty: the cue banner
        /// of .NET Framework serves single-line boxes only, and Mono has none.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                Label hint = new() { Text = value, AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam,
                    ForeColor = SystemColors.GrayText, BackColor = Color.Transparent };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.EnabledChanged += (_, _) => hint.BackColor = box.Enabled ? Color.Transparent : SystemColors.Control;
                box.Controls.Add(hint);
            }
        }
    }

    extension(Application)
    {
        /// <summary>System-aware DPI on Windows; elsewhere there is nothing to set.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string archive, string directory, bool overwrite)
        {
            string root = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
            using ZipArchive zip = ZipFile.OpenRead(archive);
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("压缩包包含目录之外的路径。");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (entry.Name.Length > 0) entry.ExtractToFile(target, overwrite);
            }
        }
    }

    [DllImport("user32")]
    private static extern bool SetProcessDPIAware();
}

namespace SimpleDownloader
{
    internal static class NativeLibrary
    {
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern nint GetProcAddress(nint module, string name);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(nint module);

        public static nint GetExport(nint handle, string name) =>
            GetProcAddress(handle, name) is var export and not 0 ? export : throw new EntryPointNotFoundException(name);

        public static void Free(nint handle) => FreeLibrary(handle);
    }
}

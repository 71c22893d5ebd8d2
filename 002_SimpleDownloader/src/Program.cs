namespace SimpleDownloader;

internal static class Program
{
    /// <summary>
    /// "--thunder-worker" runs the engine helper that ThunderDownload.RunAsync starts; any other
    /// start opens the download manager.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--thunder-worker") return ThunderDownload.RunWorker();
        ApplicationConfiguration.Initialize();
        Application.Run(new DownloadForm());
        return 0;
    }
}

/*
 * Lists the states a download can be in, from queued through completed or failed.
 */
namespace SimpleDownloader;

internal enum DownloadStatus
{
    Queued,
    Running,
    Pausing,
    Paused,
    Completed,
    Failed
}

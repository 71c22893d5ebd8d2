namespace SimpleDownloader;

/// <summary>
/// DownloadForm's task list: one row a task, with the five columns that RefreshView fills and
/// ResizeColumns sizes. The row's tool tip holds the task's error or its folder.
/// </summary>
internal sealed class DownloadListView : ListView
{
    public DownloadListView()
    {
        View = View.Details;
        FullRowSelect = true;
        MultiSelect = false;
        HideSelection = false;
        ShowItemToolTips = true;
        BorderStyle = BorderStyle.None;
        DoubleBuffered = true;
        AccessibleName = "下载任务列表";
        foreach (string name in new[] { "文件名", "状态", "进度", "速度", "大小" }) Columns.Add(name);
    }
}

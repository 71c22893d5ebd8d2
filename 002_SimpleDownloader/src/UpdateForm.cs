/*
 * Checks for a newer release and shows the result in a dialog. The constructor builds a one-column
 * table layout, runs the check when the form is first shown and on each retry click, and cancels a
 * shared token source when the form closes. CheckAsync resets the view, awaits the injected
 * checker, then fills in the status, description and notes for a newer release, an up-to-date
 * result, or a network or data failure. A newer release is stored in a field that OpenDownload
 * later passes to the browser opener.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;

namespace SimpleDownloader;

internal sealed class UpdateForm : Form
{
    private readonly Label status;
    private readonly Label description;
    private readonly TextBox notes;
    private readonly Button retry;
    private readonly Button download;
    /// <summary>
    /// Cancelled when the form starts closing and disposed once it has closed, so a check still in
    /// flight is abandoned instead of writing to a form that is gone.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Func<CancellationToken, Task<UpdateResult>> check;
    private readonly Action<Uri> openBrowser;
    /// <summary>
    /// Set only when a check reports a newer release, and cleared at the start of every check.
    /// </summary>
    private AppRelease? available;
    /// <summary>
    /// Stops checks from overlapping, for example a retry click while the check started on Shown is
    /// still waiting.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Both parameters are optional: without them the check uses UpdateClient.CheckAsync, and links
    /// open through the shell.
    /// </summary>
    internal UpdateForm(
        Func<CancellationToken, Task<UpdateResult>>? check = null,
        Action<Uri>? openBrowser = null)
    {
        status = UiTheme.Label("正在检查更新…", 18, true);
        description = UiTheme.Label("正在连接官网，请稍候。", 10, false, UiTheme.Muted);
        notes = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = UiTheme.Background,
            AccessibleName = "版本说明"
        };
        retry = UiTheme.Button("重新检查");
        download = UiTheme.Button("在浏览器中下载", true);
        this.check = check ?? new UpdateClient().CheckAsync;
        // UseShellExecute hands the URL to the shell so it opens in the default handler instead of
        // being run as an executable.
        this.openBrowser = openBrowser ?? (uri =>
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));

        Text = "检查更新 · 简易下载器";
        Font = new Font("Microsoft YaHei UI", 10F);
        ForeColor = UiTheme.Ink;
        BackColor = UiTheme.Surface;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(570, 410);
        MinimumSize = new Size(570, 410);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        MaximizeBox = false;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(28)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows 0 to 2 get fixed heights of 36, 50 and 38, the notes row takes the remaining space,
        // and the button row is 48.
        foreach (float height in new float[] { 36, 50, 38 })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        status.AccessibleName = "更新状态";
        status.Margin = Padding.Empty;
        layout.Controls.Add(status, 0, 0);
        description.AccessibleName = "更新提示";
        description.MaximumSize = new Size(510, 0);
        layout.Controls.Add(description, 0, 1);
        layout.Controls.Add(UiTheme.Label($"当前版本  v{UpdateClient.CurrentVersion}", 10, false, UiTheme.Muted), 0, 2);
        notes.Margin = new Padding(0, 8, 0, 18);
        notes.Padding = new Padding(8);
        layout.Controls.Add(notes, 0, 3);

        FlowLayoutPanel actions = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft
        };
        Button close = UiTheme.Button("关闭");
        close.Click += (_, _) => Close();
        // Right-to-left flow puts the first control added at the far right, so the buttons read
        // retry, download, close.
        actions.Controls.Add(close);
        actions.Controls.Add(download);
        actions.Controls.Add(retry);
        layout.Controls.Add(actions, 0, 4);

        Controls.Add(layout);
        CancelButton = close;
        AcceptButton = retry;

        retry.Click += async (_, _) => await CheckAsync();
        download.Click += (_, _) => OpenDownload();
        Shown += async (_, _) => await CheckAsync();
        // The token is cancelled before disposal, so a pending check sees the request and returns
        // quietly.
        FormClosing += (_, _) => lifetime.Cancel();
        FormClosed += (_, _) => lifetime.Dispose();
        download.Visible = false;
    }

    private async Task CheckAsync()
    {
        if (busy || IsDisposed) return;
        busy = true;
        // Clearing the release first means a failed retry cannot leave an old download target
        // behind.
        available = null;
        retry.Enabled = false;
        download.Visible = false;
        status.Text = "正在检查更新…";
        status.ForeColor = UiTheme.Ink;
        description.Text = "正在连接官网，请稍候。";
        notes.Clear();
        try
        {
            UpdateResult result = await check(lifetime.Token);
            // The form may have closed while the check was awaited, so the result is dropped
            // rather than applied to dead controls.
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            if (result.IsNewer)
            {
                available = result.Release;
                status.Text = $"发现新版本  v{available.Version}";
                status.ForeColor = UiTheme.Primary;
                description.Text = $"发布于 {available.Date:yyyy-MM-dd} · Windows x64\n下载后请关闭本程序，再运行安装包完成更新。";
                // Each note becomes its own paragraph separated by a blank line.
                notes.Text = string.Join(Environment.NewLine + Environment.NewLine, available.Notes);
                download.Visible = true;
            }
            else
            {
                status.Text = "已是最新版本";
                status.ForeColor = UiTheme.Primary;
                description.Text = "当前版本已包含官网发布的最新功能。";
                notes.Text = "你可以继续使用下载器。";
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        catch (Exception error) when (
            error is HttpRequestException or IOException or TimeoutException or OperationCanceledException
                or InvalidDataException)
        {
            if (IsDisposed) return;
            status.Text = "暂时无法检查更新";
            status.ForeColor = UiTheme.Error;
            // InvalidDataException gets a "try again later" message, while every other listed
            // failure points the user to their network connection.
            description.Text = error is InvalidDataException
                ? "官网更新信息暂时不可用，请稍后重试。"
                : "请检查网络连接，然后点击「重新检查」。";
            notes.Text = "现有下载任务不受影响。";
        }
        finally
        {
            busy = false;
            // Runs after the early returns too, so busy is always reset; the button is re-enabled
            // only while the form still exists.
            if (!IsDisposed) retry.Enabled = true;
        }
    }

    private void OpenDownload()
    {
        // Does nothing unless the last check found a newer release.
        if (available is null) return;
        try
        {
            openBrowser(available.DownloadUrl);
            description.Text = "已打开浏览器。下载后请关闭本程序，再运行安装包。";
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or IOException)
        {
            description.Text = "无法打开浏览器，请前往 app-download.example 下载新版。";
        }
    }
}

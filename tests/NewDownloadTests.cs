/*
 * Tests the new-download dialog: once opened from the main window through its modal flow, and once
 * on its own with a callback. The tests check which input it refuses, and what it saves or hands
 * on.
 */
namespace SimpleDownloader;

public class NewDownloadTests
{
    [Fact]
    public void NewDownloadFromTheMainWindowQueuesTheLinksAndTheWorkerFailsWithoutTheEngine() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder(), history = Path.Combine(folder, "downloads.json");
        using DownloadForm form = Ui.Open(new DownloadForm(history));
        // Becomes true only if the first, empty submit left the dialog open with its prompt.
        bool refused = false;
        Exception? failure = null;
        // The dialog is modal, so it is filled in from the message loop that ShowDialog runs.
        System.Windows.Forms.Timer fill = new() { Interval = 100 };
        // Until ShowDialog has shown the dialog, each tick finds nothing and returns, so polling
        // goes on every 100 ms.
        fill.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<NewDownloadForm>().FirstOrDefault(dialog => dialog.Visible) is not { } dialog) return;
            fill.Stop();
            try
            {
                // Nothing has been filled in yet, so this click should be refused.
                Ui.Button(dialog, "添加下载").PerformClick();
                refused = dialog.Visible && Ui.Labels(dialog).Contains("请填写下载链接或选择种子文件。");
                Ui.Box(dialog, "保存位置").Text = folder;
                Ui.Box(dialog, "下载来源").Text = "http://example.test/files/a.zip" + Environment.NewLine + "https://example.test/b.iso";
                // Two links on separate lines should become two tasks.
                Ui.Button(dialog, "添加下载").PerformClick();
            }
            catch (Exception e) { failure = e; dialog.Close(); }
        };
        fill.Start();
        // PerformClick returns only after the modal dialog closes, so the timer has done its work
        // when the asserts run.
        Ui.Button(form, "+ 新建下载").PerformClick();
        fill.Dispose();
        Assert.Null(failure);
        Assert.True(refused);

        // The form saves the new tasks at once, as the dialog made them.
        Assert.Equal(new ThunderRequest("http://example.test/files/a.zip", folder, "", 0, "a.zip", "", "", ""),
            DownloadQueueStore.Load(history).Items[0].Request);
        ListView list = Ui.Find<DownloadListView>(form);
        // Without the engine's runtime the worker fails each task, so the test waits until both
        // rows show failed before it reads the reason.
        Ui.Pump(() => list.Items.Count == 2 && list.Items.Cast<ListViewItem>().All(row => row.SubItems[1].Text == "下载失败"));
        Assert.Equal(["a.zip", "b.iso"], list.Items.Cast<ListViewItem>().Select(row => row.Text));
        Assert.Contains("失败原因：缺少迅雷运行库", Ui.Box(form, "任务详情").Text);
    });

    [Fact]
    public void AProxiedHttpLinkNeedsAnHttpsRootAndATokenWithoutSpaces() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder();
        List<DownloadItem>? added = null;
        using NewDownloadForm form = Ui.Open(new NewDownloadForm(folder, items => added = [.. items], Path.Combine(folder, "proxy.json")));
        Ui.Box(form, "下载来源").Text = "http://example.test/a.zip";
        // Ticking the check box sends the http link through the proxy, which brings in the address
        // and token checks.
        Ui.Find<CheckBox>(form).Checked = true;

        Ui.Box(form, "访问口令").Text = "token";
        // A plain-http address and an https address with a path are both refused; each click must
        // show the HTTPS-root prompt.
        foreach (string address in new[] { "http://proxy.example.workers.dev", "https://proxy.example.workers.dev/path" })
        {
            Ui.Box(form, "代理地址").Text = address;
            Ui.Button(form, "添加下载").PerformClick();
            Assert.Contains(Ui.Labels(form), text => text.StartsWith("请输入 Worker 的 HTTPS 根地址"));
        }

        Ui.Box(form, "代理地址").Text = "https://proxy.example.workers.dev";
        // The address is valid now, so only the space in the token can cause the refusal.
        Ui.Box(form, "访问口令").Text = "two words";
        Ui.Button(form, "添加下载").PerformClick();
        Assert.Contains("请输入有效的 Worker 访问口令。", Ui.Labels(form));
        // No refused attempt may hand any task to the callback.
        Assert.Null(added);
    });
}

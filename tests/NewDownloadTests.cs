namespace SimpleDownloader;

public class NewDownloadTests
{
    [Fact]
    public void SubmitHandsTheLinksToTheQueueAndRefusesAnEmptySource() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder();
        List<DownloadItem>? added = null;
        NewDownloadForm form = Ui.Open(new NewDownloadForm(folder, items => added = [.. items], Path.Combine(folder, "proxy.json")));
        Button submit = Ui.Button(form, "添加下载");

        submit.PerformClick();
        Assert.Null(added);
        Assert.Contains("请填写下载链接或选择种子文件。", Ui.Labels(form));
        Assert.True(form.Visible);

        Ui.Box(form, "下载来源").Text = "http://example.test/files/a.zip" + Environment.NewLine + "https://example.test/b.iso";
        submit.PerformClick();
        Assert.Equal(["a.zip", "b.iso"], added!.Select(item => item.Name));
        Assert.Equal(new ThunderRequest("http://example.test/files/a.zip", folder, "", 0, "a.zip", "", "", ""), added[0].Request);
        Assert.Equal(DialogResult.OK, form.DialogResult);
    });

    [Fact]
    public void AProxiedHttpLinkNeedsAnHttpsRootAndATokenWithoutSpaces() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder();
        List<DownloadItem>? added = null;
        using NewDownloadForm form = Ui.Open(new NewDownloadForm(folder, items => added = [.. items], Path.Combine(folder, "proxy.json")));
        Ui.Box(form, "下载来源").Text = "http://example.test/a.zip";
        Ui.Find<CheckBox>(form).Checked = true;

        Ui.Box(form, "代理地址").Text = "http://proxy.example.workers.dev/path";
        Ui.Box(form, "访问口令").Text = "token";
        Ui.Button(form, "添加下载").PerformClick();
        Assert.Contains(Ui.Labels(form), text => text.StartsWith("请输入 Worker 的 HTTPS 根地址"));

        Ui.Box(form, "代理地址").Text = "https://proxy.example.workers.dev";
        Ui.Box(form, "访问口令").Text = "two words";
        Ui.Button(form, "添加下载").PerformClick();
        Assert.Contains("请输入有效的 Worker 访问口令。", Ui.Labels(form));
        Assert.Null(added);
    });
}

namespace SimpleDownloader;

public class DownloadFormTests
{
    [Fact]
    public void StartRestoresTheHistoryAndKeepsAnUnreadableFileAside() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder(), history = Path.Combine(folder, "downloads.json");
        DownloadQueue saved = new(Ui.NeverEnding);
        saved.Restore([Ui.Item("http://example.test/a.zip", folder), Ui.Item("http://example.test/b.zip", folder)]);
        saved.Items[0].Status = DownloadStatus.Running;
        saved.MaxParallel = 5;
        DownloadQueueStore.Save(history, saved);

        using (DownloadForm form = Ui.Open(new DownloadForm(history)))
        {
            ListView list = Ui.Find<DownloadListView>(form);
            Assert.Equal(["a.zip", "b.zip"], list.Items.Cast<ListViewItem>().Select(row => row.Text));
            Assert.Equal("已暂停", list.Items[0].SubItems[1].Text);
            Assert.Equal(5, Ui.Find<NumericUpDown>(form).Value);
        }

        File.WriteAllText(history, "{ not json");
        using (DownloadForm form = Ui.Open(new DownloadForm(history)))
        {
            Assert.Contains(Ui.Labels(form), text => text.StartsWith("无法读取旧下载列表，已保留备份"));
            Assert.Equal("{ not json", File.ReadAllText(Directory.GetFiles(folder, "downloads.json.unreadable-*").Single()));
        }
    });

    [Fact]
    public void ClosingWaitsForTheQueueToStopThenSavesTheHistory() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder(), history = Path.Combine(folder, "downloads.json");
        DownloadQueue saved = new(Ui.NeverEnding);
        saved.Restore([Ui.Item("http://example.test/a.zip", folder)]);
        saved.Items[0].Status = DownloadStatus.Failed;
        DownloadQueueStore.Save(history, saved);

        DownloadForm form = Ui.Open(new DownloadForm(history));
        Ui.Button(form, "重试下载").PerformClick();
        form.Close();
        Ui.Pump(() => form.IsDisposed);

        // Saved after the shutdown: the retried task is paused, neither failed nor still pausing.
        Assert.Equal(DownloadStatus.Paused, DownloadQueueStore.Load(history).Items.Single().Status);
    });
}

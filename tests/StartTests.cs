namespace SimpleDownloader;

public class StartTests
{
    [Fact]
    public void DownloadFormRestoresItsHistoryAndKeepsAnUnreadableFileAside()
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
    }
}

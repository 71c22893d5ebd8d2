/*
 * Drives DownloadForm with the Ui helpers against a history file in a temp folder. Each test saves
 * a DownloadQueue with DownloadQueueStore and opens the form on that file. It then checks the
 * form's rows, labels and buttons, or reloads the file, to see what the form restored, saved or
 * changed.
 */
namespace SimpleDownloader;

public class DownloadFormTests
{
    [Fact]
    public void StartRestoresTheHistoryAndKeepsAnUnreadableFileAside() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder(), history = Path.Combine(folder, "downloads.json");
        DownloadQueue saved = new(Ui.NeverEnding);
        saved.Restore([Ui.Item("http://example.test/a.zip", folder), Ui.Item("http://example.test/b.zip", folder)]);
        // The task is saved while running, so the form must decide how to show it when it reopens.
        saved.Items[0].Status = DownloadStatus.Running;
        saved.MaxParallel = 5;
        DownloadQueueStore.Save(history, saved);

        using (DownloadForm form = Ui.Open(new DownloadForm(history)))
        {
            ListView list = Ui.Find<DownloadListView>(form);
            Assert.Equal(["a.zip", "b.zip"], list.Items.Cast<ListViewItem>().Select(row => row.Text));
            // SubItems[1] is the status column. A task saved as running must come back as paused,
            // not as running.
            Assert.Equal("已暂停", list.Items[0].SubItems[1].Text);
            Assert.Equal(5, Ui.Find<NumericUpDown>(form).Value);
        }

        // A history file that is not JSON must not be overwritten. The form is expected to report
        // the problem and keep the old text in a file named downloads.json.unreadable-something
        // beside it.
        File.WriteAllText(history, "{ not json");
        using (DownloadForm form = Ui.Open(new DownloadForm(history)))
        {
            Assert.Contains(Ui.Labels(form), text => text.StartsWith("无法读取旧下载列表，已保留备份"));
            // Single() also checks that exactly one backup was made.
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
        // Close returns before shutdown has ended. Pumping until the form is disposed gives the
        // queue time to stop and the history time to be written.
        Ui.Pump(() => form.IsDisposed);

        // Saved after the shutdown: the retried task is paused, neither failed nor still pausing.
        Assert.Equal(DownloadStatus.Paused, DownloadQueueStore.Load(history).Items.Single().Status);
    });

    [Fact]
    public void FiltersSearchAndTheTaskButtonsActOnTheSelectedTask() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder(), history = Path.Combine(folder, "downloads.json");
        DownloadQueue saved = new(Ui.NeverEnding);
        saved.Restore([Ui.Item("http://example.test/a.zip", folder), Ui.Item("http://example.test/b.zip", folder), Ui.Item("http://example.test/c.iso", folder)]);
        // Three tasks with three states: completed, failed, and c.iso left in its restored state,
        // so each filter has something to match or drop.
        saved.Items[0].Status = DownloadStatus.Completed;
        saved.Items[1].Status = DownloadStatus.Failed;
        DownloadQueueStore.Save(history, saved);

        using DownloadForm form = Ui.Open(new DownloadForm(history));
        ListView list = Ui.Find<DownloadListView>(form);
        TextBox search = Ui.Box(form, "搜索下载任务");
        string[] Rows() => list.Items.Cast<ListViewItem>().Select(row => row.Text).ToArray();
        void Filter(string name) => Ui.All(form).OfType<Button>().First(button => button.Text.StartsWith(name)).PerformClick();

        // Filter buttons are found by the start of their text, not by their whole text.
        Filter("下载失败");
        Assert.Equal(["b.zip"], Rows());
        Filter("全部任务");
        // "ISO" matches "c.iso", so the search must ignore case.
        search.Text = "ISO";
        Assert.Equal(["c.iso"], Rows());

        // The search redraws at once, so the pause button is ready before the run has begun.
        Ui.Button(form, "继续下载").PerformClick();
        // Clearing the search shows all three rows again, so row 2 is c.iso when its status is
        // read below.
        search.Text = "";
        Ui.Button(form, "暂停任务").PerformClick();
        Ui.Pump(() => list.Items[2].SubItems[1].Text == "已暂停");

        // Row 1 is b.zip. Only that record should go, leaving a.zip and c.iso in their order.
        list.Items[1].Selected = true;
        Ui.Button(form, "移除记录").PerformClick();
        Ui.Pump(() => list.Items.Count == 2);
        Assert.Equal(["a.zip", "c.iso"], Rows());
    });
}

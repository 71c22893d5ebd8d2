/*
 * Tests for DownloadQueue and DownloadQueueStore. The queue is given a fake run function instead
 * of a real download, so each test decides when a run ends, fails or honours cancellation. Queue
 * tests run inside Ui.Run on the single UI thread and wait with Ui.Pump, because the queue's
 * status changes arrive through the message loop rather than at once. The history tests save with
 * DownloadQueueStore.Save and read back with Load.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace SimpleDownloader;

public class QueueTests
{
    [Fact]
    public void TheQueueRunsUpToItsLimitAndRecordsEachOutcome() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder();
        Dictionary<string, TaskCompletionSource<bool>> runs = [];
        // Each run the queue starts registers a TaskCompletionSource under its file name and waits
        // on it, so the test ends a, b and c by hand.
        DownloadQueue queue = new((request, _, _) => (runs[Path.GetFileName(request.Source)] = new()).Task) { MaxParallel = 2 };
        queue.AddRange([Ui.Item("http://example.test/a.zip", folder), Ui.Item("http://example.test/b.zip", folder), Ui.Item("http://example.test/c.zip", folder)]);
        // There are three items and two slots, so exactly two runs start and the third item is
        // left Queued.
        Ui.Pump(() => runs.Count == 2);
        Assert.Equal(DownloadStatus.Queued, queue.Items[2].Status);

        // Finishing a frees a slot, which the queue fills with c, and a is set to 100 percent even
        // though the fake never reported progress.
        runs["a.zip"].SetResult(true);
        Ui.Pump(() => runs.ContainsKey("c.zip"));
        Assert.Equal(DownloadStatus.Completed, queue.Items[0].Status);
        Assert.Equal(100, queue.Items[0].Percent);

        // A run that throws marks its item Failed and keeps the exception message as Error.
        runs["b.zip"].SetException(new IOException("磁盘已满"));
        Ui.Pump(() => queue.Items[1].Status == DownloadStatus.Failed);
        Assert.Equal("磁盘已满", queue.Items[1].Error);
    });

    [Fact]
    public void PauseResumeRemoveAndTheBulkActionsFollowTheQueueRules() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder();
        // Like the worker, a cancelled run takes a moment to end: until "stopped" is set.
        TaskCompletionSource<bool> stopped = new();
        // done.zip finishes at once. The other runs wait until they are cancelled, swallow that
        // cancellation with ContinueWith, and then wait for stopped before throwing, so a paused
        // item stays Pausing until the test releases it.
        DownloadQueue queue = new(async (request, _, token) =>
        {
            if (request.Source.EndsWith("done.zip")) return;
            await Task.Delay(Timeout.Infinite, token).ContinueWith(_ => { });
            await stopped.Task;
            token.ThrowIfCancellationRequested();
        });
        queue.AddRange([Ui.Item("http://example.test/a.zip", folder), Ui.Item("http://example.test/b.zip", folder), Ui.Item("http://example.test/done.zip", folder)]);
        DownloadItem a = queue.Items[0], done = queue.Items[2];
        Ui.Pump(() => done.Status == DownloadStatus.Completed);

        queue.Pause(a);
        Assert.Equal(DownloadStatus.Pausing, a.Status);
        // Removing an item that is still Pausing has no effect, and the item stays in the list.
        queue.Remove(a);
        Assert.Contains(a, queue.Items);
        stopped.SetResult(true);
        // Once stopped is set, the cancelled run ends and the item moves to Paused. stopped stays
        // set, so later pauses end without waiting.
        Ui.Pump(() => a.Status == DownloadStatus.Paused);
        queue.Resume(a);
        Assert.Equal(DownloadStatus.Running, a.Status);

        queue.PauseAll();
        Ui.Pump(() => queue.Items.Take(2).All(item => item.Status == DownloadStatus.Paused));
        queue.ResumeAll();
        // ResumeAll restarts only the paused items, and the completed one keeps its status.
        Assert.Equal([DownloadStatus.Running, DownloadStatus.Running, DownloadStatus.Completed], queue.Items.Select(item => item.Status));

        queue.ClearCompleted();
        Assert.DoesNotContain(done, queue.Items);
        queue.PauseAll();
        Ui.Pump(() => a.Status == DownloadStatus.Paused);
        // After a full pause, Remove does take the paused item out.
        queue.Remove(a);
        Assert.DoesNotContain(a, queue.Items);
    });

    [Fact]
    public void TwoTasksWithOneSaveTargetAreRefusedBeforeAnythingIsAdded()
    {
        string folder = Ui.TempFolder();
        DownloadQueue queue = new(Ui.NeverEnding);
        // Both sources name a.zip in the same folder, so they share one save target; the whole
        // batch is refused and the queue stays empty.
        Assert.Throws<ArgumentException>(() => queue.AddRange([Ui.Item("http://example.test/a.zip", folder), Ui.Item("http://mirror.test/a.zip", folder)]));
        Assert.Empty(queue.Items);

        queue.AddRange([Ui.Item("http://example.test/a.zip", folder)]);
        // c.zip is fine on its own, but the mirror's a.zip clashes with the queued item, so c.zip
        // is not added either.
        Assert.Throws<ArgumentException>(() => queue.AddRange([Ui.Item("http://example.test/c.zip", folder), Ui.Item("http://mirror.test/a.zip", folder)]));
        Assert.Single(queue.Items);
    }

    [Fact]
    public void HistoryRoundTripsWithTheProxyTokenEncrypted()
    {
        string folder = Ui.TempFolder(), path = Path.Combine(folder, "downloads.json");
        DownloadQueue queue = new(Ui.NeverEnding);
        queue.Restore([Ui.Item("http://example.test/a.zip", folder, "Proxy-Secret-42"), Ui.Item("http://example.test/b.zip", folder)]);
        queue.MaxParallel = 4;
        DownloadQueueStore.Save(path, queue);

        string saved = File.ReadAllText(path);
        // The token must appear neither as plain text nor as the plain Base64 of its UTF-8 bytes.
        Assert.DoesNotContain("Proxy-Secret-42", saved);
        Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes("Proxy-Secret-42")), saved);
        DownloadQueueStore.Snapshot loaded = DownloadQueueStore.Load(path);
        Assert.Equal(4, loaded.MaxParallel);
        // Request is compared as a whole, so the token read back must equal the one saved.
        Assert.Equal(queue.Items.Select(i => (i.Id, i.Name, i.Status, i.Request)), loaded.Items.Select(i => (i.Id, i.Name, i.Status, i.Request)));
    }

    [Fact]
    public void HistoryWithAMissingFieldOrAnUnknownStatusIsRefused()
    {
        string folder = Ui.TempFolder(), path = Path.Combine(folder, "downloads.json");
        DownloadQueue queue = new(Ui.NeverEnding);
        queue.Restore([Ui.Item("http://example.test/a.zip", folder)]);
        DownloadQueueStore.Save(path, queue);
        JsonNode saved = JsonNode.Parse(File.ReadAllText(path))!;

        // Each case starts from a clone of the valid saved file, so only one field is wrong at a
        // time.
        JsonNode unknownStatus = saved.DeepClone();
        unknownStatus["Items"]![0]!["Status"] = 42;
        File.WriteAllText(path, unknownStatus.ToJsonString());
        Assert.Throws<InvalidDataException>(() => DownloadQueueStore.Load(path));

        JsonNode missingSource = saved.DeepClone();
        missingSource["Items"]![0]!["Request"]!.AsObject().Remove("Source");
        File.WriteAllText(path, missingSource.ToJsonString());
        Assert.Throws<InvalidDataException>(() => DownloadQueueStore.Load(path));
    }
}

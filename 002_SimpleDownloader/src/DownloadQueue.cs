/*
 * Keeps a list of download items, runs a capped number of them at once and persists the list to a
 * JSON file. DownloadQueue.Pump starts queued items until the count of active items reaches
 * MaxParallel, and each ExecuteAsync calls Pump again when it ends, so finished slots refill
 * without polling. Pausing is cooperative: the item's cancellation source is cancelled and
 * ExecuteAsync turns the cancellation into the Paused status. DownloadQueueStore writes the items
 * with the proxy token encrypted for the current Windows user, and on load it validates every item
 * and decrypts the token again.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimpleDownloader;

/// <summary>
/// One queued download with its status and last progress. The properties marked JsonIgnore are
/// runtime or derived state and are not written to the saved list.
/// </summary>
internal sealed class DownloadItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public required ThunderRequest Request { get; set; }
    public required string Name { get; set; }
    public DownloadStatus Status { get; set; }
    public ThunderProgress Progress { get; set; } = new("等待下载", 0, 0, 0, 0);
    public string Error { get; set; } = "";
    public string TargetKey { get; set; } = "";
    public DateTime AddedAt { get; set; } = DateTime.Now;
    [JsonIgnore] public CancellationTokenSource? Cancellation { get; set; }
    [JsonIgnore] public Task? Execution { get; set; }
    /// <summary>
    /// Pausing still counts as active because its task has not finished yet, so Pump does not start
    /// a replacement for it too early.
    /// </summary>
    [JsonIgnore] public bool IsActive => Status is DownloadStatus.Running or DownloadStatus.Pausing;
    [JsonIgnore] public bool CanResume => Status is DownloadStatus.Paused or DownloadStatus.Failed;
    [JsonIgnore] public string StatusText => Status switch {
        DownloadStatus.Queued => "等待中",
        DownloadStatus.Running => "下载中",
        DownloadStatus.Pausing => "正在暂停",
        DownloadStatus.Paused => "已暂停",
        DownloadStatus.Completed => "已完成",
        _ => "下载失败"
    };
    /// <summary>
    /// Completed always reads 100, and an unknown Total (0) reads 0. For example, Downloaded 50 of
    /// Total 200 gives 25.
    /// </summary>
    [JsonIgnore] public double Percent {
        get {
            if (Status == DownloadStatus.Completed) return 100;
            return Progress.Total == 0 ? 0 : Math.Clamp(Progress.Downloaded * 100D / Progress.Total, 0, 100);
        }
    }
}

internal sealed class DownloadQueue
{
    private readonly List<DownloadItem> items = new();
    /// <summary>
    /// Defaults to ThunderDownload.RunAsync when no runner is passed in.
    /// </summary>
    private readonly Func<ThunderRequest, IProgress<ThunderProgress>, CancellationToken, Task> run;
    private int maxParallel = 3;
    /// <summary>
    /// Once set by ShutdownAsync, adding, resuming and Pump all do nothing.
    /// </summary>
    private bool closing;

    public DownloadQueue(Func<ThunderRequest, IProgress<ThunderProgress>, CancellationToken, Task>? runner = null) =>
        run = runner ?? ThunderDownload.RunAsync;

    public IReadOnlyList<DownloadItem> Items => items;
    public int MaxParallel {
        get => maxParallel;
        // Clamped to the range 1 to 8, so 0 becomes 1 and 10 becomes 8. Lowering the value stops
        // nothing that is already running; Pump just starts no more until the active count drops
        // below the new limit.
        set { maxParallel = Math.Clamp(value, 1, 8); Pump(); Changed?.Invoke(); }
    }
    public event Action? Changed;

    /// <summary>
    /// Items that were queued or in flight when saved come back as Paused, so loading starts
    /// nothing. Neither Changed nor Pump is called here.
    /// </summary>
    public void Restore(IEnumerable<DownloadItem> saved) {
        foreach (var item in saved) {
            if (item.Status is DownloadStatus.Queued or DownloadStatus.Running or DownloadStatus.Pausing)
                item.Status = DownloadStatus.Paused;
            item.Progress = item.Progress with { Speed = 0, P2PSpeed = 0 };
            items.Add(item);
        }
    }

    /// <summary>
    /// Fills in TargetKey for each addition, then rejects the whole batch if any two unfinished
    /// items would save to the same target. Paths are compared ignoring case, so D:\a\x.zip and
    /// d:\A\X.ZIP clash. Because the check throws before items.AddRange, a clash adds none of the
    /// batch.
    /// </summary>
    public void AddRange(IReadOnlyList<DownloadItem> additions) {
        if (closing) return;
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var addition in additions) {
            var source = DownloadSource.Parse(addition.Request.Source, addition.Request.FileName);
            // BT sources are keyed by directory plus "BT-" and the info hash. Other sources are
            // keyed by directory plus the parsed file name.
            addition.TargetKey = source.IsBt
                ? Path.Combine(addition.Request.Directory, "BT-" + (source.IsMagnet
                    ? TorrentManifest.MagnetHash(source.Value)
                    : TorrentManifest.Read(source.Value, addition.Request.Directory).InfoHash))
                : Path.Combine(addition.Request.Directory, source.FileName);
        }
        foreach (var existing in items.Concat(additions).Where(i => i.Status != DownloadStatus.Completed)) {
            // Items without a key, such as restored ones saved without it, fall back to the
            // requested directory and file name.
            var target = existing.TargetKey.Length == 0
                ? Path.Combine(existing.Request.Directory, existing.Request.FileName)
                : existing.TargetKey;
            if (!targets.Add(target)) throw new ArgumentException(
                $"列表中已有相同保存目标：{existing.Name}。请继续原任务，或更换目录 / 文件名。");
        }
        items.AddRange(additions);
        Changed?.Invoke();
        Pump();
    }

    /// <summary>
    /// A queued item is paused at once. A running item only moves to Pausing, and ExecuteAsync sets
    /// Paused when the runner observes the cancellation. Other states are left unchanged.
    /// </summary>
    public void Pause(DownloadItem item) {
        if (item.Status == DownloadStatus.Queued) item.Status = DownloadStatus.Paused;
        else if (item.Status == DownloadStatus.Running) {
            item.Status = DownloadStatus.Pausing;
            item.Progress = item.Progress with { Speed = 0, P2PSpeed = 0 };
            item.Cancellation?.Cancel();
        }
        Changed?.Invoke();
    }

    public void PauseAll() {
        foreach (var item in items.Where(i => i.Status == DownloadStatus.Queued))
            item.Status = DownloadStatus.Paused;
        foreach (var item in items.Where(i => i.Status == DownloadStatus.Running).ToArray()) Pause(item);
        Changed?.Invoke();
    }

    /// <summary>
    /// Only Paused or Failed items can resume. They go back into the queue with the error cleared,
    /// and Pump decides whether they start now.
    /// </summary>
    public void Resume(DownloadItem item) {
        if (closing || !item.CanResume) return;
        item.Status = DownloadStatus.Queued;
        item.Error = "";
        Changed?.Invoke();
        Pump();
    }

    public void ResumeAll() {
        if (closing) return;
        foreach (var item in items.Where(i => i.CanResume)) {
            item.Status = DownloadStatus.Queued;
            item.Error = "";
        }
        Changed?.Invoke();
        Pump();
    }

    public void Remove(DownloadItem item) {
        // Active items are kept because their ExecuteAsync would still update them and call Pump.
        if (item.IsActive) return;
        items.Remove(item);
        Changed?.Invoke();
    }

    public void ClearCompleted() {
        items.RemoveAll(i => i.Status == DownloadStatus.Completed);
        Changed?.Invoke();
    }

    /// <summary>
    /// Starts queued items in list order. Each start gets a fresh cancellation source and keeps the
    /// downloaded and total counts, so a resumed item shows its earlier position.
    /// </summary>
    private void Pump() {
        if (closing) return;
        while (items.Count(i => i.IsActive) < maxParallel
            && items.FirstOrDefault(i => i.Status == DownloadStatus.Queued) is { } item) {
            item.Status = DownloadStatus.Running;
            item.Cancellation = new();
            item.Progress = new("正在启动迅雷引擎",
                item.Progress.Downloaded, item.Progress.Total, 0, 0);
            item.Execution = ExecuteAsync(item, item.Cancellation);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The Yield makes this method return to Pump before the runner is called. Pump can therefore
    /// store the task in Execution and go on starting items, and a runner that completes at once
    /// does not re-enter Pump from inside the loop.
    /// </summary>
    private async Task ExecuteAsync(DownloadItem item, CancellationTokenSource cancellation) {
        await Task.Yield();
        var progress = new Progress<ThunderProgress>(state => {
            // Drops late reports that arrive after a pause, or after a restart that installed a
            // newer cancellation source.
            if (item.Status != DownloadStatus.Running || item.Cancellation != cancellation) return;
            item.Progress = state;
            if (!string.IsNullOrEmpty(state.Name)) item.Name = state.Name;
            Changed?.Invoke();
        });
        try {
            // The engine id is the first 12 hex digits of the item's Id without hyphens.
            await run(item.Request with {
                EngineId = item.Id.ToString("N")[..12]
            }, progress, cancellation.Token);
            item.Status = DownloadStatus.Completed;
            item.Progress = item.Progress with {
                Stage = "下载完成",
                Speed = 0,
                P2PSpeed = 0,
                Completed = true
            };
        } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            item.Status = DownloadStatus.Paused;
        } catch (Exception e) {
            item.Status = DownloadStatus.Failed;
            item.Error = e.Message;
        } finally {
            item.Cancellation = null;
            cancellation.Dispose();
            item.Progress = item.Progress with { Speed = 0, P2PSpeed = 0 };
            Changed?.Invoke();
            // Refills the slot this item has freed.
            Pump();
        }
    }

    /// <summary>
    /// Closing is set first so that the PauseAll below, and the Pump in each finishing
    /// ExecuteAsync, start nothing new. The method then waits for every running task to settle.
    /// </summary>
    public async Task ShutdownAsync() {
        closing = true;
        PauseAll();
        await Task.WhenAll(items.Select(i => i.Execution ?? Task.CompletedTask));
    }
}

internal static class DownloadQueueStore
{
    internal sealed record Snapshot(int MaxParallel, List<DownloadItem> Items);

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Throws InvalidDataException for a null snapshot or for any item with a missing field or an
    /// undefined status. The proxy token is then decrypted back to plain text, and the saved
    /// MaxParallel is clamped to the range 1 to 8.
    /// </summary>
    public static Snapshot Load(string path) {
        var snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException("下载列表为空。");
        if (snapshot.Items is null || snapshot.Items.Any(i => i is null
            || i.Id == Guid.Empty || !Enum.IsDefined(i.Status) || i.Request is null || i.Progress is null
            || i.Name is null || i.TargetKey is null || i.Error is null || i.Request.Source is null
            || i.Request.Directory is null || i.Request.FileName is null || i.Request.ProxyToken is null
            || i.Request.ProxyUrl is null)) throw new InvalidDataException("下载列表格式无效。");
        foreach (var item in snapshot.Items) {
            var proxy = item.Request.ProxyToken.Length == 0
                ? "" : Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(item.Request.ProxyToken), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
            item.Request = item.Request with { ProxyToken = proxy };
        }
        return new(Math.Clamp(snapshot.MaxParallel, 1, 8), snapshot.Items);
    }

    public static void Save(string path, DownloadQueue queue) {
        // Copies each item so that only the saved copy carries the encrypted, Base64 proxy token.
        // The in-memory requests keep the plain value, and an empty token stays empty.
        var items = queue.Items.Select(i => new DownloadItem {
            Id = i.Id,
            Name = i.Name,
            Status = i.Status,
            Progress = i.Progress,
            Error = i.Error,
            AddedAt = i.AddedAt,
            TargetKey = i.TargetKey,
            Request = i.Request with {
                ProxyToken = i.Request.ProxyToken.Length == 0 ? "" : Convert.ToBase64String(
                    System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(i.Request.ProxyToken), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser))
            }
        }).ToList();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a uniquely named temporary file and then moves it over the target. Readers
        // therefore see either the old file or the whole new one. The finally block removes the
        // temporary file if the write or the move failed.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, JsonSerializer.Serialize(
                new Snapshot(queue.MaxParallel, items), Options), new UTF8Encoding(false));
            File.Move(temporary, path, true);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}

/*
 * Runs one engine download in a child copy of this executable and relays its progress. RunAsync
 * launches the child, writes a single JSON request line to its stdin, turns each JSON line from
 * its stdout into a progress report, and reads stderr as the error text. RunWorker is the child
 * side: it reads the request, turns a magnet into a cached .torrent when needed, locks the target
 * files, then polls the engine task every 500 ms and writes updates through Emit. Cancellation
 * crosses the process boundary through a named manual-reset event whose name travels in the
 * request. The child exits with 0 on success, 2 on cancellation and 1 on error.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BencodeNET.Exceptions;

namespace SimpleDownloader;

/// <summary>Runs one download in the worker process; the engine's exports and layouts are in ThunderNativeSdk.</summary>
static class ThunderDownload {
    /// <summary>
    /// Holds one named mutex per distinct target path, so two helpers cannot write the same file;
    /// paths are deduplicated and ordered case-insensitively, so tasks that share several files try
    /// them in the same order.
    /// </summary>
    sealed class TargetFileLocks : IDisposable {
        /// <summary>
        /// Holds only the mutexes this instance owns; Mutex ownership is per thread, so Dispose
        /// must run on the thread that built the instance.
        /// </summary>
        private readonly List<Mutex> locks = [];
        public TargetFileLocks(IEnumerable<string> paths) {
            try {
                foreach (var path in paths.Select(Path.GetFullPath).Distinct(
                    StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)) {
                    // Hashing the upper-cased full path makes paths that differ only in case map
                    // to one mutex, and keeps the name a fixed 64 hex characters with no
                    // backslashes, however long the path is.
                    var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                        Encoding.UTF8.GetBytes(path.ToUpperInvariant())));
                    var mutex = new Mutex(false, @"Local\SimpleDownloader-Target-" + hash);
                    bool acquired;
                    // A zero timeout never blocks, so a held lock fails at once; an abandoned
                    // mutex means the previous owner died without releasing it, and ownership
                    // passes to this thread.
                    try { acquired = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) {
                        // This handle is not in locks yet, so it is disposed here; the catch below
                        // then releases the mutexes already taken.
                        mutex.Dispose();
                        throw new IOException("另一个任务正在写入相同文件，请暂停原任务或选择其他目录。");
                    }
                    locks.Add(mutex);
                }
            } catch {
                // The caller never receives an instance to dispose when the constructor throws, so
                // the mutexes taken so far are released before rethrowing.
                Dispose();
                throw;
            }
        }
        public void Dispose() {
            foreach (var mutex in locks) { mutex.ReleaseMutex(); mutex.Dispose(); }
            // Clearing the list makes a second Dispose release nothing.
            locks.Clear();
        }
    }

    /// <summary>Runs the engine in an isolated helper so the app stays WinForms-only.</summary>
    public static async Task RunAsync(ThunderRequest request,
        IProgress<ThunderProgress> progress, CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();
        // A fresh GUID per run keeps concurrent downloads from sharing a cancel event; manual
        // reset keeps it signalled once set, so every later check sees it.
        var cancellationEvent = @"Local\SimpleDownloader-" + Guid.NewGuid().ToString("N");
        using var cancelEvent = new EventWaitHandle(
            false, EventResetMode.ManualReset, cancellationEvent);
        var exePath = Environment.ProcessPath;
        var startInfo = new ProcessStartInfo(exePath!) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            // The request needs no stdin encoding: the serializer escapes every non-ASCII character.
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        // When the app runs under the dotnet or Mono host, the process path is the host, so the app
        // assembly must be passed as the first argument.
        if (Path.GetFileNameWithoutExtension(exePath)?.ToLowerInvariant() is "dotnet" or "mono" or "mono-sgen")
            startInfo.ArgumentList.Add(typeof(ThunderDownload).Assembly.Location);
        startInfo.ArgumentList.Add("--thunder-worker");
        using var child = Process.Start(startInfo) ??
            throw new InvalidOperationException("无法启动迅雷 BT 引擎进程。");
        // Orphan protection: the helper owns the engine, so it must not outlive the app.
        // The watchdog is cancelled on the normal path before the job is torn down.
        using var watchdogStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Waits until watchdogStop is cancelled, either through the linked caller token or by the
        // finally block; only the first case can lead to a kill.
        var watchdog = Task.Run(async () => {
            try { await Task.Delay(Timeout.InfiniteTimeSpan, watchdogStop.Token); }
            catch (OperationCanceledException) {
                // Only graceful pause/cancel may end a helper that is still doing cleanup.
                if (!cancellationToken.IsCancellationRequested || child.HasExited) return;
                // Gives the helper 10 seconds to finish its own cleanup after a pause or cancel,
                // then kills its whole process tree.
                var exited = child.WaitForExitAsync();
                if (await Task.WhenAny(exited, Task.Delay(TimeSpan.FromSeconds(10))) != exited)
                    if (!child.HasExited) child.Kill(entireProcessTree: true);
            }
        });
        try {
            // Copies the request and adds the event name and this process id, which the helper
            // uses to exit when the app exits.
            var payload = request with { CancelEvent = cancellationEvent, ParentProcessId = Environment.ProcessId };
            await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(payload));
            // Closing stdin ends the input; the helper reads exactly one line.
            child.StandardInput.Close();
            // Reading stderr starts before the stdout loop, so neither pipe can fill up and block
            // the helper.
            var errors = child.StandardError.ReadToEndAsync();
            var completed = false;
            // Signal before exiting so a native wait can return if the helper is unstoppable.
            using var registration = cancellationToken.Register(() => cancelEvent.Set());
            string? line;
            // Ends when the helper closes stdout, which happens when it exits.
            while ((line = await child.StandardOutput.ReadLineAsync()) != null) {
                var update = JsonSerializer.Deserialize<ThunderProgress>(line) ??
                    throw new InvalidDataException("迅雷引擎返回了无效的进度。");
                // Sticky: once any update reports completion, the run counts as completed.
                completed |= update.Completed;
                // After cancellation, lines are still read to keep the pipe draining, but they are
                // no longer reported.
                if (!cancellationToken.IsCancellationRequested) progress.Report(update);
            }
            await child.WaitForExitAsync();
            var error = (await errors).Trim();
            // Cancellation wins over the exit code: a paused helper exits with 2, yet the caller
            // gets OperationCanceledException.
            cancellationToken.ThrowIfCancellationRequested();
            // Success needs both exit code 0 and a completed update; an exit of 0 without one
            // still throws, using the stderr text or else the exit code.
            if (child.ExitCode != 0 || !completed)
                throw new InvalidOperationException(error.Length > 0 ? error : $"迅雷引擎异常退出（{child.ExitCode}）。");
        } finally {
            // Normal pause/cancel/error: ask the helper to tear the job down gracefully,
            // then stop it if the engine is wedged.
            if (!child.HasExited) {
                // Reached on exception paths while the helper still runs, such as an unreadable
                // progress line; the event makes the helper unwind and release its engine task.
                cancelEvent.Set();
                await Task.WhenAny(child.WaitForExitAsync(), Task.Delay(TimeSpan.FromSeconds(10)));
                if (!child.HasExited) child.Kill(entireProcessTree: true);
                // After a kill, waiting for the exit means the Process object is disposed only
                // once the helper has ended.
                await child.WaitForExitAsync();
            }
            watchdogStop.Cancel();
            // Awaiting lets a watchdog that is already waiting or killing finish before the child
            // is disposed.
            await watchdog;
        }
    }

    /// <summary>Helper process entry: JSON request in, progress lines out, no WinForms.</summary>
    internal static int RunWorker() {
        // stdin carries the payload as UTF-8 JSON. The inherited console code page may be
        // 936/1252 depending on host or CI, yielding replacement chars for CJK file names
        // that the serializer can no longer round-trip back to UTF-8 bytes.
        var utf8 = new UTF8Encoding(false);
        // UTF8Encoding(false) writes no byte-order mark, so the first JSON line the parent parses
        // is not prefixed by one.
        Console.SetIn(new StreamReader(Console.OpenStandardInput(), utf8));
        // AutoFlush sends each progress line to the parent as soon as it is written.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
        Console.SetError(new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true });
        try {
            // A missing line becomes an empty string, which the deserializer rejects; the general
            // catch then reports it and returns 1.
            var request = JsonSerializer.Deserialize<ThunderRequest>(Console.ReadLine() ?? "") ??
                throw new ArgumentException("缺少下载参数。");
            // Mono shares a named event only inside one process, so there the helper waits on its own
            // event and a pause ends it through the app's kill after 10 seconds.
            using var cancellation = Type.GetType("Mono.Runtime") is null
                ? EventWaitHandle.OpenExisting(request.CancelEvent) : new EventWaitHandle(false, EventResetMode.ManualReset);
            // A failed cancel must unwind cleanup and the engine release, never strand the task active.
            void CheckCancellation() {
                // CheckCancellation is a non-blocking poll, while Wait is also the 500 ms polling
                // interval and wakes early when the event is set.
                if (cancellation.WaitOne(0)) throw new OperationCanceledException();
            }
            void Wait() {
                if (cancellation.WaitOne(500)) throw new OperationCanceledException();
            }
            // Die with the app: orphaned helpers would keep engine tasks alive forever.
            if (request.ParentProcessId != 0) {
                // Exit code 2 matches the cancellation code.
                var parent = Process.GetProcessById(request.ParentProcessId);
                _ = Task.Run(async () => {
                    await parent.WaitForExitAsync();
                    Environment.Exit(2);
                });
            }
            var directory = Path.GetFullPath(request.Directory);
            // Parse before creating the directory so an invalid request cannot create stray folders.
            var source = DownloadSource.Parse(request.Source, request.FileName);
            Directory.CreateDirectory(directory);
            var dataRoot = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "SimpleDownloader", "ThunderBt");
            if (request.EngineId.Length > 0) {
                // The id must be exactly 12 hex digits because it becomes a folder name; an empty
                // id keeps the shared data root.
                if (request.EngineId.Length != 12 || !request.EngineId.All(Uri.IsHexDigit))
                    throw new ArgumentException("任务标识无效。");
                dataRoot = Path.Combine(dataRoot, request.EngineId);
            }
            var torrentPath = source.Value;
            string? infoHash = null;
            if (source.IsMagnet) {
                // A magnet's metadata is cached as <infoHash>.torrent under the data root, so a
                // rerun of the same magnet can skip resolution.
                infoHash = TorrentManifest.MagnetHash(source.Value);
                var cacheDirectory = Path.Combine(dataRoot, "Torrents");
                Directory.CreateDirectory(cacheDirectory);
                torrentPath = Path.Combine(cacheDirectory, infoHash + ".torrent");
            }
            CheckCancellation();
            // The first status carries zero sizes and no name, since nothing is known before the
            // engine loads.
            Emit(new ThunderProgress("初始化迅雷引擎", 0, 0, 0, 0, null, false, null, null, 0));
            // The engine is disposed at the end of the method, after each task has been released
            // in its own finally block.
            using var sdk = new ThunderNativeSdk(Path.Combine(AppContext.BaseDirectory, "engine", "thunder"), dataRoot);
            CheckCancellation();
            TorrentManifest? manifest = null;
            if (infoHash != null) {
                if (File.Exists(torrentPath)) {
                    // Reuse the cached manifest; a truncated file falls through to the magnet task.
                    try { manifest = TorrentManifest.Read(torrentPath, directory, infoHash); }
                    catch (Exception ex) when (ex is InvalidDataException or BencodeException) { File.Delete(torrentPath); }
                }
                if (manifest == null) {
                    // The magnet task writes the resolved torrent to torrentPath; the loop below
                    // polls it until that file can be read.
                    var magnetTask = sdk.CreateMagnetTask(source.Value, torrentPath);
                    try {
                        sdk.Start(magnetTask);
                        var metadataClock = Stopwatch.StartNew();
                        while (manifest == null) {
                            CheckCancellation();
                            var info = sdk.GetInfo(magnetTask);
                            Emit(new ThunderProgress($"正在解析磁力链接（{(int)metadataClock.Elapsed.TotalSeconds} 秒）",
                                0, 0, 0, 0, null, false, null, null, 0));
                            if (info.State == ThunderNativeSdk.State.Error)
                                throw new InvalidOperationException($"磁力解析失败（{info.Error}）。");
                            // Metadata counts as ready only when the task has stopped and the
                            // torrent file exists.
                            if (info.State == ThunderNativeSdk.State.Stopped && File.Exists(torrentPath))
                                manifest = TorrentManifest.Read(torrentPath, directory, infoHash);
                            // Checked after every poll, so resolution gives up about 3 minutes
                            // after the magnet task started.
                            if (metadataClock.Elapsed > TimeSpan.FromMinutes(3))
                                throw new TimeoutException("磁力解析超时，请稍后重试或使用种子文件。");
                            if (manifest == null) Wait();
                        }
                    } finally { sdk.Release(magnetTask); }
                }
            }
            // A .torrent source is read directly; a magnet already has its manifest here.
            if (source.IsBt && manifest == null)
                manifest = TorrentManifest.Read(torrentPath, directory);
            CheckCancellation();
            var downloadName = manifest?.Name ?? source.FileName;
            var total = manifest?.TotalSize ?? 0UL;
            // A torrent locks every file it will write, and any other source locks its single
            // target; the locks are held until the method returns.
            using var targetFiles = new TargetFileLocks(manifest?.Files ??
                [Path.Combine(directory, downloadName)]);
            Emit(new ThunderProgress(source.IsBt ? "种子解析完成，正在连接节点" : "正在连接下载资源",
                    0, total, 0, 0, downloadName, false, null, null, 0));
            uint task;
            if (source.IsBt) task = sdk.CreateBtTask(torrentPath, directory);
            else {
                var targetPath = Path.Combine(directory, downloadName);
                // The full target path may be at most 240 characters.
                if (targetPath.Length > 240)
                    throw new ArgumentException("保存路径过长，请选择较短的目录。");
                // An existing file is refused rather than handed to the engine.
                if (File.Exists(targetPath))
                    throw new IOException("目标文件已存在，请更换文件名或目录。");
                var url = source.Value;
                if (request.ProxyUrl.Length > 0) {
                    if (!source.IsHttp)
                        throw new ArgumentException("Cloudflare 代理仅支持 HTTP/HTTPS。");
                    // The original URL travels as a query parameter to the proxy, so credentials
                    // embedded in it are refused.
                    if (new Uri(source.Value).UserInfo.Length != 0)
                        throw new ArgumentException("Cloudflare 代理不支持包含用户名密码的链接，请使用直接下载。");
                    // The proxy must be an absolute HTTPS root: path exactly "/", with no user
                    // info, query or fragment.
                    if (!Uri.TryCreate(request.ProxyUrl, UriKind.Absolute, out var proxy) || proxy.Scheme != "https" ||
                        proxy.AbsolutePath != "/" || proxy.UserInfo.Length != 0 || proxy.Query.Length != 0 ||
                        proxy.Fragment.Length != 0)
                        throw new ArgumentException("请输入 Worker 的 HTTPS 根地址。");
                    // The token must be non-empty printable ASCII from '!' to '~', which excludes
                    // spaces and control characters.
                    if (request.ProxyToken.Length == 0 || request.ProxyToken.Any(c => c < '!' || c > '~'))
                        throw new ArgumentException("代理访问口令无效。");
                    // The engine downloads from <proxy root>/download?url=<escaped original URL>.
                    url = new Uri(proxy, "/download?url=" + Uri.EscapeDataString(source.Value)).AbsoluteUri;
                }
                task = sdk.CreateFileTask(url, directory, downloadName);
            }
            try {
                if (!source.IsBt && request.ProxyUrl.Length > 0)
                    sdk.SetProxySource(task, source.Value, request.ProxyToken);
                sdk.Start(task);
                var clock = Stopwatch.StartNew();
                ulong previous = 0;
                double lastSeconds = 0;
                var madeProgress = false;
                ulong? lastP2P = null;
                while (true) {
                    CheckCancellation();
                    var info = sdk.GetInfo(task);
                    var traffic = sdk.GetTraffic(task);
                    var elapsed = clock.Elapsed.TotalSeconds;
                    // Engine counters are lifetime values; only deltas between emitted samples are live speed.
                    var speed = madeProgress && elapsed > lastSeconds && info.Downloaded >= previous
                        ? (ulong)((info.Downloaded - previous) / (elapsed - lastSeconds)) : 0UL;
                    // lastP2P starts as null, and a comparison with null is false, so the first
                    // P2P speed is 0.
                    var p2pSpeed = traffic != null && elapsed > lastSeconds && traffic.Value.P2P >= lastP2P
                        ? (ulong)((traffic.Value.P2P - lastP2P) / (elapsed - lastSeconds)) : 0UL;
                    // When the engine has no traffic data, the last known P2P counter is kept.
                    lastP2P = traffic?.P2P ?? lastP2P;
                    madeProgress |= info.State == ThunderNativeSdk.State.Running;
                    previous = info.Downloaded;
                    lastSeconds = elapsed;
                    var completed = info.State == ThunderNativeSdk.State.Stopped;
                    if (info.State == ThunderNativeSdk.State.Error)
                        throw new InvalidOperationException($"迅雷下载失败（{info.Error}）。");
                    // Idle means the task stopped without finishing, so it is reported as an error
                    // that asks for a restart.
                    if (info.State == ThunderNativeSdk.State.Idle)
                        throw new InvalidOperationException("迅雷任务已停止，请重新开始以续传。");
                    // Once the engine knows the size, it replaces the manifest total, or the 0
                    // used for non-torrent sources.
                    if (info.Total > 0) total = info.Total;
                    var status = completed ? "下载完成" : info.Peers == 0 ? "正在查找下载资源" : "正在下载";
                    Emit(new ThunderProgress(status, info.Downloaded, total, speed,
                        info.Peers, downloadName, completed, traffic?.P2P, traffic?.Other, p2pSpeed));
                    // The completed update is written before the loop ends, so the parent always
                    // sees Completed as true.
                    if (completed) break;
                    Wait();
                }
                // The return value 0 is produced only after the finally block below has released
                // the task.
                return 0;
            } finally { sdk.Release(task); }
        } catch (OperationCanceledException) { return 2; }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }

    /// <summary>
    /// Writes one JSON object per line, matching the parent's ReadLine loop; the flush delivers
    /// each update immediately.
    /// </summary>
    internal static void Emit(ThunderProgress update) {
        Console.WriteLine(JsonSerializer.Serialize(update));
        Console.Out.Flush();
    }
}

/*
 * This form is the main window of a download manager. It lays out a sidebar of status filters and
 * a content area with a summary strip, bulk actions, search, the task list and a details pane, and
 * wires them all to one DownloadQueue. Queue changes only raise flags. A 300 ms timer repaints
 * when dirty is set, and a 2 s timer writes the queue to the history file when saveDirty is set.
 * At startup a saved snapshot is restored; if it cannot be read, the file is copied aside, and if
 * even that copy fails, saving stays blocked for the session. Closing is intercepted so the queue
 * can shut down and the history can be saved before the window really closes.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace SimpleDownloader;

internal sealed class DownloadForm : Form {
    /// <summary>
    /// The single source of task data; every count, row and detail text is recomputed from
    /// queue.Items on each refresh.
    /// </summary>
    private readonly DownloadQueue queue = new();
    private readonly DownloadListView list = new() { Dock = DockStyle.Fill };
    private readonly TextBox search = new() {
        Dock = DockStyle.Fill,
        PlaceholderText = "搜索文件名或下载链接",
        AccessibleName = "搜索下载任务"
    };
    private readonly NumericUpDown parallel = new() {
        Minimum = 1,
        Maximum = 8,
        Value = 3,
        Width = 56,
        AccessibleName = "同时下载任务数"
    };
    /// <summary>
    /// The subtitle field is reused: the parallel handler overwrites its text, and BuildContent
    /// moves it into the header block.
    /// </summary>
    private readonly Label heading = UiTheme.Label("全部任务", 23, true), subtitle = UiTheme.Label("集中管理下载，每个任务都有自己的进度。", 9, color: UiTheme.Muted),
        summary = UiTheme.Label("", 10, color: UiTheme.Muted);
    private readonly Label emptyTitle = UiTheme.Label("还没有下载任务", 18, true), emptyHint = UiTheme.Label("点击「新建下载」，添加链接或种子文件。", 10, color: UiTheme.Muted);
    private readonly Panel empty = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Surface };
    private readonly Label detailsTitle = UiTheme.Label("任务详情", 10, true);
    private readonly TextBox details = new() {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        BorderStyle = BorderStyle.None,
        BackColor = UiTheme.Surface,
        ScrollBars = ScrollBars.Vertical,
        AccessibleName = "任务详情"
    };
    private readonly Label notice = UiTheme.Label("", 9, color: UiTheme.Error);
    private readonly Button pause = UiTheme.Button("暂停任务", false), resume = UiTheme.Button("继续下载", false),
        remove = UiTheme.Button("移除记录", false), openFolder = UiTheme.Button("打开目录", false),
        pauseAll = UiTheme.Button("全部暂停", false), resumeAll = UiTheme.Button("全部继续", false), clear = UiTheme.Button("清理已完成", false);
    /// <summary>
    /// Filled by BuildSidebar in the order of its names array, so button index i is the same number
    /// as filter value i and counts[i] in RefreshView.
    /// </summary>
    private readonly List<Button> navigation = [];
    /// <summary>
    /// Repaint polling interval; RefreshView runs on a tick only when dirty is set.
    /// </summary>
    private readonly System.Windows.Forms.Timer repaint = new() { Interval = 300 };
    /// <summary>
    /// Save polling interval; SaveHistory runs on a tick only when saveDirty is set.
    /// </summary>
    private readonly System.Windows.Forms.Timer save = new() { Interval = 2000 };
    private readonly string statePath;
    /// <summary>
    /// Default destination offered to NewDownloadForm, replaced by the last restored item's
    /// directory and by each accepted dialog's destination.
    /// </summary>
    private string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    /// <summary>
    /// 0 all, 1 active, 2 queued or paused, 3 completed, 4 failed, as switched on in Matches.
    /// </summary>
    private int filter;
    /// <summary>
    /// closing blocks new dialogs once shutdown starts, shutdownComplete lets the final Close
    /// through, rebuilding suppresses detail refreshes while rows are rebuilt, and saveBlocked
    /// stops every save so an unreadable history that could not be backed up is not overwritten.
    /// </summary>
    private bool dirty = true, saveDirty, closing, shutdownComplete, rebuilding, saveBlocked;

    /// <summary>
    /// The first selected row's Tag, or null when nothing is selected.
    /// </summary>
    private DownloadItem? Selected => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as DownloadItem : null;

    public DownloadForm()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SimpleDownloader", "downloads.json")) {
    }

    /// <summary>
    /// Takes the history path as a parameter; the public constructor supplies the per-user
    /// LocalApplicationData location.
    /// </summary>
    internal DownloadForm(string historyPath) {
        statePath = historyPath;
        Text = "简易下载器 · 下载管理";
        Font = new Font("Microsoft YaHei UI", 10F);
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Ink;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1180, 790);
        MinimumSize = new Size(1000, 730);
        StartPosition = FormStartPosition.CenterScreen;

        TableLayoutPanel shell = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        // Fixed 204 px sidebar; the content column takes all remaining width.
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 204));
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.Controls.Add(BuildSidebar(), 0, 0);
        shell.Controls.Add(BuildContent(), 1, 0);
        Controls.Add(shell);

        // With no history file the queue starts empty and saving works normally.
        if (File.Exists(statePath)) {
            try {
                DownloadQueueStore.Snapshot snapshot = DownloadQueueStore.Load(statePath);
                queue.Restore(snapshot.Items);
                queue.MaxParallel = snapshot.MaxParallel;
                // Set before the ValueChanged handler is attached below, so restoring the value
                // does not replace the subtitle text.
                parallel.Value = queue.MaxParallel;
                // An empty restored queue yields null here and keeps the Downloads default.
                directory = queue.Items.LastOrDefault()?.Request.Directory ?? directory;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException or FormatException or ArgumentException) {
                try {
                    // The copy gets a millisecond timestamp suffix so repeated failures do not
                    // collide; the original stays in place and the next successful save replaces
                    // it.
                    File.Copy(statePath, statePath + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
                    notice.Text = "无法读取旧下载列表，已保留备份。新任务将正常保存。";
                } catch (Exception copyEx) when (copyEx is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
                    notice.Text = "无法读取或备份旧列表，当前任务暂不能保存：" + ex.Message;
                    // With no backup, saving is blocked so the unreadable original is not lost.
                    saveBlocked = true;
                }
            }
        }
        // Only flags are set here; the timers turn a burst of changes into at most one repaint per
        // 300 ms and one save per 2 s.
        queue.Changed += () => { dirty = true; saveDirty = true; };
        parallel.ValueChanged += (_, _) => {
            queue.MaxParallel = (int)parallel.Value;
            subtitle.Text = "降低并行数后，正在下载的任务会继续；新任务按新上限启动。";
        };
        search.TextChanged += (_, _) => { dirty = true; RefreshView(); };
        // Suppressed during a rebuild, because RefreshView calls RefreshDetails once after the
        // rows settle.
        list.SelectedIndexChanged += (_, _) => { if (!rebuilding) RefreshDetails(); };
        list.DoubleClick += (_, _) => { if (Selected is { CanResume: true } item) queue.Resume(item); };
        // Deferred with BeginInvoke so columns are sized after the resize layout finishes;
        // BeginInvoke needs a window handle, hence the check.
        list.Resize += (_, _) => { if (IsHandleCreated) BeginInvoke(ResizeColumns); };
        pause.Click += (_, _) => { if (Selected is { } item) queue.Pause(item); };
        resume.Click += (_, _) => { if (Selected is { } item) queue.Resume(item); };
        remove.Click += (_, _) => { if (Selected is { } item) queue.Remove(item); };
        openFolder.Click += (_, _) => OpenDirectory();
        pauseAll.Click += (_, _) => queue.PauseAll();
        resumeAll.Click += (_, _) => queue.ResumeAll();
        clear.Click += (_, _) => queue.ClearCompleted();
        repaint.Tick += (_, _) => { if (dirty) RefreshView(); };
        save.Tick += (_, _) => { if (saveDirty) SaveHistory(); };
        // Timers start only after the form is first shown, so no tick runs before the layout
        // exists.
        Shown += (_, _) => { ResizeColumns(); RefreshView(); repaint.Start(); save.Start(); };
        FormClosing += CloseFormAsync;
        // The timers are disposed only after the close has really happened, which is after
        // CloseFormAsync has finished its shutdown.
        FormClosed += (_, _) => { repaint.Dispose(); save.Dispose(); };
        KeyPreview = true;
        KeyDown += (_, e) => {
            if (e.Control && e.KeyCode == Keys.N) { e.SuppressKeyPress = true; NewDownload(); }
            if (e.Control && e.KeyCode == Keys.F) { e.SuppressKeyPress = true; search.Focus(); }
            // Delete removes only inactive tasks, the same rule that enables the remove button.
            if (e.KeyCode == Keys.Delete && list.Focused && Selected is { IsActive: false } deleted) queue.Remove(deleted);
        };
    }

    private Control BuildSidebar() {
        TableLayoutPanel side = new() {
            Dock = DockStyle.Fill,
            BackColor = UiTheme.Surface,
            Padding = new Padding(20, 30, 16, 24),
            ColumnCount = 1,
            RowCount = 9
        };
        side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows 0 and 1 hold the brand, rows 2 to 6 hold the five filter buttons, row 7 takes all
        // spare height, and this pushes the footer in row 8 to the bottom.
        for (int i = 0; i < 9; i++) side.RowStyles.Add(new RowStyle(i == 7 ? SizeType.Percent : SizeType.AutoSize, i == 7 ? 100 : 0));

        Label brand = UiTheme.Label("简易下载器", 17, true);
        brand.Margin = new Padding(0, 0, 0, 4);
        side.Controls.Add(brand, 0, 0);
        // A local that hides the subtitle field inside this method.
        Label subtitle = UiTheme.Label("SIMPLE DOWNLOADER", 8, color: UiTheme.Muted);
        subtitle.Margin = new Padding(0, 0, 0, 44);
        side.Controls.Add(subtitle, 0, 1);

        string[] names = ["全部任务", "正在下载", "等待 / 暂停", "已完成", "下载失败"];
        for (int i = 0; i < names.Length; i++) {
            // A per-iteration copy, so each click handler captures its own index rather than the
            // shared loop variable.
            int selected = i;
            Button nav = UiTheme.Button(names[i], false);
            nav.Dock = DockStyle.Top;
            nav.Height = 46;
            nav.AutoSize = false;
            nav.Margin = new Padding(0, 0, 0, 8);
            nav.TextAlign = ContentAlignment.MiddleLeft;
            nav.FlatAppearance.BorderSize = 0;
            // Switches the filter and refreshes at once instead of waiting for the timer.
            nav.Click += (_, _) => { filter = selected; heading.Text = names[selected]; dirty = true; RefreshView(); };
            navigation.Add(nav);
            side.Controls.Add(nav, 0, i + 2);
        }

        FlowLayoutPanel footer = new() { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
        Button update = UiTheme.Button("检查更新", false);
        update.Margin = new Padding(0, 12, 0, 8);
        // No update dialog opens once shutdown has begun.
        update.Click += (_, _) => { if (!closing) using (UpdateForm form = new()) form.ShowDialog(this); };
        footer.Controls.Add(update);
        Label version = UiTheme.Label($"v{UpdateClient.CurrentVersion} · 迅雷下载引擎\n支持磁力与种子 · 无需登录", 9, color: UiTheme.Muted);
        version.Margin = new Padding(0, 4, 0, 0);
        footer.Controls.Add(version);
        side.Controls.Add(footer, 0, 8);
        return side;
    }

    private Control BuildContent() {
        TableLayoutPanel content = new() { Dock = DockStyle.Fill, Padding = new Padding(28, 28, 28, 20), ColumnCount = 1, RowCount = 7 };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Fixed heights for header, summary strip and action bar; the list row then takes the
        // remaining space above the 190 px details pane, the hint row and the auto-sized notice
        // row.
        foreach (float height in new[] { 76f, 72f, 54f }) content.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 190));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        TableLayoutPanel header = new() { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        FlowLayoutPanel titleBlock = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        titleBlock.Controls.Add(heading);
        subtitle.Margin = new Padding(0, 6, 0, 0);
        titleBlock.Controls.Add(subtitle);
        Button newDownload = UiTheme.Button("+ 新建下载", true);
        newDownload.AccessibleName = "新建下载";
        newDownload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        newDownload.Margin = new Padding(0, 6, 0, 0);
        newDownload.Click += (_, _) => NewDownload();
        header.Controls.Add(titleBlock, 0, 0);
        header.Controls.Add(newDownload, 1, 0);
        content.Controls.Add(header, 0, 0);

        TableLayoutPanel insight = new() { Dock = DockStyle.Fill, BackColor = UiTheme.PrimarySoft, Padding = new Padding(18, 10, 14, 10), ColumnCount = 2, Margin = new Padding(0, 2, 0, 14) };
        insight.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        insight.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        insight.Controls.Add(summary, 0, 0);
        FlowLayoutPanel parallelBox = new() { AutoSize = true, Anchor = AnchorStyles.Right, WrapContents = false, Margin = Padding.Empty };
        Label parallelLabel = UiTheme.Label("同时下载", 9);
        parallelLabel.Margin = new Padding(0, 5, 8, 0);
        parallelBox.Controls.Add(parallelLabel);
        parallelBox.Controls.Add(parallel);
        insight.Controls.Add(parallelBox, 1, 0);
        content.Controls.Add(insight, 0, 1);

        TableLayoutPanel actions = new() { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0, 0, 0, 12) };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        FlowLayoutPanel actionButtons = new() { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        actionButtons.Controls.Add(resumeAll);
        actionButtons.Controls.Add(pauseAll);
        actionButtons.Controls.Add(clear);
        actions.Controls.Add(actionButtons, 0, 0);
        search.Margin = new Padding(12, 5, 0, 0);
        actions.Controls.Add(search, 1, 0);
        content.Controls.Add(actions, 0, 2);

        Panel listFrame = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Surface, Padding = new Padding(1), Margin = Padding.Empty };
        listFrame.Controls.Add(list);
        // Both the list and the empty-state panel fill the same frame; RefreshView shows the empty
        // panel and brings it to the front when no rows match.
        listFrame.Controls.Add(empty);
        empty.Controls.Add(emptyTitle);
        empty.Controls.Add(emptyHint);
        // The empty-state labels are re-centred whenever the panel's size or their text changes.
        empty.Resize += (_, _) => PositionEmptyState();
        emptyTitle.TextChanged += (_, _) => PositionEmptyState();
        emptyHint.TextChanged += (_, _) => PositionEmptyState();
        content.Controls.Add(listFrame, 0, 3);

        TableLayoutPanel detail = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = UiTheme.Surface, Padding = new Padding(18, 14, 18, 12), Margin = new Padding(0, 14, 0, 0) };
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        detail.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        detail.Controls.Add(detailsTitle, 0, 0);
        FlowLayoutPanel detailButtons = new() { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = Padding.Empty };
        detailButtons.Controls.Add(resume);
        detailButtons.Controls.Add(pause);
        detailButtons.Controls.Add(openFolder);
        detailButtons.Controls.Add(remove);
        detail.Controls.Add(detailButtons, 1, 0);
        detail.Controls.Add(details, 0, 1);
        detail.SetColumnSpan(details, 2);
        content.Controls.Add(detail, 0, 4);

        Label hint = UiTheme.Label("暂停会保留下载文件  ·  移除仅删除列表记录  ·  Ctrl+N 新建下载", 9, color: UiTheme.Muted);
        hint.Margin = new Padding(0, 10, 0, 0);
        content.Controls.Add(hint, 0, 5);
        // A zero height with a fixed width lets long messages wrap instead of widening the layout.
        notice.MaximumSize = new Size(850, 0);
        content.Controls.Add(notice, 0, 6);
        return content;
    }

    /// <summary>
    /// The dialog receives queue.AddRange to add tasks. On OK the chosen destination becomes the
    /// next default, and the view is refreshed and saved right away rather than on the next tick.
    /// </summary>
    private void NewDownload() {
        if (closing) return;
        using NewDownloadForm form = new(directory, queue.AddRange);
        if (form.ShowDialog(this) == DialogResult.OK) {
            directory = form.Destination;
            dirty = true;
            RefreshView();
            SaveHistory();
        }
    }

    /// <summary>
    /// Decides whether a task belongs to the current sidebar filter; unknown filter values fall
    /// back to showing everything.
    /// </summary>
    private bool Matches(DownloadItem item)
        => filter switch {
            1 => item.IsActive,
            2 => item.Status is DownloadStatus.Queued or DownloadStatus.Paused,
            3 => item.Status == DownloadStatus.Completed,
            4 => item.Status == DownloadStatus.Failed,
            _ => true
        };

    /// <summary>
    /// Recomputes the summary, filter counts, visible rows, empty state, bulk button states and
    /// details from the queue, then clears the dirty flag.
    /// </summary>
    private void RefreshView() {
        dirty = false;
        int active = queue.Items.Count(i => i.IsActive), waiting = queue.Items.Count(i => i.Status == DownloadStatus.Queued);
        // Only running tasks count towards the total speed, summed as ulong from zero.
        ulong total = queue.Items.Where(i => i.Status == DownloadStatus.Running).Aggregate(0UL, (sum, item) => sum + item.Progress.Speed);
        summary.Text = $"{active} 个下载中   /   {waiting} 个等待中      总速度 {UiTheme.Bytes(total)}/s";
        // The order matches names and the filter values, so counts[i] labels navigation[i].
        int[] counts = [queue.Items.Count, active, queue.Items.Count(i => i.Status is DownloadStatus.Queued or DownloadStatus.Paused), queue.Items.Count(i => i.Status == DownloadStatus.Completed), queue.Items.Count(i => i.Status == DownloadStatus.Failed)];
        string[] names = ["全部任务", "正在下载", "等待 / 暂停", "已完成", "下载失败"];
        for (int i = 0; i < navigation.Count; i++) {
            navigation[i].Text = $"{names[i]}    {counts[i]}";
            navigation[i].BackColor = i == filter ? UiTheme.PrimarySoft : UiTheme.Surface;
            navigation[i].ForeColor = i == filter ? UiTheme.Primary : UiTheme.Muted;
            navigation[i].AccessibleDescription = i == filter ? "当前分类" : "切换任务分类";
        }

        string query = search.Text.Trim();
        DownloadItem[] visible = queue.Items
            .Where(Matches)
            .Where(i => query.Length == 0 || i.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || i.Request.Source.Contains(query, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        Guid? selectedId = Selected?.Id;
        // The rows are rebuilt only when the visible id sequence differs in length or order. For
        // example, when a queued task starts running under the active filter, a new id appears and
        // the list is rebuilt; otherwise existing rows are updated in place, keeping selection and
        // scroll.
        bool sameRows = list.Items.Count == visible.Length && list.Items.Cast<ListViewItem>().Select(i => ((DownloadItem)i.Tag!).Id).SequenceEqual(visible.Select(i => i.Id));
        // Clearing and selecting rows raises SelectedIndexChanged; this flag makes those events
        // skip RefreshDetails until the single call at the end.
        rebuilding = true;
        list.BeginUpdate();
        if (!sameRows) {
            list.Items.Clear();
            foreach (DownloadItem item in visible) {
                // Placeholder cells that the update loop below fills.
                ListViewItem row = new([item.Name, "", "", "", ""]) { Tag = item };
                list.Items.Add(row);
                if (item.Id == selectedId) row.Selected = true;
            }
            // If the previously selected task is no longer visible, the first row is selected so
            // the details pane stays populated.
            if (list.SelectedItems.Count == 0 && list.Items.Count > 0) list.Items[0].Selected = true;
        }
        foreach (ListViewItem row in list.Items) {
            DownloadItem item = (DownloadItem)row.Tag!;
            // Percent shows when the total size is known or the task is completed, speed shows
            // only while running, and size falls back to the unknown-size text when the total is
            // zero.
            string[] cells = [item.Name, item.StatusText, item.Progress.Total > 0 || item.Status == DownloadStatus.Completed ? $"{item.Percent:0.0}%" : "大小未知", item.Status == DownloadStatus.Running ? UiTheme.Bytes(item.Progress.Speed) + "/s" : "—", item.Progress.Total > 0 ? UiTheme.Bytes(item.Progress.Total) : "大小未知"];
            // Only changed cells are assigned, avoiding needless redraws on every 300 ms tick.
            for (int i = 0; i < cells.Length; i++) if (row.SubItems[i].Text != cells[i]) row.SubItems[i].Text = cells[i];
            // The tooltip shows the error when there is one, otherwise name, folder, percent and
            // size.
            row.ToolTipText = item.Error.Length > 0 ? item.Error : item.Name + "\n" + item.Request.Directory + "\n" + cells[2] + " · " + cells[4];
        }
        list.EndUpdate();
        rebuilding = false;
        empty.Visible = visible.Length == 0;
        if (empty.Visible) empty.BringToFront();
        // The message depends on whether there are no tasks at all, the search found nothing, or
        // only the current filter is empty.
        emptyTitle.Text = queue.Items.Count == 0 ? "还没有下载任务" : query.Length > 0 ? "没有找到匹配任务" : "这个分类还没有任务";
        emptyHint.Text = queue.Items.Count == 0 ? "点击「新建下载」，添加链接或种子文件。" : query.Length > 0 ? "试试其他文件名，或清空搜索内容。" : "切换到「全部任务」查看下载列表。";
        pauseAll.Enabled = queue.Items.Any(i => i.Status is DownloadStatus.Queued or DownloadStatus.Running);
        resumeAll.Enabled = queue.Items.Any(i => i.CanResume);
        // counts[3] is the completed-task count.
        clear.Enabled = counts[3] > 0;
        RefreshDetails();
        list.Invalidate();
    }

    /// <summary>
    /// Button states follow the selected task's status, and the text block summarises its file,
    /// folder, progress or error, traffic and source.
    /// </summary>
    private void RefreshDetails() {
        DownloadItem? item = Selected;
        pause.Enabled = item?.Status is DownloadStatus.Queued or DownloadStatus.Running;
        resume.Enabled = item?.CanResume == true;
        // A failed task is resumed under a retry label.
        resume.Text = item?.Status == DownloadStatus.Failed ? "重试下载" : "继续下载";
        remove.Enabled = item is { IsActive: false };
        openFolder.Enabled = item is not null;
        detailsTitle.Text = item is null ? "任务详情" : item.StatusText;
        // A null P2PBytes shows a statistics-unavailable note, while a null OtherBytes is shown as
        // zero.
        string text = item is null
            ? "选择一个任务，查看保存位置、连接和流量信息。"
            : $"文件：{item.Name}\r\n保存：{item.Request.Directory}\r\n" +
              (item.Error.Length > 0 ? "失败原因：" + item.Error
                  : $"{item.Progress.Stage} · {UiTheme.Bytes(item.Progress.Downloaded)} / {(item.Progress.Total > 0 ? UiTheme.Bytes(item.Progress.Total) : "大小未知")} · 连接 {item.Progress.Peers}") +
              $"\r\n本次 P2P 接收：{(item.Progress.P2PBytes is { } p2p ? UiTheme.Bytes(p2p) : "统计暂不可用")}（{UiTheme.Bytes(item.Progress.P2PSpeed)}/s） · 其他来源：{UiTheme.Bytes(item.Progress.OtherBytes ?? 0)}\r\n来源：{item.Request.Source}";
        // Assigned only on change, so the caret and scroll in the read-only box are not reset
        // every tick.
        if (details.Text != text) details.Text = text;
    }

    private void ResizeColumns() {
        // Space left after reserving a vertical scrollbar; below 500 px the current widths are
        // kept.
        int width = list.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
        if (width < 500) return;
        // Mono has no DeviceDpi; with AutoScaleMode.Dpi the current scale dimensions hold the DPI.
        float scale = CurrentAutoScaleDimensions.Width / 96f;
        // At a scale of 1.5 the fixed columns are 144, 225, 165 and 201, summing to 735; with 1000
        // px available, the name column gets max(225, 265) = 265.
        int[] fixedWidth = [(int)(96 * scale), (int)(150 * scale), (int)(110 * scale), (int)(134 * scale)];
        list.Columns[0].Width = Math.Max((int)(150 * scale), width - fixedWidth.Sum());
        for (int i = 0; i < fixedWidth.Length; i++) list.Columns[i + 1].Width = fixedWidth[i];
    }

    /// <summary>
    /// Reports a folder that does not exist yet instead of launching Explorer. The path goes
    /// through ArgumentList as a single argument, and a successful launch clears any earlier
    /// notice.
    /// </summary>
    private void OpenDirectory() {
        if (Selected is not { } item) return;
        try {
            if (!Directory.Exists(item.Request.Directory)) {
                notice.Text = "保存目录尚未创建，下载开始后可打开。";
                return;
            }
            ProcessStartInfo info = new("explorer.exe") { UseShellExecute = true };
            info.ArgumentList.Add(item.Request.Directory);
            Process.Start(info);
            notice.Text = "";
        } catch (Exception ex) when (ex is Win32Exception or IOException) {
            notice.Text = ex.Message;
        }
    }

    /// <summary>
    /// saveDirty is cleared only on success, so a failed save is retried on the next 2 s tick.
    /// </summary>
    private void SaveHistory() {
        if (saveBlocked) return;
        try {
            DownloadQueueStore.Save(statePath, queue);
            saveDirty = false;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Security.SecurityException) {
            notice.Text = "下载列表保存失败：" + ex.Message;
        }
    }

    /// <summary>
    /// The first close request is cancelled. The form is disabled, the timers are stopped, the
    /// queue is awaited to shut down and the history is saved; then shutdownComplete lets the
    /// repeated Close pass the first check. Further close requests during shutdown are cancelled
    /// and ignored through the closing flag.
    /// </summary>
    private async void CloseFormAsync(object? sender, FormClosingEventArgs e) {
        if (shutdownComplete) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        Enabled = false;
        repaint.Stop();
        save.Stop();
        Text = "正在保存并暂停下载…";
        await queue.ShutdownAsync();
        SaveHistory();
        shutdownComplete = true;
        // Mono ignores a close request to a disabled form.
        Enabled = true;
        Close();
    }

    private void PositionEmptyState() {
        // Centres each label horizontally with at least a 12 px margin; the title sits 36 px above
        // the middle but no higher than 28 px from the top, and the hint sits 14 px below the
        // title.
        emptyTitle.Location = new Point(Math.Max(12, (empty.Width - emptyTitle.Width) / 2), Math.Max(28, empty.Height / 2 - 36));
        emptyHint.Location = new Point(Math.Max(12, (empty.Width - emptyHint.Width) / 2), emptyTitle.Bottom + 14);
    }
}

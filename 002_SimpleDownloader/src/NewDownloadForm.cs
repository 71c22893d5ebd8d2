/*
 * Collects download sources, a save folder, an optional file name and optional proxy settings,
 * then turns each source line into a DownloadItem and hands the whole batch to the add callback.
 * The proxy address and token are read from a JSON settings file when the form is built. They are
 * written back after a successful quick connect or submit through ProxySettingsStore, which
 * encrypts the token for the current Windows user and writes through a temporary file.
 * RefreshInputs keeps the file-name field, the proxy fields and the hint in step with the source
 * text and the proxy checkbox. Submit checks every line before it calls add, so a failing line
 * stops the whole batch.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SimpleDownloader;

/// <summary>
/// DialogResult becomes OK only after the items have been passed to add, and callers can read the
/// chosen folder through Destination.
/// </summary>
internal sealed class NewDownloadForm : Form
{
    private readonly TextBox source = new()
    {
        Multiline = true,
        ScrollBars = ScrollBars.Vertical,
        AcceptsReturn = true,
        Dock = DockStyle.Fill,
        AccessibleName = "下载来源",
        PlaceholderText = "粘贴下载链接，每行一个；也可选择种子文件"
    };

    private readonly TextBox destination = new() { Dock = DockStyle.Fill, AccessibleName = "保存位置" };
    private readonly TextBox fileName = new()
    {
        Dock = DockStyle.Fill,
        AccessibleName = "文件名",
        PlaceholderText = "留空时自动获取；仅限单个普通链接"
    };
    private readonly CheckBox useProxy = new() { Text = "通过 Cloudflare 代理下载 HTTP / HTTPS", AutoSize = true, AccessibleName = "使用 Cloudflare 代理" };
    private readonly TextBox proxyUrl = new() { Dock = DockStyle.Fill, AccessibleName = "代理地址", PlaceholderText = "https://example.workers.dev" };
    /// <summary>
    /// The token is masked while typed and is stored only in encrypted form by ProxySettingsStore.
    /// </summary>
    private readonly TextBox proxyToken = new() { Dock = DockStyle.Fill, AccessibleName = "访问口令", UseSystemPasswordChar = true, MaxLength = 1024 };
    private readonly Label error = UiTheme.Label("", 9f, false, UiTheme.Error);
    private readonly Label hint = UiTheme.Label("支持 HTTP、HTTPS、FTP、magnet、thunder 和 .torrent", 9f, false, UiTheme.Muted);
    /// <summary>
    /// When no path is supplied, this is proxy.json next to the executable.
    /// </summary>
    private readonly string proxySettingsPath;
    private readonly Button quickConnect = UiTheme.Button("一键获取");
    /// <summary>
    /// QuickConnectAsync falls back to this when the typed address and token are missing or fail
    /// verification. The default shows a modal connect dialog and returns its Connection only when
    /// the dialog ends with OK.
    /// </summary>
    private readonly Func<IWin32Window, Task<ProxyConnection?>> connectProxy;
    /// <summary>
    /// This is non-null only while a quick connect is running, so it acts as a re-entry guard and
    /// is the token source that FormClosing cancels.
    /// </summary>
    private CancellationTokenSource? connectionCancellation;
    private readonly Action<IReadOnlyList<DownloadItem>> add;
    public string Destination => destination.Text;

    /// <summary>
    /// Setting this replaces the source text, which raises TextChanged and so runs RefreshInputs.
    /// </summary>
    public string InitialSource { set => source.Text = value; }

    public NewDownloadForm(string directory, Action<IReadOnlyList<DownloadItem>> addItems,
        string? settingsPath = null, Func<IWin32Window, Task<ProxyConnection?>>? connector = null)
    {
        add = addItems;
        // The default connector is synchronous, so its result is wrapped in an already completed
        // Task.
        connectProxy = connector ?? (owner =>
        {
            using CloudflareConnectForm dialog = new(null);
            return Task.FromResult(dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Connection : null);
        });
        // A null settingsPath also allows the legacy lookup in LoadProxySettings.
        proxySettingsPath = settingsPath ?? Path.Combine(AppContext.BaseDirectory, "proxy.json");
        Text = "新建下载";
        Font = new Font("Microsoft YaHei UI", 10f);
        BackColor = UiTheme.Surface;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(660, 650);
        MinimumSize = new Size(610, 660);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false;
        destination.Text = directory;

        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28, 24, 28, 20),
            ColumnCount = 2,
            RowCount = 14
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Row 2, the source box, is the only percent row, so it takes all spare height when the
        // form is resized.
        for (int i = 0; i < 14; i++) layout.RowStyles.Add(new RowStyle(i == 2 ? SizeType.Percent : SizeType.AutoSize, i == 2 ? 100 : 0));

        Add(UiTheme.Label("添加到下载列表", 19f, true), 0);
        Label sourceLabel = UiTheme.Label("下载来源 · 每行一个链接", 10f);
        sourceLabel.Margin = new Padding(0, 18, 0, 8);
        Add(sourceLabel, 1);
        Add(source, 2);
        source.MinimumSize = new Size(0, 90);
        hint.Margin = new Padding(0, 6, 0, 8);
        Add(hint, 3);

        Add(UiTheme.Label("保存位置", 10f), 4);
        destination.Margin = new Padding(0, 6, 8, 12);
        // The destination box and the folder button share row 5 instead of spanning both columns.
        layout.Controls.Add(destination, 0, 5);
        Button directoryButton = UiTheme.Button("选择目录");
        layout.Controls.Add(directoryButton, 1, 5);

        Add(UiTheme.Label("文件名（可选）", 10f), 6);
        fileName.Margin = new Padding(0, 6, 0, 12);
        Add(fileName, 7);

        FlowLayoutPanel choices = new()
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8)
        };
        Button fileButton = UiTheme.Button("选择种子");
        choices.Controls.Add(fileButton);
        useProxy.Margin = new Padding(12, 8, 8, 0);
        choices.Controls.Add(useProxy);
        choices.Controls.Add(quickConnect);
        Add(choices, 8);

        TableLayoutPanel proxy = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Margin = Padding.Empty
        };
        proxy.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        proxy.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        proxy.Controls.Add(UiTheme.Label("代理地址", 9f), 0, 0);
        proxy.Controls.Add(proxyUrl, 1, 0);
        proxy.Controls.Add(UiTheme.Label("访问口令", 9f), 0, 1);
        proxy.Controls.Add(proxyToken, 1, 1);
        Add(proxy, 9);

        error.MaximumSize = new Size(590, 0);
        error.Margin = new Padding(0, 10, 0, 8);
        Add(error, 10);
        Label queued = UiTheme.Label("任务加入后自动开始，超出并行上限的任务会排队。", 9f, false, UiTheme.Muted);
        queued.Margin = new Padding(0, 4, 0, 16);
        Add(queued, 11);

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        Button ok = UiTheme.Button("添加下载", primary: true), cancel = UiTheme.Button("取消");
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        Add(buttons, 12);

        Controls.Add(layout);
        CancelButton = cancel;
        directoryButton.Click += (_, _) =>
        {
            using FolderBrowserDialog folder = new() { SelectedPath = destination.Text };
            if (folder.ShowDialog(this) == DialogResult.OK) destination.Text = folder.SelectedPath;
        };
        fileButton.Click += (_, _) =>
        {
            using OpenFileDialog files = new()
            {
                Filter = "种子文件 (*.torrent)|*.torrent",
                CheckFileExists = true,
                Multiselect = true
            };
            // Picked torrent paths replace the source text, one path per line, instead of being
            // appended.
            if (files.ShowDialog(this) == DialogResult.OK)
                source.Text = string.Join(Environment.NewLine, files.FileNames);
        };
        source.TextChanged += (_, _) => RefreshInputs();
        useProxy.CheckedChanged += (_, _) => RefreshInputs();
        ok.Click += (_, _) => Submit();
        quickConnect.Click += async (_, _) => await QuickConnectAsync();
        // This stops a running proxy verification. QuickConnectAsync checks IsDisposed and the
        // token before it touches any controls afterwards.
        FormClosing += (_, _) => connectionCancellation?.Cancel();
        Shown += (_, _) => source.Focus();
        // The legacy location is allowed only with the default settings path. The handlers above
        // are already attached, so a loaded checkbox state refreshes the inputs at once.
        LoadProxySettings(settingsPath is null);
        RefreshInputs();

        // Places a control in column 0 of the given row and spans it across both columns.
        void Add(Control control, int row)
        {
            layout.Controls.Add(control, 0, row);
            layout.SetColumnSpan(control, 2);
        }
    }

    /// <summary>
    /// Tries the typed address and token first and keeps them only if VerifyAsync accepts them,
    /// otherwise asks connectProxy. A result is written into the fields and saved even when it is
    /// unverified, but the proxy checkbox is set only when it is verified.
    /// </summary>
    private async Task QuickConnectAsync()
    {
        if (connectionCancellation is not null) return;
        CancellationTokenSource current = new();
        try
        {
            connectionCancellation = current;
            quickConnect.Enabled = false;
            quickConnect.Text = "连接中…";
            error.Text = "";
            try
            {
                ProxyConnection? connection = null;
                if (proxyUrl.Text.Trim().Length > 0 && proxyToken.Text.Length > 0)
                {
                    ProxyConnection entered = new(proxyUrl.Text.Trim(), proxyToken.Text, true);
                    if (await CloudflareProxySetup.VerifyAsync(entered, current.Token)) connection = entered;
                }
                connection ??= await connectProxy(this);
                // The form may have closed during either await, so it stops here before touching
                // any controls.
                if (connection is null || IsDisposed || current.IsCancellationRequested) return;
                proxyUrl.Text = connection.Url;
                proxyToken.Text = connection.Token;
                useProxy.Checked = connection.Verified;
                ProxySettingsStore.Save(proxySettingsPath, connection.Url, connection.Token);
                error.ForeColor = connection.Verified ? UiTheme.Primary : UiTheme.Warning;
                error.Text = connection.Verified
                    ? "代理已连接，地址和口令已自动填写并保存。"
                    : "地址和口令已获取，但当前网络未能连通。请检查网络或绑定自定义域名后启用代理。";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or InvalidOperationException or System.ComponentModel.Win32Exception or System.Security.SecurityException)
            {
                if (!IsDisposed)
                {
                    error.ForeColor = UiTheme.Error;
                    error.Text = "代理配置未完成：" + ex.Message;
                }
            }
            finally
            {
                // This is cleared before the outer finally disposes the source, so FormClosing
                // never cancels a disposed source.
                connectionCancellation = null;
                if (!IsDisposed)
                {
                    quickConnect.Enabled = true;
                    quickConnect.Text = "一键获取";
                }
            }
        }
        finally { current?.Dispose(); }
    }

    /// <summary>
    /// Lines are trimmed and blank lines are dropped, so "a", "", " b" gives two sources.
    /// </summary>
    private string[] Sources => source.Lines.Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();

    /// <summary>
    /// A parse failure leaves one null, which counts as non-BT, so the file-name field stays usable
    /// while a link is half typed.
    /// </summary>
    private void RefreshInputs()
    {
        string[] lines = Sources;
        DownloadSource? one = null;
        if (lines.Length == 1)
        {
            try { one = DownloadSource.Parse(lines[0], ""); }
            catch (ArgumentException) { }
        }
        // A custom name makes sense only for zero or one source that is not BT.
        fileName.Enabled = lines.Length <= 1 && one?.IsBt != true;
        proxyUrl.Enabled = proxyToken.Enabled = useProxy.Checked;
        hint.Text = lines.Length > 1
            ? $"已识别 {lines.Length} 个来源；批量任务自动获取文件名。"
            : "支持 HTTP、HTTPS、FTP、magnet、thunder 和 .torrent";
    }

    private void Submit()
    {
        error.Text = ""; error.ForeColor = UiTheme.Error;
        try
        {
            string[] lines = Sources;
            // Each check puts focus on the offending field before it throws, and the catch at the
            // end shows the message in the error label.
            if (lines.Length == 0) { source.Focus(); throw new ArgumentException("请填写下载链接或选择种子文件。"); }
            if (lines.Length > 200) throw new ArgumentException("一次最多添加 200 个任务，请分批添加。");
            if (string.IsNullOrWhiteSpace(destination.Text))
            { destination.Focus(); throw new ArgumentException("请选择保存位置。"); }
            // GetFullPath resolves a relative folder against the current directory; invalid paths
            // throw exceptions that are caught below.
            string directory = Path.GetFullPath(destination.Text.Trim());
            // Proxy fields are checked only if at least one line is HTTP(S). Lines that fail to
            // parse count as non-HTTP here and are reported in the loop below.
            bool usesProxy = lines.Any(input =>
            {
                try { return DownloadSource.Parse(input, "").IsHttp; }
                catch (ArgumentException)
                { return false; }
            });
            if (useProxy.Checked && usesProxy)
            {
                if (!Uri.TryCreate(proxyUrl.Text.Trim(), UriKind.Absolute, out Uri? proxy) || proxy.Scheme != "https"
                    || proxy.UserInfo.Length > 0 || proxy.Query.Length > 0 || proxy.Fragment.Length > 0
                    || proxy.AbsolutePath != "/")
                { proxyUrl.Focus(); throw new ArgumentException("请输入 Worker 的 HTTPS 根地址，例如 https://example.workers.dev。"); }
                // Each token character must be printable ASCII from '!' to '~', so spaces and
                // non-ASCII characters are rejected.
                if (string.IsNullOrWhiteSpace(proxyToken.Text) || proxyToken.Text.Any(c => c is < '!' or > '~'))
                { proxyToken.Focus(); throw new ArgumentException("请输入有效的 Worker 访问口令。"); }
            }
            List<DownloadItem> items = [];
            for (int i = 0; i < lines.Length; i++)
            {
                DownloadSource source;
                // The typed name is used only while the field is enabled, that is, for a single
                // non-BT source.
                try { source = DownloadSource.Parse(lines[i], fileName.Enabled ? fileName.Text : ""); }
                catch (ArgumentException exception)
                { this.source.Focus(); throw new ArgumentException($"第 {i + 1} 行：{exception.Message}"); }
                // The proxy is decided per line, so in a mixed batch only HTTP sources go through
                // it.
                bool httpProxy = source.IsHttp && useProxy.Checked;
                if (httpProxy && new Uri(source.Value).UserInfo.Length > 0)
                    throw new ArgumentException($"第 {i + 1} 行：代理不支持含用户名密码的链接。");
                // The display name comes from the torrent manifest, the magnet's dn parameter or
                // hash, or the parsed file name.
                string name = source.IsTorrent ? TorrentManifest.Read(source.Value, directory).Name
                    : source.IsMagnet ? MagnetName(source.Value) : source.FileName;
                items.Add(new DownloadItem
                {
                    Name = name,
                    Request = new ThunderRequest(
                        source.Value, directory, "", 0, source.FileName,
                        httpProxy ? proxyUrl.Text.Trim() : "",
                        httpProxy ? proxyToken.Text : "",
                        "")
                });
            }
            // Tasks are added before the settings are saved, so a save failure only produces a
            // warning and the form still closes with OK.
            add(items);
            // Settings are saved on every successful submit, even when the proxy checkbox is
            // unchecked.
            try { ProxySettingsStore.Save(proxySettingsPath, proxyUrl.Text.Trim(), proxyToken.Text); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            { MessageBox.Show(this, "任务已添加，但代理设置未能保存：" + exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException or BencodeNET.Exceptions.BencodeException or OverflowException) { error.Text = exception.Message; }
    }

    /// <summary>
    /// Uses the first dn= parameter, turning '+' into a space before unescaping, so
    /// "dn=My+File%20A" gives "My File A". Without dn it uses a fixed label plus the first 12
    /// characters of the magnet hash.
    /// </summary>
    private static string MagnetName(string value)
    {
        foreach (string part in new Uri(value).Query.TrimStart('?').Split('&'))
            if (part.StartsWith("dn="))
                return Uri.UnescapeDataString(part[3..].Replace("+", " "));
        return "磁力资源 · " + TorrentManifest.MagnetHash(value)[..12];
    }

    private void LoadProxySettings(bool allowLegacy)
    {
        string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SimpleDownloader", "proxy.json");
        // The configured file is used if it exists or if legacy lookup is off, otherwise the
        // legacy file. Later saves still go to proxySettingsPath.
        string path = File.Exists(proxySettingsPath) || !allowLegacy ? proxySettingsPath : legacy;
        if (!File.Exists(path)) return;
        try
        {
            (string url, string token) = ProxySettingsStore.Load(path);
            proxyUrl.Text = url;
            proxyToken.Text = token;
            // The proxy is switched on only when both the address and the token are non-empty.
            useProxy.Checked = url.Length > 0 && token.Length > 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException or System.Text.Json.JsonException or FormatException or System.Security.Cryptography.CryptographicException or KeyNotFoundException or InvalidOperationException)
        { error.Text = "无法读取代理配置，请重新填写。"; }
    }
}

/// <summary>
/// Stores the address as plain JSON text and the token as DPAPI-encrypted bytes in Base64, so only
/// the same Windows user can decrypt it.
/// </summary>
internal static class ProxySettingsStore
{
    public static (string Url, string Token) Load(string path)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        string url = document.RootElement.GetProperty("url").GetString() ?? "";
        // A missing property throws KeyNotFoundException and bad Base64 throws FormatException;
        // LoadProxySettings catches both.
        byte[] encrypted = Convert.FromBase64String(document.RootElement.GetProperty("token").GetString() ?? "");
        string token = System.Text.Encoding.UTF8.GetString(
            ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
        return (url, token);
    }

    public static void Save(string path, string url, string token)
    {
        byte[] encrypted = ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
        string json = JsonSerializer.Serialize(new { url, token = Convert.ToBase64String(encrypted) },
            new JsonSerializerOptions { WriteIndented = true });
        // The random temporary name sits beside the target, so the move replaces the target with a
        // complete file and overwrites any existing one.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, json, new System.Text.UTF8Encoding(false));
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

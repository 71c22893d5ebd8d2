/*
 * A modal dialog that starts the connect routine when it is shown, streams its progress messages
 * into the status label and shows an account picker whenever the routine asks for a choice. A
 * successful attempt stores the result in Connection and closes with OK. Cancelling or a timeout
 * closes with Cancel. Other failures leave the dialog open with the error text and a retry button.
 * The busy flag, the per-attempt cancellation source and the pending account choice are shared by
 * the event handlers and the two async methods.
 */
using System.Diagnostics;
namespace SimpleDownloader;
sealed class CloudflareConnectForm : Form
{
    readonly Label status;
    readonly TextBox explanation;
    readonly ProgressBar progress;
    readonly ComboBox accounts;
    readonly Button confirm;
    readonly Button retry;
    readonly Button cancel;
    CancellationTokenSource cancellation;
    /// <summary>
    /// Gets a progress reporter, the account-chooser callback and the attempt's token. It defaults
    /// to CloudflareProxySetup.ConnectAsync when no connector is injected.
    /// </summary>
    readonly Func<IProgress<string>, Func<IReadOnlyList<CloudflareAccount>, Task<CloudflareAccount>>, CancellationToken, Task<ProxyConnection>> connect;
    /// <summary>
    /// Completed by the confirm button and awaited inside ChooseAccountAsync.
    /// </summary>
    TaskCompletionSource<CloudflareAccount>? accountChoice;
    /// <summary>
    /// True while an attempt runs; it switches Cancel and window closing from closing the dialog to
    /// cancelling the attempt.
    /// </summary>
    bool busy;

    /// <summary>
    /// Set only when an attempt succeeds, so it stays null after a cancel or failure.
    /// </summary>
    public ProxyConnection? Connection { get; private set; }

    public CloudflareConnectForm(Func<IProgress<string>, Func<IReadOnlyList<CloudflareAccount>, Task<CloudflareAccount>>,
        CancellationToken, Task<ProxyConnection>>? connector = null)
    {
        status = UiTheme.Label("正在准备连接…", 11);
        explanation = new TextBox { Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, BackColor = UiTheme.Surface,
            AccessibleName = "代理连接说明" };
        progress = new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee,
            Height = 6, AccessibleName = "代理连接进度" };
        accounts = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill,
            Visible = false, AccessibleName = "Cloudflare 账户" };
        confirm = UiTheme.Button("使用此账户", true);
        retry = UiTheme.Button("重试连接", true);
        cancel = UiTheme.Button("取消", false);
        cancellation = new CancellationTokenSource();
        connect = connector ?? new CloudflareProxySetup().ConnectAsync;

        Text = "连接 Cloudflare 代理"; Font = new Font("Microsoft YaHei UI", 10f);
        BackColor = UiTheme.Surface; AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(580, 460); MinimumSize = new Size(570, 460);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; MaximizeBox = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28),
            ColumnCount = 1, RowCount = 8 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Fixed rows for the title, intro, status, progress bar and account list. The explanation
        // row takes the remaining height, then come the link and the buttons.
        foreach (var height in new[] { 48f, 70f, 44f, 16f, 36f }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        layout.Controls.Add(UiTheme.Label("连接你的 Cloudflare", 19, true), 0, 0);
        var copy = UiTheme.Label("首次需要在浏览器登录并授权。\n程序会自动创建专用代理并生成访问口令。", 10, false, UiTheme.Muted);
        layout.Controls.Add(copy, 0, 1);
        status.AutoSize = false; status.Dock = DockStyle.Fill; layout.Controls.Add(status, 0, 2);
        layout.Controls.Add(progress, 0, 3);
        layout.Controls.Add(accounts, 0, 4);
        layout.Controls.Add(explanation, 0, 5);
        var dashboard = new LinkLabel { Text = "打开 Cloudflare 控制台", AutoSize = true,
            LinkColor = UiTheme.Primary, AccessibleName = "打开 Cloudflare 控制台" };
        dashboard.LinkClicked += (_, _) => { try { Process.Start(new ProcessStartInfo("https://dash.cloudflare.com/") { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { explanation.Text = "无法打开默认浏览器，请手动访问 https://dash.cloudflare.com/"; } };
        layout.Controls.Add(dashboard, 0, 6);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        // With right-to-left flow the first added button sits rightmost, so Cancel is on the right
        // and confirm on the left.
        buttons.Controls.Add(cancel); buttons.Controls.Add(retry); buttons.Controls.Add(confirm);
        layout.Controls.Add(buttons, 0, 7);
        confirm.Visible = retry.Visible = false;
        Controls.Add(layout);
        CancelButton = cancel;

        // Ignored when nothing is selected or no choice is pending. TrySetResult also makes
        // repeated clicks harmless.
        confirm.Click += (_, _) => { if (accounts.SelectedItem is CloudflareAccount account) accountChoice?.TrySetResult(account); };
        cancel.Click += (_, _) => { if (busy) cancellation.Cancel(); else Close(); };
        retry.Click += async (_, _) => await ConnectAsync();
        Shown += async (_, _) => await ConnectAsync();
        // Closing is vetoed during an attempt. The token is cancelled instead, and the
        // OperationCanceledException handler in ConnectAsync performs the actual close.
        FormClosing += (_, e) => { if (!busy) return; e.Cancel = true; cancellation.Cancel(); cancel.Enabled = false; status.Text = "正在取消连接…"; };
        FormClosed += (_, _) => cancellation.Dispose();
    }

    async Task ConnectAsync()
    {
        // Shown and the retry button both call this, so a second call during an attempt returns at
        // once.
        if (busy) return;
        // Each attempt gets a fresh source. After ten minutes it cancels the token just as the
        // Cancel button would.
        cancellation.Dispose(); cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        busy = true; retry.Visible = false; explanation.Clear(); status.ForeColor = UiTheme.Ink;
        progress.Style = ProgressBarStyle.Marquee;
        try
        {
            // The Progress is created on the UI thread, so its messages arrive there. Late
            // messages are dropped once the form is disposed or the attempt has ended.
            Connection = await connect(new Progress<string>(message => { if (!IsDisposed && busy) status.Text = message; }), ChooseAccountAsync, cancellation.Token);
            // busy is cleared before Close so that FormClosing does not veto this close.
            busy = false; DialogResult = DialogResult.OK; Close();
        }
        catch (OperationCanceledException)
        {
            busy = false; DialogResult = DialogResult.Cancel; Close();
        }
        catch (Exception exception)
        {
            // The error message goes into the explanation box and the retry button appears. The
            // dialog stays open.
            status.Text = "暂时未能连接"; status.ForeColor = UiTheme.Error; explanation.Text = exception.Message;
            progress.Style = ProgressBarStyle.Blocks; progress.Value = 0; retry.Visible = true;
        }
        finally
        {
            // The picker is hidden on every outcome, including a cancel that came while it was
            // waiting for a choice.
            busy = false; accounts.Visible = confirm.Visible = false;
        }
    }

    /// <summary>
    /// Called back by the connect routine. An empty list makes the SelectedIndex assignment throw,
    /// and that failure flows back into the routine.
    /// </summary>
    async Task<CloudflareAccount> ChooseAccountAsync(IReadOnlyList<CloudflareAccount> choices)
    {
        status.Text = "请选择要创建代理的 Cloudflare 账户";
        accounts.Items.Clear(); accounts.Items.AddRange(choices.Cast<object>().ToArray());
        accounts.SelectedIndex = 0; accounts.Visible = confirm.Visible = true;
        progress.Style = ProgressBarStyle.Blocks;
        // Continuations run asynchronously, so the connect routine does not resume inline inside
        // the confirm Click handler.
        accountChoice = new TaskCompletionSource<CloudflareAccount>(TaskCreationOptions.RunContinuationsAsynchronously);
        accounts.Focus();
        // The token lets Cancel or the timeout end the wait with OperationCanceledException even
        // if no account is confirmed.
        var account = await accountChoice.Task.WaitAsync(cancellation.Token);
        accounts.Visible = confirm.Visible = false; progress.Style = ProgressBarStyle.Marquee;
        return account;
    }
}

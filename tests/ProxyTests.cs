/*
 * Checks CloudflareProxySetup and the proxy settings without Cloudflare. A fake Wrangler answers
 * the commands that ConnectAsync runs, a LocalServer plays the Worker for VerifyAsync, and a saved
 * settings file is read back by the new-download form.
 */
using System.Text;

namespace SimpleDownloader;

public class ProxyTests
{
    /// <summary>Stands in for Wrangler and Cloudflare: logged out until "login" runs, then two accounts.</summary>
    private sealed class Wrangler : ICloudflareCommands
    {
        /// <summary>
        /// The first argument of each command, in call order, so a test can check the sequence
        /// ConnectAsync follows.
        /// </summary>
        public readonly List<string> Calls = [];
        /// <summary>
        /// The wrangler.json written before deploy, followed by the deploy arguments, so a test can
        /// find both the account id and the token.
        /// </summary>
        public string Deployed = "";
        /// <summary>
        /// Stays false until "login" runs, so the first whoami reports a logged-out user.
        /// </summary>
        private bool loggedIn;

        public Task PrepareAsync(IProgress<string> progress, CancellationToken cancellationToken) => Task.CompletedTask;

        public Task<CloudflareCommandResult> RunAsync(string directory, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
        {
            Calls.Add(arguments[0]);
            switch (arguments[0])
            {
                case "whoami":
                    return Task.FromResult(new CloudflareCommandResult(0, loggedIn
                        ? """{"loggedIn":true,"accounts":[{"id":"a1","name":"个人"},{"id":"b2","name":"团队"}]}""" : """{"loggedIn":false}""", ""));
                case "login":
                    loggedIn = true;
                    return Task.FromResult(new CloudflareCommandResult(0, "Successfully logged in.", ""));
                default:
                    // Any other command is treated as deploy. Reading wrangler.json here shows
                    // that ConnectAsync wrote it before deploying.
                    Deployed = File.ReadAllText(Path.Combine(directory, "wrangler.json")) + string.Join(" ", arguments);
                    // The output holds a workers.dev address of the kind ConnectAsync's pattern
                    // extracts.
                    return Task.FromResult(new CloudflareCommandResult(0, "Uploaded simple-downloader-proxy\n  https://simple-downloader-proxy.team.workers.dev\n", ""));
            }
        }
    }

    [Fact]
    public async Task ConnectLogsInAsksForTheAccountDeploysAndReturnsTheAddressAndToken()
    {
        Wrangler wrangler = new();
        IReadOnlyList<CloudflareAccount>? offered = null;
        ProxyConnection connection = await new CloudflareProxySetup(Ui.TempFolder(), wrangler).ConnectAsync(
            new Progress<string>(), accounts => Task.FromResult((offered = accounts)[1]), CancellationToken.None);

        // The first whoami finds no login, so login runs and whoami is asked again. With two
        // accounts, chooseAccount picks one before the deploy.
        Assert.Equal(["whoami", "login", "whoami", "deploy"], wrangler.Calls);
        Assert.Equal(["个人", "团队"], offered!.Select(account => account.Name));
        // The chooser returned the second account, so its id, b2, must be the one that reaches
        // wrangler.json.
        Assert.Contains("\"account_id\":\"b2\"", wrangler.Deployed);
        Assert.Equal("https://simple-downloader-proxy.team.workers.dev", connection.Url);
        // ConnectAsync makes 40 characters, each from '!' to '~'. The test accepts any length from
        // 32 up.
        Assert.True(connection.Token.Length >= 32 && connection.Token.All(c => c is >= '!' and <= '~'));
        // The token travels as the last deploy argument, just after "PROXY_TOKEN:".
        Assert.EndsWith("PROXY_TOKEN:" + connection.Token, wrangler.Deployed);
    }

    [Fact]
    public async Task VerifyAcceptsOnlyTheWorkersAnswerToTheRightToken()
    {
        // Either a refusal that carries the greeting or another site's plain answer is no proof.
        LocalServer worker = new(request => request.Headers["Authorization"] switch
        {
            "Bearer right-token" => (200, CloudflareProxySetup.Greeting),
            "Bearer refused-token" => (401, CloudflareProxySetup.Greeting),
            _ => (200, "Welcome")
        });
        Assert.True(await CloudflareProxySetup.VerifyAsync(new(worker.Url, "right-token"), CancellationToken.None));
        // The 401 answer carries the greeting, but VerifyAsync also needs a success status.
        Assert.False(await CloudflareProxySetup.VerifyAsync(new(worker.Url, "refused-token"), CancellationToken.None));
        // An unknown token gets 200 with "Welcome", which is not the greeting.
        Assert.False(await CloudflareProxySetup.VerifyAsync(new(worker.Url, "other-token"), CancellationToken.None));
        worker.Dispose();
        // With the server gone the request fails, and VerifyAsync must turn that failure into
        // false rather than throw.
        Assert.False(await CloudflareProxySetup.VerifyAsync(new(worker.Url, "right-token"), CancellationToken.None));
    }

    [Fact]
    public void SavedProxySettingsComeBackInTheNewDownloadForm() => Ui.Run(() =>
    {
        string folder = Ui.TempFolder(), settings = Path.Combine(folder, "proxy.json");
        ProxySettingsStore.Save(settings, "https://proxy.example.workers.dev", "Secret-Token-7");
        string saved = File.ReadAllText(settings);
        // The stored file must hold the token neither as plain text nor as plain Base64 of its
        // UTF-8 bytes.
        Assert.DoesNotContain("Secret-Token-7", saved);
        Assert.DoesNotContain(Convert.ToBase64String(Encoding.UTF8.GetBytes("Secret-Token-7")), saved);

        using NewDownloadForm form = Ui.Open(new NewDownloadForm(folder, _ => { }, settings));
        // A saved setting turns the proxy on when the form opens and fills both boxes, with the
        // token read back in full.
        Assert.True(Ui.Find<CheckBox>(form).Checked);
        Assert.Equal("https://proxy.example.workers.dev", Ui.Box(form, "代理地址").Text);
        Assert.Equal("Secret-Token-7", Ui.Box(form, "访问口令").Text);
    });
}

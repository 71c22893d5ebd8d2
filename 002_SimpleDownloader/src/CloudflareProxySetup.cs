using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SimpleDownloader;

/// <summary>
/// Sets up the user's own download proxy: a small Cloudflare Worker, deployed with Wrangler through
/// ICloudflareCommands, that answers only requests carrying its random access token.
/// </summary>
internal sealed class CloudflareProxySetup
{
    /// <summary>The Worker's answer to an authorised request for its root, which VerifyAsync looks for.</summary>
    internal const string Greeting = "SimpleDownloader proxy ready";

    /// <summary>
    /// The Worker: "/download?url=..." fetches that http(s) address and streams it back, passing
    /// Range through so the engine can resume and split the file.
    /// </summary>
    private const string WorkerScript = """
        export default {
          async fetch(request, env) {
            if (request.headers.get("Authorization") !== "Bearer " + env.PROXY_TOKEN)
              return new Response("Unauthorized", { status: 401 });
            const address = new URL(request.url);
            if (address.pathname !== "/download") return new Response("GREETING");
            const target = address.searchParams.get("url") || "";
            if (!/^https?:\/\//i.test(target)) return new Response("Bad url", { status: 400 });
            const headers = new Headers();
            const range = request.headers.get("Range");
            if (range) headers.set("Range", range);
            const answer = await fetch(target, { headers, redirect: "follow" });
            return new Response(answer.body, { status: answer.status, headers: answer.headers });
          }
        };
        """;

    private readonly ICloudflareCommands commands;
    private readonly string root;

    public CloudflareProxySetup()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SimpleDownloader", "Cloudflare")) {
    }

    internal CloudflareProxySetup(string directory, ICloudflareCommands? tools = null) {
        root = directory;
        commands = tools ?? new CloudflareCommands(directory);
    }

    public async Task<ProxyConnection> ConnectAsync(IProgress<string> progress,
        Func<IReadOnlyList<CloudflareAccount>, Task<CloudflareAccount>> chooseAccount, CancellationToken cancellationToken) {
        await commands.PrepareAsync(progress, cancellationToken);
        var deployment = Path.Combine(root, "worker");
        Directory.CreateDirectory(deployment);
        File.WriteAllText(Path.Combine(deployment, "worker.js"), WorkerScript.Replace("GREETING", Greeting));

        progress.Report("正在检查 Cloudflare 登录状态…");
        var accounts = await AccountsAsync(deployment, cancellationToken);
        if (accounts is null) {
            progress.Report("请在打开的浏览器中登录 Cloudflare 并授权…");
            var login = await commands.RunAsync(deployment, ["login"], cancellationToken);
            if (login.ExitCode != 0) throw new InvalidOperationException("Cloudflare 登录未完成，请重试。" + Detail(login));
            accounts = await AccountsAsync(deployment, cancellationToken)
                ?? throw new InvalidOperationException("Cloudflare 登录未完成，请重试。");
        }
        var account = accounts.Count switch {
            0 => throw new InvalidOperationException("这个 Cloudflare 登录下没有可用的账户。"),
            1 => accounts[0],
            _ => await chooseAccount(accounts)
        };

        progress.Report("正在创建专用代理…");
        // The token is printable ASCII without spaces, as the download form requires. It reaches
        // the Worker as a variable on the command line, because the connector's stdin is closed.
        var token = new string(Enumerable.Range(0, 40).Select(_ => (char)RandomNumberGenerator.GetInt32('!', '~' + 1)).ToArray());
        File.WriteAllText(Path.Combine(deployment, "wrangler.json"), JsonSerializer.Serialize(new Dictionary<string, object> {
            ["name"] = "simple-downloader-proxy",
            ["main"] = "worker.js",
            ["compatibility_date"] = "2025-01-01",
            ["account_id"] = account.Id,
            ["workers_dev"] = true
        }));
        var deploy = await commands.RunAsync(deployment, ["deploy", "--var", "PROXY_TOKEN:" + token], cancellationToken);
        if (deploy.ExitCode != 0) throw new InvalidOperationException("代理部署失败。" + Detail(deploy));
        var address = Regex.Match(deploy.Output, @"https://[A-Za-z0-9.-]+\.workers\.dev\b");
        if (!address.Success) throw new InvalidOperationException("代理已部署，但未能读取 workers.dev 地址，请在 Cloudflare 控制台查看。");

        progress.Report("正在检查代理是否可用…");
        ProxyConnection connection = new(address.Value, token);
        return connection with { Verified = await VerifyAsync(connection, cancellationToken) };
    }

    /// <summary>
    /// True only when the Worker answers an authorised request with its greeting; a refusal, another
    /// answer or a network failure gives false. Cancellation still throws.
    /// </summary>
    public static async Task<bool> VerifyAsync(ProxyConnection connection, CancellationToken cancellationToken) {
        using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(15) };
        using HttpRequestMessage request = new(HttpMethod.Get, connection.Url);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + connection.Token);
        try {
            using var response = await client.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode && (await response.Content.ReadAsStringAsync()).Trim() == Greeting;
        } catch (Exception e) when (e is HttpRequestException or IOException
            || e is OperationCanceledException && !cancellationToken.IsCancellationRequested) {
            return false;
        }
    }

    /// <summary>The accounts of the logged-in user from whoami's JSON, or null when logged out.</summary>
    private async Task<IReadOnlyList<CloudflareAccount>?> AccountsAsync(string deployment, CancellationToken cancellationToken) {
        var result = await commands.RunAsync(deployment, ["whoami", "--json"], cancellationToken);
        try {
            using var document = JsonDocument.Parse(result.Output);
            var whoami = document.RootElement;
            if (!whoami.TryGetProperty("loggedIn", out var loggedIn) || !loggedIn.GetBoolean()) return null;
            return whoami.GetProperty("accounts").EnumerateArray()
                .Select(a => new CloudflareAccount(a.GetProperty("id").GetString()!, a.GetProperty("name").GetString()!)).ToArray();
        } catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) {
            throw new InvalidOperationException("无法读取 Cloudflare 账户信息。" + Detail(result));
        }
    }

    private static string Detail(CloudflareCommandResult result) =>
        (result.Error.Trim() is { Length: > 0 } error ? "\n" + error : "");
}

/*
 * Finds or downloads a Node.js runtime and installs a pinned Wrangler package into a per-version
 * workspace under the root's tools folder. It then runs Wrangler subcommands as child processes.
 * PrepareAsync must finish before RunAsync, because it sets the node and entry fields that
 * RunAsync checks and uses. RunAsync adjusts the argument list per subcommand around a named auth
 * profile and passes it to ExecuteAsync. ExecuteAsync captures the output and exit code, and kills
 * the process tree on cancellation.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace SimpleDownloader;

/// <summary>Runs the bundled official Cloudflare connector without terminal access.</summary>
internal sealed class CloudflareCommands : ICloudflareCommands
{
    /// <summary>
    /// Names the workspace folder and is the marker file's content, so changing it installs into a
    /// fresh folder instead of reusing the old one.
    /// </summary>
    internal const string WranglerVersion = "4.156.1";
    private const string NodeVersion = "24.16.0";
    /// <summary>
    /// Compared against Convert.ToHexString output, which is uppercase, so this must stay uppercase
    /// and match the archive for NodeVersion.
    /// </summary>
    private const string NodeArchiveHash = "EDACA9BD58EC8E92037DAC4E877D52F6B8F430B81C18B57E264B4E2FB111CD56";
    private readonly string root;
    /// <summary>
    /// Empty until PrepareAsync picks or extracts a runtime; RunAsync treats empty as not ready.
    /// </summary>
    private string node = "";
    private string entry = "";

    public CloudflareCommands(string rootDirectory) => root = rootDirectory;

    /// <summary>Downloads verified Node.js and the pinned Wrangler package into
    /// the root directory a single time.</summary>
    public async Task PrepareAsync(IProgress<string> progress, CancellationToken cancellationToken)
    {
        progress.Report("正在准备 Cloudflare 连接组件，首次使用可能需要几分钟…");
        var tools = Path.Combine(root, "tools");
        Directory.CreateDirectory(tools);

        // Search order is the locally extracted copy, then Program Files\nodejs, then each PATH
        // entry with surrounding quotes stripped and empty entries dropped.
        var paths = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator)
            .Select(p => p.Trim('"')).Where(p => p.Length > 0).Prepend(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs")).Prepend(Path.Combine(tools,
            $"node-v{NodeVersion}-win-x64"));
        var npm = "";
        foreach (var directory in paths)
        {
            var executable = Path.Combine(directory, "node.exe");
            var cli = Path.Combine(directory, "node_modules", "npm", "bin", "npm-cli.js");
            // A directory counts only if it has both node.exe and the bundled npm-cli.js, since
            // npm is later run through that same node.
            if (!File.Exists(executable) || !File.Exists(cli))
                continue;
            var probe = await ExecuteAsync(executable, ["--version"], tools, cancellationToken);
            // For output "v24.16.0\n", trimming gives 24.16.0, which is at least 22.12 and is
            // accepted. For "v20.11.1" the check fails and the search moves on.
            if (probe.ExitCode == 0 && Version.TryParse(
                probe.Output.Trim().TrimStart('v'), out var version)
                && version >= new Version(22, 12))
            {
                node = executable;
                npm = cli;
                break;
            }
        }
        if (node.Length == 0)
        {
            progress.Report("正在下载连接所需组件，无需手动安装 Node.js…");
            var archive = $"node-v{NodeVersion}-win-x64.zip";
            // The random name keeps the download apart from leftovers, and the finally block
            // deletes it even when the hash check throws.
            var temporary = Path.Combine(tools, Guid.NewGuid().ToString("N") + ".zip");
            using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            try
            {
                // ResponseHeadersRead lets the body stream to disk instead of being buffered in
                // memory first.
                using var response = await client.GetAsync(
                    $"https://nodejs.org/dist/v{NodeVersion}/{archive}",
                    HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                // The write stream is closed by this using block before the file is reopened for
                // hashing.
                using (var output = File.Create(temporary))
                    await response.Content.CopyToAsync(output, cancellationToken);
                using (var verify = File.OpenRead(temporary))
                {
                    var digest = Convert.ToHexString(
                        await SHA256.HashDataAsync(verify, cancellationToken));
                    if (digest != NodeArchiveHash)
                        throw new InvalidDataException("连接组件校验失败，请重试。");
                }
                // Overwrite is on so files from an earlier partial extraction are replaced.
                await Task.Run(() => ZipFile.ExtractToDirectory(temporary, tools, true),
                    cancellationToken);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            // These paths assume the archive's top folder has the archive's name without .zip.
            var extractedDirectory = Path.Combine(tools,
                Path.GetFileNameWithoutExtension(archive));
            node = Path.Combine(extractedDirectory, "node.exe");
            npm = Path.Combine(extractedDirectory, "node_modules", "npm",
                "bin", "npm-cli.js");
        }

        var workspace = Path.Combine(tools, "wrangler-" + WranglerVersion);
        entry = Path.Combine(workspace, "node_modules", "wrangler", "bin", "wrangler.js");
        // The marker is written only after a successful install, so an interrupted install is
        // redone on the next call.
        var marker = Path.Combine(workspace, "ready");
        if (!File.Exists(entry) || !File.Exists(marker))
        {
            Directory.CreateDirectory(workspace);
            progress.Report("正在安装 Cloudflare 官方连接组件…");
            // npm runs as a script under the chosen node, and --prefix places wrangler under
            // workspace\node_modules, where entry points.
            var result = await ExecuteAsync(node,
                [npm, "install", "--prefix", workspace, "--no-audit", "--no-fund", "--registry=https://registry.npmjs.org", "wrangler@" + WranglerVersion],
                workspace, cancellationToken);
            if (result.ExitCode != 0 || !File.Exists(entry))
                throw new InvalidOperationException("Cloudflare 连接组件下载失败，请检查网络后重试。");
            await File.WriteAllTextAsync(marker, WranglerVersion, cancellationToken);
        }
    }

    /// <summary>Runs one subcommand inside the user's deployment directory.
    /// Every value reaches the process as a discrete argument.</summary>
    public async Task<CloudflareCommandResult> RunAsync(string directory,
        IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        if (node.Length == 0 || entry.Length == 0)
            throw new InvalidOperationException("连接组件尚未就绪。");
        // An empty argument list throws here. For whoami the profile is activated first; if that
        // fails, a synthetic not-logged-in JSON with exit code 1 is returned without running
        // whoami.
        if (arguments[0] == "whoami" && !arguments.Contains("--help"))
        {
            var active = await ExecuteAsync(node,
                [entry, "auth", "activate", "simple-downloader", root],
                directory, cancellationToken);
            if (active.ExitCode != 0)
                return new CloudflareCommandResult(1, "{\"loggedIn\":false}", "");
        }
        // Arguments after "login" are appended to auth create, and login=true leaves CI blank for
        // this run only.
        if (arguments[0] == "login")
            return await ExecuteAsync(node,
                [entry, "auth", "create", "simple-downloader",
                    .. arguments.Skip(1)], directory, cancellationToken, true);
        // Only deploy gets the profile. For example, ["deploy","--dry-run"] becomes
        // [entry,"--profile","simple-downloader","deploy","--dry-run"].
        string[] profile = arguments[0] == "deploy"
            ? [entry, "--profile", "simple-downloader"] : [entry];
        return await ExecuteAsync(node, [.. profile, .. arguments],
            directory, cancellationToken);
    }

    internal static async Task<CloudflareCommandResult> ExecuteAsync(string executable,
        IReadOnlyList<string> arguments, string directory, CancellationToken cancellationToken,
        bool login = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            RedirectStandardError = true, StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // ArgumentList passes each value separately, so no quoting or escaping is built by hand.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // Putting the executable's folder first means anything the child starts via PATH finds
        // this same node.
        start.Environment["PATH"] = Path.GetDirectoryName(executable) + Path.PathSeparator +
            start.Environment["PATH"];
        // Every run except login gets CI=true; login gets an empty value.
        start.Environment["CI"] = login ? "" : "true";
        start.Environment["NO_COLOR"] = "1";
        start.Environment["WRANGLER_SEND_METRICS"] = "false";
        start.Environment["npm_config_update_notifier"] = "false";

        using var child = Process.Start(start) ??
            throw new InvalidOperationException("无法启动 Cloudflare 连接组件。");
        // Closing stdin makes any prompt read end-of-input instead of waiting forever.
        child.StandardInput.Close();
        // Both streams are read concurrently before waiting, so a full pipe buffer cannot stall
        // the child.
        var output = child.StandardOutput.ReadToEndAsync();
        var errors = child.StandardError.ReadToEndAsync();
        try
        {
            await child.WaitForExitAsync(cancellationToken);
            return new CloudflareCommandResult(child.ExitCode, await output, await errors);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole tree is killed and waited on without the token, and the
            // readers are drained before the exception is rethrown.
            if (!child.HasExited) child.Kill(entireProcessTree: true);
            await child.WaitForExitAsync();
            await Task.WhenAll(output, errors);
            throw;
        }
    }
}

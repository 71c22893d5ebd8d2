using System.Net.Http;
using System.Text.Json;

namespace SimpleDownloader;

internal sealed record AppRelease(Version Version, DateTime Date, IReadOnlyList<string> Notes, Uri DownloadUrl);

internal sealed record UpdateResult(AppRelease Release, bool IsNewer);

/// <summary>
/// Reads the latest release from the official site's feed and compares its version with this
/// build's. The environment variable SIMPLEDOWNLOADER_UPDATE_FEED points the check at another feed.
/// </summary>
internal sealed class UpdateClient
{
    public static Version CurrentVersion { get; } = new(typeof(UpdateClient).Assembly.GetName().Version!.ToString(3));

    private readonly Uri feed = new(Environment.GetEnvironmentVariable("SIMPLEDOWNLOADER_UPDATE_FEED") is { Length: > 0 } setting
        ? setting : "https://app-download.example/simple-downloader/latest.json");

    public async Task<UpdateResult> CheckAsync(CancellationToken cancellationToken)
    {
        using HttpClient client = new() { Timeout = TimeSpan.FromSeconds(20) };
        using HttpResponseMessage response = await client.GetAsync(feed, cancellationToken);
        response.EnsureSuccessStatusCode();
        string json = await response.Content.ReadAsStringAsync();
        AppRelease release;
        try
        {
            // A missing field throws KeyNotFoundException and a field of the wrong kind
            // InvalidOperationException; both, like a bad version, date or link, mean bad data.
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            release = new(Version.Parse(root.GetProperty("version").GetString()!),
                root.GetProperty("date").GetDateTime(),
                root.GetProperty("notes").EnumerateArray().Select(note => note.GetString() ?? throw new FormatException()).ToArray(),
                new Uri(root.GetProperty("downloadUrl").GetString()!, UriKind.Absolute));
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("官网更新信息格式无效。", e);
        }
        // The link is opened through the shell, so only a web address is accepted.
        if (release.DownloadUrl.Scheme != "https") throw new InvalidDataException("官网更新信息中的下载地址无效。");
        return new(release, release.Version > CurrentVersion);
    }
}

namespace SimpleDownloader;

public class UpdateTests
{
    private static string Release(string version) =>
        $$"""{"version":"{{version}}","date":"2026-12-01","notes":["更快的下载","修复问题"],"downloadUrl":"https://app-download.example/setup.exe"}""";

    [Fact]
    public async Task UpdateClientTellsANewerReleaseAnEqualOneAndBadData()
    {
        string feed = "";
        using LocalServer server = new(_ => (200, feed));
        Environment.SetEnvironmentVariable("SIMPLEDOWNLOADER_UPDATE_FEED", server.Url + "latest.json");
        try
        {
            feed = Release("99.1.0");
            UpdateResult newer = await new UpdateClient().CheckAsync(CancellationToken.None);
            Assert.True(newer.IsNewer);
            Assert.Equal(new AppRelease(new Version(99, 1, 0), new DateTime(2026, 12, 1), newer.Release.Notes, new Uri("https://app-download.example/setup.exe")), newer.Release);
            Assert.Equal(["更快的下载", "修复问题"], newer.Release.Notes);

            feed = Release(UpdateClient.CurrentVersion.ToString());
            Assert.False((await new UpdateClient().CheckAsync(CancellationToken.None)).IsNewer);

            feed = """{"version":"99.1.0","date":"2026-12-01","notes":[]}""";
            await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateClient().CheckAsync(CancellationToken.None));
            feed = "<html>maintenance</html>";
            await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateClient().CheckAsync(CancellationToken.None));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SIMPLEDOWNLOADER_UPDATE_FEED", null);
        }
    }

    [Fact]
    public void UpdateFormShowsANewerReleaseWithItsDownloadButton() => Ui.Run(() =>
    {
        AppRelease release = new(new Version(99, 1, 0), new DateTime(2026, 12, 1), ["更快的下载"], new Uri("https://app-download.example/setup.exe"));
        Uri? opened = null;
        using UpdateForm form = Ui.Open(new UpdateForm(_ => Task.FromResult(new UpdateResult(release, true)), uri => opened = uri));
        Ui.Pump(() => Ui.Labels(form).Contains("发现新版本  v99.1.0"));
        Button download = Ui.Button(form, "在浏览器中下载");
        Assert.True(download.Visible);
        Assert.Equal("更快的下载", Ui.Find<TextBox>(form).Text);

        download.PerformClick();
        Assert.Equal(release.DownloadUrl, opened);
    });
}

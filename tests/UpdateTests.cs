/*
 * Tests the update check against a LocalServer whose address reaches the program through the
 * SIMPLEDOWNLOADER_UPDATE_FEED environment variable. The server calls the body function on every
 * request. A test can therefore change the captured feed text between checks and watch UpdateForm
 * or UpdateClient react.
 */
namespace SimpleDownloader;

public class UpdateTests
{
    /// <summary>
    /// Builds the feed JSON with version, date, notes and download link.
    /// </summary>
    private static string Release(string version, string link = "https://app-download.example/setup.exe") =>
        $$"""{"version":"{{version}}","date":"2026-12-01","notes":["更快的下载","修复问题"],"downloadUrl":"{{link}}"}""";

    private static LocalServer Feed(Func<string> body)
    {
        LocalServer server = new(_ => (200, body()));
        Environment.SetEnvironmentVariable("SIMPLEDOWNLOADER_UPDATE_FEED", server.Url + "latest.json");
        return server;
    }

    [Fact]
    public void UpdateFormTellsANewerReleaseAnEqualOneAndAFeedItRefuses() => Ui.Run(() =>
    {
        // 99.1.0 is taken to be newer than the running version.
        string feed = Release("99.1.0");
        using LocalServer server = Feed(() => feed);
        // The form opens links through this callback, so the test captures the address and no
        // browser starts.
        Uri? opened = null;
        using UpdateForm form = Ui.Open(new UpdateForm(openBrowser: uri => opened = uri));
        Ui.Pump(() => Ui.Labels(form).Contains("发现新版本  v99.1.0"));
        Assert.Contains(Ui.Labels(form), text => text.StartsWith("发布于 2026-12-01"));
        Assert.Contains("修复问题", Ui.Find<TextBox>(form).Text);
        Button download = Ui.Button(form, "在浏览器中下载");
        download.PerformClick();
        Assert.Equal(new Uri("https://app-download.example/setup.exe"), opened);

        // A feed carrying the running version shows the up-to-date label and hides the download
        // button.
        feed = Release(UpdateClient.CurrentVersion.ToString());
        Ui.Button(form, "重新检查").PerformClick();
        Ui.Pump(() => Ui.Labels(form).Contains("已是最新版本"));
        Assert.False(download.Visible);

        // The link is opened through the shell, so a feed with a plain http link is bad data.
        feed = Release("99.1.0", "http://app-download.example/setup.exe");
        Ui.Button(form, "重新检查").PerformClick();
        Ui.Pump(() => Ui.Labels(form).Contains("官网更新信息暂时不可用，请稍后重试。"));
        Assert.False(download.Visible);
    });

    [Fact]
    public async Task UpdateClientRefusesAFeedWithAMissingFieldOrNoJson()
    {
        // This feed lacks downloadUrl, and the next one is not JSON at all; both must throw
        // InvalidDataException.
        string feed = """{"version":"99.1.0","date":"2026-12-01","notes":[]}""";
        using LocalServer server = Feed(() => feed);
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateClient().CheckAsync(CancellationToken.None));
        feed = "<html>maintenance</html>";
        await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateClient().CheckAsync(CancellationToken.None));
    }
}

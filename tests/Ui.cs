namespace SimpleDownloader;

/// <summary>Helpers the tests share: forms shown and pumped as the program shows them, and test data.</summary>
internal static class Ui
{
    public static readonly Func<ThunderRequest, IProgress<ThunderProgress>, CancellationToken, Task> NeverEnding =
        (_, _, token) => Task.Delay(Timeout.Infinite, token);

    public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static DownloadItem Item(string source, string folder, string token = "") => new()
    {
        Name = Path.GetFileName(source),
        Request = new ThunderRequest(source, folder, "", 0, Path.GetFileName(source), token.Length > 0 ? "https://proxy.example" : "", token, "")
    };

    public static T Open<T>(T form) where T : Form
    {
        form.Show();
        Pump();
        return form;
    }

    /// <summary>Runs the message loop until the condition holds, as the program's own loop would.</summary>
    public static void Pump(Func<bool>? until = null)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        do { Application.DoEvents(); Thread.Sleep(20); } while (until?.Invoke() == false && DateTime.Now < end);
        if (until?.Invoke() == false) throw new TimeoutException();
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static T Find<T>(Control root) where T : Control => All(root).OfType<T>().First();

    public static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    public static IEnumerable<string> Labels(Control root) => All(root).OfType<Label>().Select(label => label.Text);
}

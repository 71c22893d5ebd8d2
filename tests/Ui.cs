using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;

// Windows Forms under Mono wants one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleDownloader;

/// <summary>Helpers the tests share: windows shown and pumped as the program runs them, and test data.</summary>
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

    private static readonly BlockingCollection<Action> Work = [];

    static Ui()
    {
        Thread thread = new(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Action job in Work.GetConsumingEnumerable()) job();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>
    /// Runs a test on the one UI thread, where windows and queue work go through the message loop
    /// as in the program (Mono's Windows Forms posts to the thread that first made a control).
    /// </summary>
    public static void Run(Action test)
    {
        ExceptionDispatchInfo? failure = null;
        using ManualResetEventSlim finished = new();
        Work.Add(() =>
        {
            try { test(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            finally { finished.Set(); }
        });
        finished.Wait();
        failure?.Throw();
    }

    public static T Open<T>(T form) where T : Form
    {
        form.Show();
        Pump();
        return form;
    }

    /// <summary>Runs the message loop until the condition holds, as the program's own loop would.</summary>
    public static void Pump(Func<bool>? until = null)
    {
        DateTime end = DateTime.Now.AddSeconds(20);
        do { Application.DoEvents(); Thread.Sleep(20); } while (until?.Invoke() == false && DateTime.Now < end);
        if (until?.Invoke() == false) throw new TimeoutException();
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    public static T Find<T>(Control root) where T : Control => All(root).OfType<T>().First();

    public static TextBox Box(Control root, string name) => All(root).OfType<TextBox>().First(b => b.AccessibleName == name);

    public static Button Button(Control root, string text) => All(root).OfType<Button>().First(b => b.Text == text);

    public static IEnumerable<string> Labels(Control root) => All(root).OfType<Label>().Select(label => label.Text);
}

/// <summary>An HTTP server on this machine's loopback that answers each request through a function.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new();

    public LocalServer(Func<HttpListenerRequest, (int Status, string Body)> answer)
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                (context.Response.StatusCode, string body) = answer(context.Request);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    public void Dispose() => listener.Close();
}

/*
 * Starts the test assembly's own program with the --thunder-worker argument and sends one JSON
 * request line on standard input. It then reads the exit code, the progress lines on standard
 * output (each a JSON ThunderProgress) and the error text.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SimpleDownloader;

public class WorkerTests
{
    /// <summary>Runs the program's worker command with one request line, as ThunderDownload does.</summary>
    private static (int ExitCode, string Output, string Error) Worker(string request)
    {
        // Mono runs a managed .exe that Process.Start is given; Windows runs it directly.
        ProcessStartInfo start = new(typeof(ThunderDownload).Assembly.Location, "--thunder-worker")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using Process worker = Process.Start(start)!;
        worker.StandardInput.WriteLine(request);
        // Closing input tells the worker that no further lines will come.
        worker.StandardInput.Close();
        string output = worker.StandardOutput.ReadToEnd(), error = worker.StandardError.ReadToEnd();
        // Allows the worker 30 seconds to exit once its output has been read.
        Assert.True(worker.WaitForExit(30000));
        return (worker.ExitCode, output, error);
    }

    [Fact]
    public void TheWorkerCommandReportsProgressAndEndsWithItsReason()
    {
        ThunderRequest request = new("http://example.test/a.zip", Ui.TempFolder(), "", 0, "a.zip", "", "", "0123456789ab");
        (int exitCode, string output, string error) = Worker(JsonSerializer.Serialize(request));
        // In the test environment the worker reports its first stage and then exits with code 1
        // and an error starting with the expected text.
        Assert.Equal(1, exitCode);
        Assert.Equal("初始化迅雷引擎", JsonSerializer.Deserialize<ThunderProgress>(output.Split('\n')[0])!.Stage);
        Assert.StartsWith("缺少迅雷运行库", error);

        (exitCode, output, error) = Worker(JsonSerializer.Serialize(request with { EngineId = "../../escape" }));
        // An engine id with path steps is refused before any progress is written.
        Assert.Equal((1, "", "任务标识无效。"), (exitCode, output, error.Trim()));
        (exitCode, output, error) = Worker("{ this is not a request }");
        // A line that isn't a request gives exit code 1, no progress and some error text.
        Assert.Equal((1, ""), (exitCode, output));
        Assert.NotEqual("", error);
    }
}

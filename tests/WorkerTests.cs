using System.Diagnostics;

namespace SimpleDownloader;

public class WorkerTests
{
    [Fact]
    public void TheWorkerCommandRefusesAMalformedRequestWithItsReason()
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
        worker.StandardInput.WriteLine("{ this is not a request }");
        worker.StandardInput.Close();
        string output = worker.StandardOutput.ReadToEnd(), error = worker.StandardError.ReadToEnd();
        Assert.True(worker.WaitForExit(30000));

        Assert.Equal(1, worker.ExitCode);
        Assert.Equal("", output);
        Assert.Contains("invalid", error);
    }
}

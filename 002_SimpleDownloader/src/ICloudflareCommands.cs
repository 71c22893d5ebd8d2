/*
 * Declares the contract for an external command tool: PrepareAsync readies it while reporting text
 * progress, and RunAsync runs it with arguments in a working directory.
 */

namespace SimpleDownloader;

internal interface ICloudflareCommands
{
    Task PrepareAsync(IProgress<string> progress, CancellationToken cancellationToken);
    Task<CloudflareCommandResult> RunAsync(
        string directory,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken);
}

/*
 * Declares the contract for an external command tool: PrepareAsync readies it while reporting text
 * progress, and RunAsync runs it with arguments in a working directory.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace SimpleDownloader;

internal interface ICloudflareCommands
{
    Task PrepareAsync(IProgress<string> progress, CancellationToken cancellationToken);
    Task<CloudflareCommandResult> RunAsync(
        string directory,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken);
}

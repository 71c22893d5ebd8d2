/*
 * Immutable records for connection results, selectable accounts (shown by Name) and command
 * results.
 */
namespace SimpleDownloader;
sealed record ProxyConnection(string Url, string Token, bool Verified = true);
sealed record CloudflareAccount(string Id, string Name)
{
    public override string ToString() => Name;
}
sealed record CloudflareCommandResult(int ExitCode, string Output, string Error);

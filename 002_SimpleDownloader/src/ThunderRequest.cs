namespace SimpleDownloader;

/// <summary>
/// One download as the app hands it to the worker: one JSON line on the worker's stdin. The app
/// fills CancelEvent, ParentProcessId and EngineId just before it starts the worker.
/// </summary>
internal sealed record ThunderRequest(string Source, string Directory, string CancelEvent, int ParentProcessId,
    string FileName, string ProxyUrl, string ProxyToken, string EngineId);

/// <summary>
/// One progress report: one JSON line on the worker's stdout. P2PBytes and OtherBytes stay null
/// while the engine gives no traffic figures.
/// </summary>
internal sealed record ThunderProgress(string Stage, ulong Downloaded, ulong Total, ulong Speed, uint Peers,
    string? Name = null, bool Completed = false, ulong? P2PBytes = null, ulong? OtherBytes = null, ulong P2PSpeed = 0);

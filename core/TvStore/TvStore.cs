using Apps2Samsung.Certificate;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.TvStore;

public enum TvStoreInstallState
{
    NotInstalled,
    Installed,
    Legacy,
}

public sealed class TvStoreUnreachableException : Exception
{
    public TvStoreUnreachableException(string reason, Exception? inner = null) : base(reason, inner)
    {
        Reason = reason;
    }

    public string Reason { get; }
}

public sealed class TvStoreLogUnavailableException : Exception
{
    public TvStoreLogUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed record TvStoreStatus(string? Version, bool Armed, string? OwnIp);

public enum TvStoreNextStep
{
    Done,
    SetHostPcIp,
    SetOwnIp,
}

public static class TvStorePackage
{
    public static Task<TvStoreInstallState> GetInstallStateAsync(InProcessSdbEngine sdb, string ip, string renamesJson)
        => throw new NotImplementedException("TV-Store: `tvstore --tv <ip>` and `tvstore log`");
}

public sealed class TvStoreClient : IAsyncDisposable
{
    private const string Issue = "TV-Store: `tvstore --tv <ip>` and `tvstore log`";

    public string Version { get; private set; } = string.Empty;

    public string AppId { get; private set; } = string.Empty;

    public static Task<TvStoreClient> AttachAsync(InProcessSdbEngine sdb, string ip, IProgress<string> progress, string renamesJson, CancellationToken ct)
        => throw new NotImplementedException(Issue);

    /// <summary>True when TV-Store answers on the TV's port 8077.</summary>
    public static Task<bool> IsRunningAsync(string ip, CancellationToken ct) => throw new NotImplementedException(Issue);

    /// <summary>Sends a package to TV-Store's upload page, where it waits for Install on the TV.</summary>
    public static Task UploadAsync(string ip, string packagePath, CancellationToken ct) => throw new NotImplementedException(Issue);

    public Task ArmAsync(SigningCertificatePemSet pems, CancellationToken ct) => throw new NotImplementedException(Issue);

    public Task<TvStoreStatus> StatusAsync(CancellationToken ct) => throw new NotImplementedException(Issue);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public static class TvStoreNextSteps
{
    public static TvStoreNextStep For(string? developerIp, string? ownIp)
        => throw new NotImplementedException("TV-Store: `tvstore --tv <ip>` and `tvstore log`");

    public static string MessageKey(TvStoreNextStep step)
        => throw new NotImplementedException("TV-Store: `tvstore --tv <ip>` and `tvstore log`");
}

public static class TvStoreLog
{
    public static string UrlFor(string ip) => $"http://{ip}:8077/log.txt";

    public static Task<string> SaveAsync(string ip, string directory, CancellationToken ct)
        => throw new NotImplementedException("TV-Store: `tvstore --tv <ip>` and `tvstore log`");

    public static Task<string> SaveToFileAsync(string ip, string path, CancellationToken ct)
        => throw new NotImplementedException("TV-Store: `tvstore --tv <ip>` and `tvstore log`");
}

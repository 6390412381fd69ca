namespace Apps2Samsung.Sdb;

/// <summary>What a command on the TV gave: a TV's failed[...] line or a lost connection is non-zero.</summary>
public sealed record SdbCommandResult(int ExitCode, string Output, string? Error);

/// <summary>Talks to each TV's sdbd directly, with no sdb program and no server.</summary>
public sealed class InProcessSdbEngine : IAsyncDisposable
{
    private const string Issue = "TV access over SDB, and the TV stand-in: `uninstall`, `launch`, the TV's side of `installed`";

    /// <summary>Called once when a TV drops the connection at CNXN: another sdb server holds it.</summary>
    public static Action? ClearCompetingSdbServer { get; set; }

    /// <summary>The address every connection leaves from (the TV's sdbd talks only to its Host PC IP).</summary>
    public string? LocalIp { get; set; }

    /// <summary>Runs a shell command on the TV and returns what it printed.</summary>
    public Task<SdbCommandResult> ShellAsync(string ip, string command, CancellationToken ct = default) => throw new NotImplementedException(Issue);

    /// <summary>Copies a file to the TV over sync:.</summary>
    public Task PushAsync(string ip, string localPath, string remotePath, CancellationToken ct = default) => throw new NotImplementedException(Issue);

    /// <summary>The capability: service's key:value lines.</summary>
    public Task<IReadOnlyDictionary<string, string>> CapabilityAsync(string ip, CancellationToken ct = default) => throw new NotImplementedException(Issue);

    /// <summary>The `0 vd_applist` text.</summary>
    public Task<string> AppsAsync(string ip) => throw new NotImplementedException(Issue);

    public Task<SdbCommandResult> LaunchAsync(string ip, string appId) => throw new NotImplementedException(Issue);

    public Task<SdbCommandResult> UninstallAsync(string ip, string appId) => throw new NotImplementedException(Issue);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

public static class SdbEndpoint
{
    public const int DirectPort = 26101;

    /// <summary>TV-Store's relay to the TV's sdbd.</summary>
    public static int RelayPort(string ip) => 26201;
}

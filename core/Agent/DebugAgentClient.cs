using Apps2Samsung.Sdb;

namespace Apps2Samsung.Agent;

public sealed class DebugAgentStagedFile
{
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTimeOffset? Modified { get; init; }
    public bool IsPackage => Name.EndsWith(".wgt", StringComparison.OrdinalIgnoreCase) || Name.EndsWith(".tpk", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The staging folder as the agent lists it.</summary>
public sealed class DebugAgentStaging
{
    public IReadOnlyList<DebugAgentStagedFile> Files { get; init; } = [];
    public IEnumerable<DebugAgentStagedFile> Packages => Files.Where(f => f.IsPackage);
    public long PackageBytes => Packages.Sum(f => f.Size);
    public IReadOnlyList<string> Errors { get; init; } = [];
}

public sealed class DebugAgentClearResult
{
    public IReadOnlyList<DebugAgentStagedFile> Deleted { get; init; } = [];
    public IReadOnlyList<string> Failed { get; init; } = [];
    public long FreedBytes => Deleted.Sum(f => f.Size);
}

/// <summary>The agent could not be put on the TV; Key names the text to show.</summary>
public sealed class DebugAgentInstallException : Exception
{
    public DebugAgentInstallException(string key, string message, Exception? inner = null) : base(message, inner)
    {
        Key = key;
    }

    public string Key { get; }
}

/// <summary>The debug agent on the TV, on its port 8078.</summary>
public sealed class DebugAgentClient : IAsyncDisposable
{
    private const string Issue = "The debug agent: `leftovers`";

    public static readonly Version StagingSince = new(1, 1);
    public static readonly Version StagedDeleteSince = new(1, 2);

    public Version AgentVersion { get; private set; } = new(0, 0);
    public bool SupportsStaging => AgentVersion >= StagingSince;
    public bool SupportsStagedDelete => AgentVersion >= StagedDeleteSince;

    public static Task<DebugAgentClient> AttachCurrentAsync(InProcessSdbEngine sdb, string ip, Func<string, Action<string>, Task<bool>> install,
        Action<string> message, IProgress<string> progress, CancellationToken ct)
        => throw new NotImplementedException(Issue);

    public Task<DebugAgentStaging> ListStagingAsync(CancellationToken ct) => throw new NotImplementedException(Issue);

    public Task DeleteStagedFileAsync(DebugAgentStagedFile file, CancellationToken ct) => throw new NotImplementedException(Issue);

    public Task<DebugAgentClearResult> ClearStagingAsync(CancellationToken ct) => throw new NotImplementedException(Issue);

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

using Apps2Samsung.Models;
using Apps2Samsung.Packaging;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.TvStore;

/// <summary>What of TV-Store the TV has.</summary>
public enum TvStoreInstallState
{
    NotInstalled,
    Installed,
    Legacy,
}

/// <summary>The TV did not list its apps, so whether TV-Store is there cannot be told.</summary>
public sealed class TvStoreUnreachableException : Exception
{
    public TvStoreUnreachableException(string reason, Exception? inner = null) : base(reason, inner)
    {
        Reason = reason;
    }

    /// <summary>Why: the connection error, or the TV's own words instead of an app list.</summary>
    public string Reason { get; }
}

/// <summary>Finds TV-Store among the TV's apps.</summary>
public static class TvStorePackage
{
    /// <summary>TV-Store's package, and the package of the TV-Store that came before it.</summary>
    public const string PackageId = "A2STVStore", LegacyPackageId = "A2SStore001";

    /// <exception cref="TvStoreUnreachableException">the TV did not list its apps.</exception>
    public static async Task<TvStoreInstallState> GetInstallStateAsync(InProcessSdbEngine sdb, string ip, string renamesJson)
        => (await FindAsync(sdb, ip, renamesJson)).State;

    /// <summary>
    /// The state and TV-Store's app id (null when not installed). A TV-Store installed under
    /// another package id (a package-id rename of A2STVStore) counts as installed.
    /// </summary>
    /// <exception cref="TvStoreUnreachableException">the TV did not list its apps.</exception>
    internal static async Task<(TvStoreInstallState State, string? AppId)> FindAsync(InProcessSdbEngine sdb, string ip, string? renamesJson)
    {
        // The reason goes inside the caller's sentence, so without its own full stop.
        string text;
        try { text = await sdb.AppsAsync(ip); }
        catch (InvalidOperationException e) { throw new TvStoreUnreachableException(e.Message.TrimEnd('.'), e); }
        IReadOnlyList<InstalledApp> apps;
        try { apps = TizenInstalledApps.ParseOrThrow(text); }
        catch (InvalidOperationException e)
        {
            // The TV's own words say why; the caller already says that it did not list its apps.
            throw new TvStoreUnreachableException(text.Trim() is { Length: > 0 } words ? words.TrimEnd('.') : "it sent nothing", e);
        }

        var storeIds = PackageIdRenameStore.Read(renamesJson)
            .Where(r => r.OriginalPackageId == PackageId && !string.IsNullOrWhiteSpace(r.NewPackageId))
            .Select(r => r.NewPackageId)
            .Append(PackageId)
            .ToHashSet();
        if (apps.FirstOrDefault(a => storeIds.Contains(PackageOf(a.TizenId))) is { } store)
            return (TvStoreInstallState.Installed, store.TizenId);
        return apps.FirstOrDefault(a => PackageOf(a.TizenId) == LegacyPackageId) is { } legacy
            ? (TvStoreInstallState.Legacy, legacy.TizenId)
            : (TvStoreInstallState.NotInstalled, null);
    }

    /// <summary>A Tizen app id is "&lt;package&gt;.&lt;name&gt;".</summary>
    private static string PackageOf(string appId) => appId.Split('.', 2)[0];
}

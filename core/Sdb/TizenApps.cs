using Apps2Samsung.Models;

namespace Apps2Samsung.Sdb;

public static class TizenInstalledApps
{
    /// <summary>The apps of a `0 vd_applist` answer; text that is no app list throws with the TV's words.</summary>
    public static IReadOnlyList<InstalledApp> ParseOrThrow(string text)
        => throw new NotImplementedException("TV access over SDB, and the TV stand-in: `uninstall`, `launch`, the TV's side of `installed`");
}

public static class TizenDuidReader
{
    public static Task<string> ReadAsync(InProcessSdbEngine sdb, string ip, int attempts, Action<string> progress)
        => throw new NotImplementedException("TV access over SDB, and the TV stand-in: `uninstall`, `launch`, the TV's side of `installed`");
}

public sealed record TizenDeviceInfo(string? Duid, string? TizenVersion);

public static class TizenDeviceInfoService
{
    public static Task<TizenDeviceInfo> GatherAsync(InProcessSdbEngine sdb, string ip, bool allowAutomaticEnable, string? localIp)
        => throw new NotImplementedException("TV access over SDB, and the TV stand-in: `uninstall`, `launch`, the TV's side of `installed`");
}

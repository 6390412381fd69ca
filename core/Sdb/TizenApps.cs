using Apps2Samsung.Models;

namespace Apps2Samsung.Sdb;

/// <summary>Reads the TV's `0 vd_applist` answer.</summary>
public static class TizenInstalledApps
{
    /// <summary>
    /// The apps of a `0 vd_applist` answer: one block of `key = value` lines per app, starting at
    /// app_tizen_id, between dashed lines. Text that is no app list throws with the TV's words.
    /// </summary>
    /// <exception cref="InvalidOperationException">the text is not an app list.</exception>
    public static IReadOnlyList<InstalledApp> ParseOrThrow(string text)
    {
        var apps = new List<InstalledApp>();
        var other = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.All(c => c is '-' or '=')) continue;
            var pair = line.Split('=', 2);
            if (pair.Length < 2)
            {
                other = true;
                continue;
            }
            var (key, value) = (pair[0].Trim(), pair[1].Trim());
            if (key == "app_tizen_id") apps.Add(new InstalledApp { TizenId = value, DisplayName = value });
            else if (apps.Count == 0) other = true;
            else if (key == "app_title" && value.Length > 0) apps[^1].DisplayName = value;
            else if (key == "app_version") apps[^1].Version = value.Length > 0 ? value : null;
            else if (key == "app_install_date") apps[^1].InstallDate = value.Length > 0 ? value : null;
            else if (key == "app_removable") apps[^1].IsRemovable = value is "1" or "true";
        }
        // An empty list is dashes only; anything else without a single app is the TV saying why not.
        if (apps.Count == 0 && (other || text.Trim().Length == 0))
            throw new InvalidOperationException("The TV did not list its apps: " + (text.Trim().Length == 0 ? "it sent nothing" : text.Trim()));
        return apps;
    }
}

/// <summary>Reads the TV's DUID, the id its certificates must name.</summary>
public static class TizenDuidReader
{
    /// <summary>`0 getduid`, tried up to <paramref name="attempts"/> times; each retry is reported.</summary>
    /// <exception cref="InvalidOperationException">no attempt gave a DUID.</exception>
    public static async Task<string> ReadAsync(InProcessSdbEngine sdb, string ip, int attempts, Action<string> progress)
    {
        var reason = string.Empty;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            if (attempt > 1)
            {
                progress($"Reading the DUID again (attempt {attempt} of {attempts})…");
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
            var result = await sdb.ShellAsync(ip, "0 getduid");
            var duid = result.Output.Trim();
            // A DUID is one word; anything else is the TV explaining something.
            if (result.ExitCode == 0 && duid.Length > 0 && !duid.Any(char.IsWhiteSpace)) return duid;
            reason = result.Error ?? (duid.Length > 0 ? duid : "the TV sent no DUID");
        }
        throw new InvalidOperationException(reason);
    }
}

/// <summary>What the TV tells over SDB: its DUID and Tizen version.</summary>
public sealed record TizenDeviceInfo(string? Duid, string? TizenVersion);

public static class TizenDeviceInfoService
{
    /// <summary>
    /// The DUID (`0 getduid`) and Tizen version (capability's platform_version).
    /// <paramref name="allowAutomaticEnable"/> lets it clear a competing sdb server and try once more;
    /// <paramref name="localIp"/>, when given, is the address the connection leaves from.
    /// </summary>
    /// <exception cref="InvalidOperationException">the TV cannot be reached.</exception>
    public static async Task<TizenDeviceInfo> GatherAsync(InProcessSdbEngine sdb, string ip, bool allowAutomaticEnable, string? localIp)
    {
        if (!string.IsNullOrWhiteSpace(localIp)) sdb.LocalIp = localIp;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                var capability = await sdb.CapabilityAsync(ip);
                var duid = await sdb.ShellAsync(ip, "0 getduid");
                return new TizenDeviceInfo(
                    duid.ExitCode == 0 ? duid.Output.Trim() : null,
                    capability.GetValueOrDefault("platform_version"));
            }
            catch (InvalidOperationException) when (attempt == 1 && allowAutomaticEnable && InProcessSdbEngine.ClearCompetingSdbServer is { } clear)
            {
                clear();
            }
        }
    }
}

using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// <c>uninstall &lt;appId&gt; --tv &lt;ip&gt;</c>. Uses the SDB uninstall call and exits non-zero when the TV
/// refuses. After the call the TV's app list is read back, so an app that is still there is reported as
/// refused and a package that has gone exits 0.
/// </summary>
public static class UninstallCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        var id = s.Options.Arguments.FirstOrDefault();
        var ip = s.Options.Tv;
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(ip))
            return s.Out.Fail("usage: apps2samsung-cli uninstall <appId> --tv <ip>   (the app id as `installed` prints it)", Output.Usage);
        s.Out.Progress($"Removing {id} from {ip}…");
        // The exit code alone does not decide the outcome; the app list read back afterwards is
        // the final check.
        var r = await s.Sdb.UninstallAsync(ip, id);
        // A refusal can come back with a non-zero exit code and "failed[132]" in the output;
        // then the app list decides whether the app is still there.
        if (r.ExitCode != 0 && r.Output?.Contains("failed[132]", StringComparison.OrdinalIgnoreCase) != true)
            return s.Out.Fail($"The TV did not remove {id}: {(string.IsNullOrWhiteSpace(r.Error) ? r.Output?.Trim() : r.Error)}");
        s.Out.Progress("Checking the TV's app list…");
        var after = await s.Sdb.AppsAsync(ip);
        // The id comparison ignores case, matching the ids printed by the installed listing; a
        // parse failure throws instead of reporting success.
        if (TizenInstalledApps.ParseOrThrow(after).Any(a => string.Equals(a.TizenId, id, StringComparison.OrdinalIgnoreCase)))
            return s.Out.Fail($"The TV refused to remove {id}: store and preinstalled apps can only be removed from the TV's own Apps settings.");
        return s.Out.Result(new { Ok = true, tv = ip, removed = id }, new[] { $"Removed {id}." });
    }
}

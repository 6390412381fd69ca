/*
 * Launches an installed app on a TV through sdb, succeeding only when the launch exits with code
 * zero.
 */
namespace Apps2Samsung.Cli.Commands;

/// <summary>launch &lt;appId&gt; --tv &lt;ip&gt;: runs an installed app.</summary>
public static class LaunchCommand
{
  /// <summary>Runs the command.</summary>
  public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
  {
    var appId = s.Options.Arguments.FirstOrDefault();
    // The TV comes only from --tv, because the first positional argument is already the app id.
    var ip = s.Options.Tv;

    if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(ip))
    {
      return s.Out.Fail("usage: apps2samsung-cli launch <appId> --tv <ip>", Output.Usage);
    }

    s.Out.Progress($"Launching {appId} on {ip}…");
    var result = await s.Sdb.LaunchAsync(ip, appId);
    // A failed launch reports the error text, or the trimmed output when the error is blank.
    return result.ExitCode == 0
      ? s.Out.Result(new { Launched = true, Tv = ip, AppId = appId, Output = result.Output.Trim() }, [$"Launched {appId}."], Output.Ok, null)
      : s.Out.Fail($"The TV did not launch {appId}: " + (string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error), Output.Failed, null);
  }
}

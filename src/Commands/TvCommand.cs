using Apps2Samsung.Cli.Core;
using Apps2Samsung.Sdb;
using Apps2Samsung.Services;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// `tv IP` - check one address and tell you what it is.
///
/// This is the command that answers "is the TV on and reachable" before anything
/// is installed or signed: one probe, both ports, then a connection over SDB if
/// the debug port is open.
/// </summary>
public static class TvCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        // An address given directly takes precedence over --tv.
        var ip = s.Options.Arguments.FirstOrDefault() ?? s.Options.Tv;
        if (string.IsNullOrWhiteSpace(ip))
            return s.Out.Fail("usage: apps2samsung-cli tv <ip>", Output.Usage);

        s.Out.Progress($"Checking {ip}…");

        var device = await s.Network.ValidateManualTizenAddress(ip, ct);
        if (device is null)
            return s.Out.Fail($"No Samsung TV answers at {ip} (nothing on port 8001 or 26101). Is the TV on and on this network?", Output.Failed);

        var localIp = LocalIp.Of(s);
        // Replaces the probe result with one enriched with developer info; state is built from the
        // enriched device.
        device = await TizenDeveloperInfo.ReadAsync(device, ct);
        var state = TvState.From(device, localIp, LocalIp.All(s));

        string? duid = null, tizen = null;
        if (device.DebugPortOpen)
        {
            s.Out.Progress("Reading the TV over the debug port…");
            try
            {
                // This may turn on the TV's debug access without asking, with the local address
                // passed in for that.
                var info = await TizenDeviceInfoService.GatherAsync(s.Sdb, ip, allowAutomaticEnable: true, localIp: localIp);
                // Blank values become null so the output omits them instead of printing empty
                // lines.
                duid = string.IsNullOrWhiteSpace(info.Duid) ? null : info.Duid;
                tizen = string.IsNullOrWhiteSpace(info.TizenVersion) ? null : info.TizenVersion;
            }
            catch (Exception ex)
            {
                s.Out.Warn("the debug port is open but the TV did not answer properly: " + ex.Message);
            }
        }

        var lines = new List<string> { state.Line() };
        if (tizen is not null) lines.Add("Tizen " + tizen);
        if (duid is not null) lines.Add("DUID " + duid);
        if (state.NotReadyReason is not null) lines.Add(state.NotReadyReason);

        return s.Out.Result(new { ok = true, localIp, tv = state, tizen, duid }, lines, Output.Ok,
            Views.Tvs(new[] { state }, localIp, lines, s.Out.Unicode, tizen, duid));
    }
}

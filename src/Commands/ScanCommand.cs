using Apps2Samsung.Cli.Core;
using Apps2Samsung.Services;

namespace Apps2Samsung.Cli.Commands;

/// <summary>`scan` - every Samsung TV that answers on the network.</summary>
public static class ScanCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        s.Out.Progress("Scanning the network for Samsung TVs…");

        var localIp = LocalIp.Of(s);
        var found = await TizenDeveloperInfo.ScanAsync(s.Network, ct, includeVirtual: s.Options.Virtual);

        // Asked for a scan and found nothing: a VPN, a VM or a container may own
        // the LAN's subnet rather than the real adapter.
        // Probe them all once rather than making the caller guess the flag.
        if (found.Count == 0 && !s.Options.Virtual)
        {
            s.Out.Progress("Nothing found; scanning again with VPN and virtual adapters included…");
            // Only one retry, and only when --virtual was not already given; a second empty result
            // stands.
            found = await TizenDeveloperInfo.ScanAsync(s.Network, ct, includeVirtual: true);
        }
        // Read after the scan so both passes see the same adapter list.
        var localIps = LocalIp.All(s);

        var tvs = found
            .Select(d => TvState.From(d, localIp, localIps))
            .OrderBy(t => t.Ip, StringComparer.Ordinal)
            .ToList();

        var lines = new List<string>();
        if (tvs.Count == 0)
        {
            lines.Add("No Samsung TV found on this network.");
            // Set by the last scan, so after a retry it describes the second pass.
            if (s.Network.LastScanBlockedByOs)
                lines.Add("Every probe was blocked before it left this machine: the OS is denying local network access to this program.");
            lines.Add("A TV must be on, on the same network, and answer on port 8001; `tv <ip>` checks one address directly.");
        }
        foreach (var t in tvs)
        {
            lines.Add(t.Line());
            if (t.NotReadyReason is not null)
                lines.Add("                " + t.NotReadyReason);
        }

        // Exit code 0 even with no TV found: an empty scan is a result, not a failure.
        return s.Out.Result(new { ok = true, localIp, tvs, blockedByOs = s.Network.LastScanBlockedByOs }, lines, Output.Ok,
            Views.Tvs(tvs, localIp, lines, s.Out.Unicode));
    }
}

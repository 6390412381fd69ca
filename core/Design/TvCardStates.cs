using Apps2Samsung.Models;

namespace Apps2Samsung.Design;

/// <summary>What stands between a TV and an install.</summary>
public enum DevModeProblem
{
    Ok,
    Off,
    NeedsChange,
    Reversed,
    RelayOff,
    /// <summary>Developer Mode points at this machine but sdbd does not answer: the TV needs a restart.</summary>
    NotRunning,
}

/// <summary>One TV card's state: the problem, and whether installs go through TV-Store's relay.</summary>
public sealed record TvCardState(DevModeProblem Problem, bool ViaRelay, bool RelayDown);

/// <summary>Decides a TV card's state from what the TV's REST API and ports told.</summary>
public static class TvCardStates
{
    /// <summary>The Host PC IP that routes installs through TV-Store's relay on the TV itself.</summary>
    private const string RelayHost = "127.0.0.1";

    /// <summary>
    /// The state of <paramref name="d"/>, where <paramref name="localIps"/> and <paramref name="localIp"/>
    /// are this machine's addresses. <paramref name="getString"/> is the dialog's text lookup; the state
    /// carries no text, so it is not called.
    /// </summary>
    public static TvCardState ForDevice(NetworkDevice d, IEnumerable<string> localIps, string? localIp, Func<string, string> getString)
    {
        if (d.DeveloperMode != "1") return new(DevModeProblem.Off, false, false);

        var host = d.DeveloperIP?.Trim() ?? string.Empty;
        if (host == RelayHost)
        {
            // The relay was probed only because of this Host PC IP; an error means it is down.
            var down = d.RelayError is not null;
            return new(down ? DevModeProblem.RelayOff : DevModeProblem.Ok, true, down);
        }

        var mine = localIps.Append(localIp).OfType<string>().Select(ip => ip.Trim()).ToHashSet();
        if (mine.Contains(host))
            return new(d.DebugPortOpen ? DevModeProblem.Ok : DevModeProblem.NotRunning, false, false);
        // A common slip on the TV's number pad: this machine's four numbers typed last to first.
        var reversed = string.Join('.', host.Split('.').Reverse());
        return new(mine.Contains(reversed) ? DevModeProblem.Reversed : DevModeProblem.NeedsChange, false, false);
    }
}

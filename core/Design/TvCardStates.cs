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
    NotRunning,
}

public sealed record TvCardState(DevModeProblem Problem, bool ViaRelay, bool RelayDown);

public static class TvCardStates
{
    public static TvCardState ForDevice(NetworkDevice d, IEnumerable<string> localIps, string? localIp, Func<string, string> getString)
        => throw new NotImplementedException("Finding and checking TVs: `scan` and `tv <ip>`");
}

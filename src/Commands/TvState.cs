/*
 * Turns one discovered device into the flat record the CLI prints or serialises. From asks
 * TvCardStates.ForDevice for the problem and route, turns the problem into an instruction for the
 * user, and copies the device fields beside that verdict. Ready is true only when the problem is
 * Ok, and Problem then stays null. Line renders one fixed-width console row from the finished
 * record.
 */
using Apps2Samsung.Design;
using Apps2Samsung.Models;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// What the CLI knows about one TV, decided the same way the dialog decides it: through
/// <see cref="TvCardStates.ForDevice"/>.
/// </summary>
public sealed record TvState(string Ip, string Name, string Model, bool DeveloperMode,
    string? DeveloperIp, bool DebugPortOpen, bool Ready, string? NotReadyReason, string Mac,
    string Route = "direct", bool RelayDown = false, string? Problem = null)
{
    /// <summary>Builds the state of one TV; <paramref name="localIps"/> are the machine's active LAN addresses.</summary>
    public static TvState From(NetworkDevice d, string? localIp,
        IReadOnlyCollection<string>? localIps = null)
    {
        // Without an address list, the single localIp becomes a one-element list. When localIp is
        // null too, an empty array is passed, so ForDevice never receives null.
        var addresses = localIps ?? (localIp == null ? Array.Empty<string>() : new[] { localIp });
        var card = TvCardStates.ForDevice(d, addresses, localIp, key => key);
        var problem = card.Problem;
        var ready = problem == DevModeProblem.Ok;
        var where = localIp == null ? "" : $" ({localIp})";
        // The discard arm takes every problem value not named above and reports it as an install
        // service that is not running yet.
        var reason = problem switch
        {
            DevModeProblem.Ok => null,
            DevModeProblem.Off =>
                $"Developer Mode is off. On the TV: Apps, type 1 2 3 4 5 on the remote, turn Developer mode on, enter this machine's IP{where}, then restart the TV.",
            DevModeProblem.NeedsChange =>
                $"Developer Mode points at {d.DeveloperIP}, not at this machine{where}. Change the Host PC IP on the TV, then restart it.",
            DevModeProblem.Reversed =>
                $"Developer Mode points at {d.DeveloperIP}: that is this machine's IP{where} typed back to front. Correct the Host PC IP on the TV, then restart it.",
            DevModeProblem.RelayOff =>
                $"Host PC IP is 127.0.0.1, so installs go through TV-Store's relay on the TV (port {SdbEndpoint.RelayPort(d.IpAddress)}), and it does not answer. On the TV, open TV-Store, go to Settings and turn on \"Connect from Apps2Samsung\" (TV-Store 0.3.14 or newer).{(string.IsNullOrWhiteSpace(d.RelayError) ? "" : " TV-Store says: " + d.RelayError)}",
            _ =>
                $"Developer Mode looks right but the TV's install service is not running yet. Restart the TV (hold the power button until it shuts down, or unplug it for a minute).",
        };
        // DeveloperMode is true only for the exact string "1". Route is "relay" only when the card
        // reports ViaRelay. Problem holds the enum name, such as "Off", and only when the TV is
        // not ready.
        return new TvState(d.IpAddress, d.DeviceName, d.ModelName,
            string.Equals(d.DeveloperMode, "1", StringComparison.Ordinal), d.DeveloperIP, d.DebugPortOpen,
            ready, reason, d.MacAddress, card.ViaRelay ? "relay" : "direct", card.RelayDown,
            ready ? null : problem.ToString());
    }

    /// <summary>One line a person can read. Wire format is `Problem`, this is just for the console.</summary>
    public string Line()
    {
        // Blank parts are dropped before joining. Model "X" with a blank Name gives "X", and two
        // blanks give "", which leaves the bracket out below.
        var model = string.Join(" ", new[] { Model, Name }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var state = Ready ? "ready" : "not ready";
        var route = Route == "relay" ? (RelayDown ? " (via TV-Store relay, relay off)" : " (via TV-Store relay)") : "";
        var mode = DeveloperMode ? $"developer mode on, host {DeveloperIp ?? "?"}{route}" : "developer mode off";
        return $"{Ip,-15} {state,-9} {mode}{(model.Length > 0 ? $"  [{model}]" : "")}";
    }
}

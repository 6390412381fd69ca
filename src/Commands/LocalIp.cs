namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// The machine's own address: the configured override first, else the address the network service reports.
/// </summary>
internal static class LocalIp
{
    public static string? Of(CliServices s)
    {
        // A configured address always wins over detection, even if no adapter currently has it.
        if (!string.IsNullOrWhiteSpace(s.Config.LocalIp)) return s.Config.LocalIp;
        // Detection failure yields null rather than an error, so callers must handle an unknown
        // address.
        try { return s.Network.GetLocalIPAddress(); }
        catch { return null; }
    }

    /// <summary>
    /// Every active LAN address. A PC can have two adapters on the same TV network, and a TV can
    /// be correctly armed for its other address.
    /// </summary>
    public static IReadOnlyCollection<string> All(CliServices s)
    {
        var ips = new List<string>();
        // Adapter enumeration errors leave the list empty instead of aborting; the configured
        // address can still be added.
        try { ips.AddRange(s.Network.GetRelevantLocalIPs(includeLoopback: false).Select(ip => ip.ToString())); } catch { }
        var cfg = Of(s);
        // Ordinal Contains avoids a duplicate when the override equals a detected address.
        if (cfg != null && !ips.Contains(cfg)) ips.Add(cfg);
        return ips;
    }
}

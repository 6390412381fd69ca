using System.Text.Json;
using Apps2Samsung.Design;
using Apps2Samsung.Models;
using Apps2Samsung.Services;
using Apps2Samsung.Stubs.Tv;

namespace Apps2Samsung.Tests;

/// <summary>`scan` and `tv IP`, on 127.0.0.0/24 only: this machine is UserCustomIP 127.0.0.2.</summary>
public class ScanTests
{
    private static string Data()
    {
        var dir = Cli.DataDir();
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{"UserCustomIP":"127.0.0.2"}""");
        return dir;
    }

    [Fact]
    public async Task ScanListsEveryTvWithItsStateThenNoneAfterTheRetry()
    {
        var dir = Data();
        // A List cannot use await using, so the try/finally below disposes every TV even when an
        // assertion fails.
        var tvs = new List<TvStub>
        {
            await TvStub.StartAsync("--ip", "127.0.0.40"),
            await TvStub.StartAsync("--ip", "127.0.0.41", "--developer-mode", "0"),
            await TvStub.StartAsync("--ip", "127.0.0.42", "--developer-ip", "127.0.0.9"),
            await TvStub.StartAsync("--ip", "127.0.0.43", "--developer-ip", "2.0.0.127"),
            await TvStub.StartAsync("--ip", "127.0.0.44", "--developer-ip", "127.0.0.1", "--relay", "off"),
            await TvStub.StartAsync("--ip", "127.0.0.45", "--developer-ip", "127.0.0.1", "--name", "Bedroom"),
        };
        try
        {
            var text = await Cli.RunAsync("scan", "--data-dir", dir);
            Assert.Equal(0, text.Code);
            Assert.Matches(@"127\.0\.0\.40 +ready +developer mode on, host 127\.0\.0\.2", text.Out);
            Assert.Contains("127.0.0.41      not ready developer mode off", text.Out);
            Assert.Contains("points at 127.0.0.9, not at this machine (127.0.0.2)", text.Out);
            Assert.Contains("2.0.0.127: that is this machine's IP (127.0.0.2) typed back to front", text.Out);
            Assert.Contains("(via TV-Store relay, relay off)", text.Out);
            Assert.Contains("TV-Store says: Connection refused", text.Out);
            Assert.Matches(@"127\.0\.0\.45 +ready .*\(via TV-Store relay\)  \[QE55Q80T Bedroom\]", text.Out);

            var json = await Cli.RunAsync("scan", "--json", "--data-dir", dir);
            // A TV with no "problem" property is entered as "ready", so a single dictionary
            // compares all six results.
            var found = JsonDocument.Parse(json.Out).RootElement.GetProperty("tvs").EnumerateArray()
                .ToDictionary(t => t.GetProperty("ip").GetString()!,
                    t => t.TryGetProperty("problem", out var p) ? p.GetString() : "ready");
            Assert.Equal(new Dictionary<string, string?>
            {
                ["127.0.0.40"] = "ready", ["127.0.0.41"] = "Off", ["127.0.0.42"] = "NeedsChange",
                ["127.0.0.43"] = "Reversed", ["127.0.0.44"] = "RelayOff", ["127.0.0.45"] = "ready",
            }, found);
        }
        finally
        {
            foreach (var tv in tvs) await tv.DisposeAsync();
        }

        // With every TV gone, the scan prints its retry on Err and its empty result on Out, and
        // still exits 0.
        var none = await Cli.RunAsync("scan", "--data-dir", dir);
        Assert.Equal(0, none.Code);
        Assert.Contains("scanning again with VPN and virtual adapters included", none.Err);
        Assert.Contains("No Samsung TV found on this network.", none.Out);
    }

    [Fact]
    public async Task TvShowsReadyOrTheReasonAndFailsWhereNothingAnswers()
    {
        var dir = Data();
        await using var ready = await TvStub.StartAsync("--ip", "127.0.0.46", "--tizen", "7.0");
        await using var off = await TvStub.StartAsync("--ip", "127.0.0.47", "--developer-mode", "0");

        var ok = await Cli.RunAsync("tv", "127.0.0.46", "--data-dir", dir);
        Assert.Equal(0, ok.Code);
        Assert.Matches(@"127\.0\.0\.46 +ready ", ok.Out);
        Assert.Contains("Tizen 7.0", ok.Out);
        Assert.Contains("DUID " + ready.Duid, ok.Out);

        var notReady = await Cli.RunAsync("tv", "127.0.0.47", "--data-dir", dir);
        // A TV that answers but has Developer Mode off is still a successful lookup.
        Assert.Equal(0, notReady.Code);
        Assert.Contains("Developer Mode is off.", notReady.Out);

        var nothing = await Cli.RunAsync("tv", "127.0.0.99", "--data-dir", dir);
        Assert.Equal(1, nothing.Code);
        Assert.Contains("No Samsung TV answers at 127.0.0.99", nothing.Err);
        // A missing IP argument is a usage error, exit 2.
        Assert.Equal(2, (await Cli.RunAsync("tv", "--data-dir", dir)).Code);
    }

    [Theory]
    [InlineData("1", "127.0.0.5", true, null, DevModeProblem.Ok, false)]
    [InlineData("1", "127.0.0.2", false, null, DevModeProblem.NotRunning, false)]
    public void CardStateFollowsDeveloperModeHostAndPorts(string mode, string host, bool debugOpen, string? relayError,
        DevModeProblem problem, bool viaRelay)
    {
        var device = new NetworkDevice { IpAddress = "127.0.0.48", DeveloperMode = mode, DeveloperIP = host, DebugPortOpen = debugOpen, RelayError = relayError };
        // 127.0.0.5 is this machine's other adapter; 127.0.0.2 the address connections leave from.
        var card = TvCardStates.ForDevice(device, ["127.0.0.5"], "127.0.0.2", key => key);
        // The third field is true only when RelayError is set, and it is null in both cases here.
        Assert.Equal(new TvCardState(problem, viaRelay, relayError is not null), card);
    }

    [Fact]
    public async Task ScanCoversOnlyTheCustomIpsSubnet()
    {
        await using var inside = await TvStub.StartAsync("--ip", "127.0.0.49");
        await using var outside = await TvStub.StartAsync("--ip", "127.0.1.49");
        // The custom IP comes back with spaces around it, and the scan must still use its subnet.
        var network = new NetworkService(null, TimeSpan.FromMilliseconds(300), () => " 127.0.0.2 ", 64, null);
        // The custom IP's /24 stands even when virtual adapters are asked for.
        var found = await TizenDeveloperInfo.ScanAsync(network, CancellationToken.None, includeVirtual: true);
        Assert.Equal(["127.0.0.49"], found.Select(d => d.IpAddress));
    }
}

namespace Apps2Samsung.Stubs;

/// <summary>
/// Stand-ins for what the CLI talks to outside this machine, for runs and tests on loopback:
/// `tv` (a Samsung TV in Developer Mode), `github` (GitHub's releases API and downloads),
/// `samsung` (Samsung's sign-in and certificate server) and `tizen-sdk DIR` (Tizen Studio's
/// certificate files). Each runs until Ctrl+C.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var mode = args.FirstOrDefault() ?? string.Empty;
        var options = Options.Parse(args.Skip(1));
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        switch (mode)
        {
            case "tv":
                await using (var tv = await Tv.TvStub.StartAsync(options))
                {
                    Console.WriteLine($"TV stand-in on {tv.Ip} (DUID {tv.Duid}, Developer IP {tv.DeveloperIp}); Ctrl+C stops it.");
                    await RunUntilStopped(stop.Token);
                }
                return 0;
            case "github":
                await using (var github = await GitHub.GitHubStub.StartAsync(options))
                {
                    Console.WriteLine($"GitHub stand-in on {github.BaseUrl}, serving {github.Root}; Ctrl+C stops it.");
                    await RunUntilStopped(stop.Token);
                }
                return 0;
            case "samsung":
                await using (var samsung = await Samsung.SamsungStub.StartAsync(options))
                {
                    Console.WriteLine($"Samsung stand-in on {samsung.BaseUrl} (sign-in {samsung.BaseUrl}/signin); Ctrl+C stops it.");
                    await RunUntilStopped(stop.Token);
                }
                return 0;
            case "tizen-sdk" when options.Get("0") is { } sdk:
                Console.WriteLine($"Tizen Studio's certificate folder (stand-in) written to {TizenSdk.TizenSdkStub.Write(sdk)}; set APPS2SAMSUNG_TIZEN_SDK={Path.GetFullPath(sdk)}.");
                return 0;
            default:
                Console.Error.WriteLine("usage: stubs tv|github|samsung|tizen-sdk [options]");
                return 2;
        }
    }

    /// <summary>Waits until Ctrl+C.</summary>
    public static async Task RunUntilStopped(CancellationToken stop)
    {
        try { await Task.Delay(Timeout.Infinite, stop); }
        catch (OperationCanceledException) { }
    }
}

/// <summary>"--key value" pairs, every flag with a value; a bare word is kept under its position ("0", "1", …).</summary>
public sealed class Options : Dictionary<string, List<string>>
{
    public static Options Parse(IEnumerable<string> args)
    {
        var options = new Options();
        var list = args.ToList();
        var position = 0;
        for (var i = 0; i < list.Count; i++)
        {
            var flag = list[i].StartsWith("--");
            var key = flag ? list[i][2..] : (position++).ToString();
            var value = !flag ? list[i] : i + 1 < list.Count ? list[++i] : string.Empty;
            if (!options.TryGetValue(key, out var values)) options[key] = values = new();
            values.Add(value);
        }
        return options;
    }

    public string? Get(string key) => TryGetValue(key, out var values) ? values[^1] : null;

    public string Get(string key, string fallback) => Get(key) ?? fallback;
}

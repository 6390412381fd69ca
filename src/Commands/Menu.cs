using Apps2Samsung.Models;
using Apps2Samsung.Services;
using Spectre.Console;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// The TV browser: pick a TV, see its card, then install, look at its apps, certificates,
/// TV-Store or install leftovers. Every step is one of the commands, printed before it runs and
/// run through the same dispatcher as a typed command line, with the global options passed on.
/// </summary>
public sealed class Menu
{
    private const string Back = "Back";

    private readonly CliServices _s;
    private readonly CancellationToken _ct;
    private readonly IAnsiConsole _console;

    public Menu(CliServices s, CancellationToken ct)
    {
        _s = s;
        _ct = ct;
        // MenuCommand only gets here with a rich terminal, which always has a console.
        _console = s.Out.Terminal!;
    }

    public async Task<int> RunAsync()
    {
        var ip = _s.Options.Tv;
        while (true)
        {
            ip ??= await PickTvAsync();
            if (ip is null) return Output.Ok;

            await ShowTvAsync(ip);
            var choice = await ChooseAsync($"What now on {ip}?",
                ["Install an app", "Apps on this TV", "Certificates", "TV-Store", "Install leftovers", "Another TV", "Quit"]);
            try
            {
                switch (choice)
                {
                    case "Install an app": await InstallAsync(ip); break;
                    case "Apps on this TV": await AppsAsync(ip); break;
                    case "Certificates": await RunAsync(["cert", "--tv", ip]); break;
                    case "TV-Store": await RunAsync(["tvstore", "--tv", ip]); break;
                    case "Install leftovers": await LeftoversAsync(ip); break;
                    case "Another TV": ip = null; break;
                    default: return Output.Ok;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // What the menu reads itself (the catalog, the TV's apps) failed: say so and stay.
                _s.Out.Fail(ex.Message);
                await PauseAsync();
            }
        }
    }

    /// <summary>The scan's TVs to pick from, or an address typed in; null to quit.</summary>
    private async Task<string?> PickTvAsync()
    {
        _s.Out.Clear();
        _s.Out.Progress("Scanning the network for Samsung TVs…");
        IReadOnlyList<NetworkDevice> found = [];
        try { found = await TizenDeveloperInfo.ScanAsync(_s.Network, _ct, includeVirtual: _s.Options.Virtual); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _s.Out.Warn("the scan failed: " + ex.Message); }
        _s.Out.Idle();

        var localIp = LocalIp.Of(_s);
        var localIps = LocalIp.All(_s);
        var tvs = found.Select(d => TvState.From(d, localIp, localIps)).OrderBy(t => t.Ip, StringComparer.Ordinal).ToList();
        const string type = "Type an address", quit = "Quit";
        var choice = await ChooseAsync(tvs.Count == 0 ? "No TV found. Which TV?" : "Which TV?",
            [.. tvs.Select(t => t.Line()), type, quit]);
        if (choice == quit) return null;
        if (choice == type) return await AskAsync("The TV's IP address:");
        return tvs.First(t => t.Line() == choice).Ip;
    }

    /// <summary>The TV's card, as `tv` draws it.</summary>
    private async Task ShowTvAsync(string ip)
    {
        _s.Out.Clear();
        _s.Out.Progress($"Checking {ip}…");
        try
        {
            var device = await _s.Network.ValidateManualTizenAddress(ip, _ct)
                ?? throw new InvalidOperationException("nothing on port 8001 or 26101");
            device = await TizenDeveloperInfo.ReadAsync(device, _ct);
            _s.Out.Show(Views.TvCard(TvState.From(device, LocalIp.Of(_s), LocalIp.All(_s)), _s.Out.Unicode));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _s.Out.Warn($"{ip} did not answer: {ex.Message}");
        }
        _s.Out.Idle();
    }

    /// <summary>A catalog app, the file to install and the values it asks for.</summary>
    private async Task InstallAsync(string ip)
    {
        _s.Out.Progress("Loading the app catalog…");
        var catalog = await _s.Catalog.LoadAsync(false, _ct);
        _s.Out.Idle();
        var apps = Apps2Samsung.Catalog.CommunityAppList.Visible(catalog.Entries, _s.Options.Adult, true)
            .GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        var name = await ChooseAsync("Which app?", [.. apps.Select(a => a.Name), Back]);
        if (name == Back) return;
        var app = apps.First(a => a.Name == name);

        var args = new List<string> { "install", app.Name, "--tv", ip };
        var asset = app.Assets.FirstOrDefault(a => a.IsDefault) ?? app.Assets.FirstOrDefault();
        if (app.Assets.Count > 1)
        {
            var file = await ChooseAsync("Which file?", [.. app.Assets.Select(a => a.VariantLabel ?? a.FileName)]);
            asset = app.Assets.First(a => (a.VariantLabel ?? a.FileName) == file);
            args.AddRange(["--file", file]);
        }
        foreach (var field in asset?.UserSettings?.Fields ?? [])
        {
            var value = await AskAsync($"{field.Label}{(field.Required ? "" : " (optional)")}:", field.Default, field.Required);
            if (!string.IsNullOrEmpty(value)) args.AddRange(["--set", $"{field.Key}={value}"]);
        }
        if (app.IsRoot && await ConfirmAsync($"{app.Name} gains root on the TV. Install it anyway?")) args.Add("--allow-root");
        await RunAsync(args);
    }

    /// <summary>The TV's apps; each with Update when the catalog has one, Launch and Uninstall.</summary>
    private async Task AppsAsync(string ip)
    {
        Heading(["installed", "--tv", ip]);
        var rows = await InstalledCommand.ReadAsync(_s, ip, _ct);
        _s.Out.Idle();
        _s.Out.Show(Views.InstalledApps(rows, ip, _s.Out.Width, _s.Out.Unicode));
        var label = await ChooseAsync("Which app?", [.. rows.Select(Label), Back]);
        if (label == Back) return;
        var row = rows.First(r => Label(r) == label);

        const string update = "Update", launch = "Launch", uninstall = "Uninstall";
        var actions = new List<string>();
        if (row.State == "update-available") actions.Add(update);
        actions.AddRange([launch, uninstall, Back]);
        switch (await ChooseAsync($"{row.Title}:", actions))
        {
            case update: await RunAsync(InstalledCommand.InstallArgs(row, ip)); break;
            case launch: await RunAsync(["launch", row.AppId, "--tv", ip]); break;
            case uninstall:
                if (await ConfirmAsync($"Remove {row.Title} from {ip}? Its data on the TV goes too."))
                    await RunAsync(["uninstall", row.AppId, "--tv", ip]);
                break;
        }

        static string Label(InstalledCommand.Row r) => $"{r.Title}  [{r.AppId}]{(r.State == "update-available" ? "  (update)" : "")}";
    }

    /// <summary>The staging folder, then a clear when it holds packages and the user wants it.</summary>
    private async Task LeftoversAsync(string ip)
    {
        if (await RunAsync(["leftovers", "--tv", ip], pause: false) == Output.Ok
            && await ConfirmAsync("Delete the leftover packages?", false))
            await RunAsync(["leftovers", "--tv", ip, "--clear"]);
        else
            await PauseAsync();
    }

    /// <summary>Prints the command line, then runs it as typed; the exit code is returned.</summary>
    private async Task<int> RunAsync(List<string> args, bool pause = true)
    {
        Heading(args);
        var code = await Program.RunAsync([.. args], _ct);
        if (pause) await PauseAsync();
        return code;
    }

    /// <summary>Clears the screen and prints the command line, with the global options passed on.</summary>
    private void Heading(List<string> args)
    {
        args.AddRange(_s.Options.Passthrough);
        _s.Out.Clear();
        _s.Out.Heading($"[{Views.AccentHex}]$[/] {Markup.Escape("apps2samsung-cli " + Shell.Join(args))}");
    }

    private Task<string> ChooseAsync(string title, IEnumerable<string> choices)
        => new SelectionPrompt<string>().Title(Markup.Escape(title)).PageSize(15).AddChoices(choices)
            .UseConverter(Markup.Escape).ShowAsync(_console, _ct);

    private Task<string> AskAsync(string question, string? value = null, bool required = true)
    {
        var prompt = new TextPrompt<string>(Markup.Escape(question));
        if (value is not null) prompt.DefaultValue(value);
        if (!required) prompt.AllowEmpty();
        return prompt.ShowAsync(_console, _ct);
    }

    private Task<bool> ConfirmAsync(string question, bool value = true)
        => new ConfirmationPrompt(Markup.Escape(question)) { DefaultValue = value }.ShowAsync(_console, _ct);

    private Task<string> PauseAsync()
        => new TextPrompt<string>($"[{Views.MutedHex}]Enter to go on[/]").AllowEmpty().ShowAsync(_console, _ct);
}

namespace Apps2Samsung.Cli.Commands;

/// <summary>The TV browser: every step is one of the commands, shown before it runs.</summary>
public sealed class Menu
{
    private readonly CliServices _s;
    private readonly CancellationToken _ct;

    public Menu(CliServices s, CancellationToken ct)
    {
        _s = s;
        _ct = ct;
    }

    public Task<int> RunAsync() => throw new NotImplementedException("The menu: bare `apps2samsung-cli` and `menu [--tv <ip>]`");
}

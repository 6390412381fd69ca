using Spectre.Console;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// Bare <c>apps2samsung-cli</c>: the TV browser (<see cref="Menu"/>). Without an interactive
/// terminal there is nothing to draw a menu on, so it falls back to the usual usage error rather than
/// blocking on a prompt that a pipe or CI run would never answer.
/// </summary>
public static class MenuCommand
{
    public static Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        // `Rich` is false on a redirect or pipe and with --json or --plain; then it's the usage
        // error instead of a menu nobody can drive.
        if (!s.Out.Rich)
            return Task.FromResult(s.Out.Fail(
                "the menu needs a terminal (and no --json or --plain): run it from a terminal window, " +
                "or `apps2samsung-cli --help` lists the commands", CliServices.ExitUsage));

        return new Menu(s, ct).RunAsync();
    }
}

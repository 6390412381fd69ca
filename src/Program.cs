/*
 * Parses one command line and answers parse errors, help, version and unknown commands with an
 * Output built from the options alone; otherwise it maps the command name to a handler and runs it
 * with a CliServices. Ctrl+C cancels a token linked to the caller's, so the menu, which calls
 * RunAsync for each step with its own token, stops the step without ending the process. Exit codes
 * come from Output: Ok, Usage or Failed.
 */
using System.Reflection;
using Apps2Samsung.Cli.Commands;

namespace Apps2Samsung.Cli;

public static class Program
{
    public static Task<int> Main(string[] args) => RunAsync(args);

    /// <summary>Runs one command line; the menu runs each of its steps through here too.</summary>
    public static async Task<int> RunAsync(string[] args, CancellationToken ct = default)
    {
        var (options, error) = CliOptions.Parse(args);
        if (error is not null)
        {
            using var output = new Output(options);
            return output.Fail(error, Output.Usage);
        }

        if (options.Help || options.ShowVersion)
        {
            using var output = new Output(options);
            if (options.Help) output.Help(Help.For(options.Command));
            else Console.Out.WriteLine($"apps2samsung-cli {Version()}");
            return Output.Ok;
        }

        // An empty command and "menu" both open the menu, several handlers take aliases, and any
        // other name gives null, which is answered below.
        Func<CliServices, CancellationToken, Task<int>>? command = options.Command switch
        {
            "" or "menu" => MenuCommand.RunAsync,
            "scan" => ScanCommand.RunAsync,
            "tv" => TvCommand.RunAsync,
            "catalog" or "search" or "apps" => CatalogCommand.RunAsync,
            "installed" => InstalledCommand.RunAsync,
            "install" => InstallCommand.RunAsync,
            "sign" => SignCommand.RunAsync,
            "uninstall" => UninstallCommand.RunAsync,
            "launch" => LaunchCommand.RunAsync,
            "cert" or "certificate" => CertCommand.RunAsync,
            "tvstore" or "tv-store" => TvStoreCommand.RunAsync,
            "leftovers" or "staging" => LeftoversCommand.RunAsync,
            "sources" or "source" => SourcesCommand.RunAsync,
            _ => null,
        };
        if (command is null)
        {
            using var output = new Output(options);
            output.Fail($"unknown command {options.Command}", Output.Usage);
            output.Help(Help.Usage);
            return Output.Usage;
        }

        // s is disposed only when RunAsync returns, after the catch blocks below have used s.Out.
        await using var s = new CliServices(options);
        // Every SDB connection leaves from this machine's address on the TV's network.
        s.Sdb.LocalIp = LocalIp.Of(s);
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Setting e.Cancel keeps the process alive; the running command sees the linked token
        // cancelled instead and unwinds.
        ConsoleCancelEventHandler onCancel = (_, e) =>
        {
            e.Cancel = true;
            cancel.Cancel();
        };
        Console.CancelKeyPress += onCancel;
        try
        {
            return await command(s, cancel.Token);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only a cancellation of this token or the caller's is reported as "stopped"; any
            // other OperationCanceledException, such as a timeout, falls to the next catch with
            // its own message.
            return s.Out.Fail("stopped", Output.Failed);
        }
        catch (Exception ex)
        {
            return s.Out.Fail(ex.Message, Output.Failed);
        }
        finally
        {
            // Unhooked before the linked source is disposed, so a later Ctrl+C never reaches it.
            Console.CancelKeyPress -= onCancel;
        }
    }

    /// <summary>
    /// The informational version with any '+' suffix cut off, e.g. "1.2.0+abc" gives "1.2.0";
    /// without that attribute the assembly version is used, else "0".
    /// </summary>
    private static string Version()
        => typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
           ?? typeof(Program).Assembly.GetName().Version?.ToString() ?? "0";
}

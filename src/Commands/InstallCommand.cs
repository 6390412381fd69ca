namespace Apps2Samsung.Cli.Commands;

/// <summary>`install &lt;app|file&gt; --tv &lt;ip&gt;`: a catalog app or a local package onto a TV.</summary>
public static class InstallCommand
{
    public static Task<int> RunAsync(CliServices s, CancellationToken ct)
        => throw new NotImplementedException("Installing: `install <app|file> --tv <ip>`");
}

using Apps2Samsung.Cli;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apps2Samsung.Tests;

/// <summary>Runs a command line through the program's own dispatcher and captures what it prints.</summary>
public static class Cli
{
    public static async Task<(int Code, string Out, string Err)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            var code = await Program.RunAsync(args);
            return (code, stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>A fresh data folder for one test.</summary>
    public static string DataDir() => Directory.CreateTempSubdirectory("a2s-test-").FullName;
}

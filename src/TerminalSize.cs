namespace Apps2Samsung.Cli;

/// <summary>
/// Figures out how large the terminal is, for the live display's frame.
///
/// In precedence order:
/// 1. COLUMNS/LINES in the environment.
/// 2. <c>stty size</c>, but only where it differs from .NET's own reading.
/// 3. Otherwise nothing, and the console output's own size is used.
///
/// The result is memoised: the live display lays each paint out against the size it is given,
/// so the size must not change between frames.
/// </summary>
internal static class TerminalSize
{
    /// <summary>
    /// How many columns the frame is handed less than the terminal says it has, so that no row
    /// ever ends exactly on the terminal's edge.
    /// </summary>
    public const int Margin = 1;

    /// <summary>
    /// Lazy's default thread-safe mode runs Measure at most once, so concurrent first reads during
    /// a live render all see the same size.
    /// </summary>
    private static readonly Lazy<(int Width, int Height)?> s_pinned = new(Measure);

    /// <summary>
    /// The measured terminal size, or null when the console's own reading should be used.
    /// Measured once, on first use.
    /// </summary>
    public static (int Width, int Height)? Pinned => s_pinned.Value;

    /// <summary>
    /// Parses the output of `stty size`: rows and columns, space-separated, rows first. Anything
    /// that is not two positive numbers yields null.
    /// </summary>
    public static (int Width, int Height)? Parse(string? sttyOutput)
    {
        if (string.IsNullOrWhiteSpace(sttyOutput))
            return null;

        // Splitting on spaces with empty entries removed accepts padding or a double space, so "
        // 40   120 " yields (120, 40).
        var parts = sttyOutput.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], out var rows) ||
            !int.TryParse(parts[1], out var columns))
        {
            return null;
        }

        if (columns <= 0 || rows <= 0)
            return null;

        // The tuple is width first, so the order is swapped from stty's rows-first output: "40
        // 120" becomes (120, 40).
        return (columns, rows);
    }

    /// <summary>
    /// The environment's reading wins whenever there is one. Otherwise stty's reading is used
    /// only when it differs from .NET's own; when they agree, or there is no stty reading, the
    /// result is null.
    /// </summary>
    public static (int Width, int Height)? Resolve((int Width, int Height)? environment, (int Width, int Height)? stty, (int Width, int Height) dotnet)
    {
        if (environment is { } env)
            return env;

        // When stty agrees with .NET, null is returned so the console's own size is used rather
        // than a copy of it.
        if (stty is { } current && current != dotnet)
            return current;

        return null;
    }

    private static (int Width, int Height)? Measure()
    {
        try
        {
            var dotnetReading = (Console.WindowWidth, Console.WindowHeight);
            return Resolve(
                FromEnvironment(),
                FromStty(),
                dotnetReading);
        }
        catch
        {
            // Any failure, including reading Console.WindowWidth with no console attached, falls
            // back to the console's own size instead of failing the run.
            return null;
        }
    }

    private static (int Width, int Height)? FromEnvironment()
    {
        var columns = Environment.GetEnvironmentVariable("COLUMNS");
        var rows = Environment.GetEnvironmentVariable("LINES");
        // COLUMNS alone is enough; a missing or non-positive LINES takes the height from
        // Console.WindowHeight.
        if (int.TryParse(columns, out var width) && width > 0)
            return (width, int.TryParse(rows, out var height) && height > 0 ? height : Console.WindowHeight);

        return null;
    }

    private static (int Width, int Height)? FromStty()
    {
        // stty reads the terminal from stdin; with no Unix terminal there, there is nothing to ask.
        if (OperatingSystem.IsWindows() || Console.IsInputRedirected)
            return null;

        try
        {
            var info = new System.Diagnostics.ProcessStartInfo("stty", "size")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var process = System.Diagnostics.Process.Start(info);
            if (process is null)
                return null;
            // Stdout is read to the end before waiting, so a full pipe buffer cannot keep stty
            // from exiting.
            var output = process.StandardOutput.ReadToEnd();

            // A stty that hangs for more than a second is killed and ignored rather than delaying
            // the first frame.
            if (!process.WaitForExit(1000))
            {
                process.Kill();
                return null;
            }

            return process.ExitCode != 0 ? null : Parse(output);
        }
        catch
        {
            return null;
        }
    }
}

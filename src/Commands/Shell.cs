using Apps2Samsung.Cli.Core;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// Rebuilds a single command line from an argument list.
/// </summary>
internal static class Shell
{
    public static string Join(IReadOnlyList<string> args)
        => string.Join(" ", args.Select(Quote));

    /// <summary>
    /// Bare only when every character is in the safe set; an empty argument becomes "" so it still
    /// counts as one argument. Backslashes are doubled before quotes are escaped.
    /// </summary>
    public static string Quote(string arg)
        => arg.Length > 0 && arg.All(c => char.IsLetterOrDigit(c) || "-_./:=@+,%".Contains(c))
            ? arg
            : "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}

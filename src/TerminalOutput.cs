using Spectre.Console;

namespace Apps2Samsung.Cli;

/// <summary>
/// Spectre console output whose width is the measured terminal width less
/// <see cref="TerminalSize.Margin"/> and whose height is the measured terminal height, falling
/// back to the wrapped output's own size. The writer, terminal detection and encoding are those
/// of a plain <see cref="AnsiConsoleOutput"/>.
/// </summary>
internal sealed class TerminalOutput : IAnsiConsoleOutput
{
    private readonly IAnsiConsoleOutput _inner;

    public TerminalOutput(TextWriter writer)
    {
        _inner = new AnsiConsoleOutput(writer);
    }

    public TextWriter Writer => _inner.Writer;

    public bool IsTerminal => _inner.IsTerminal;

    /// <summary>
    /// Margin is taken after the floor of 20 is not yet applied, so a 10-column reading gives 20,
    /// and 80 gives 79.
    /// </summary>
    public int Width => Math.Max(20, (TerminalSize.Pinned?.Width ?? _inner.Width) - TerminalSize.Margin);

    /// <summary>
    /// No margin on height; the floor keeps a tiny or bogus reading at 5 rows or more.
    /// </summary>
    public int Height => Math.Max(5, TerminalSize.Pinned?.Height ?? _inner.Height);

    public void SetEncoding(System.Text.Encoding encoding) => _inner.SetEncoding(encoding);
}

namespace Apps2Samsung.Cli;

/// <summary>
/// Status glyphs for the CLI: the state an operation ended in.
/// </summary>
public enum Glyph
{
    /// <summary>
    /// Done, Failed and Stopped cover how an operation ended.
    /// </summary>
    Done,
    Failed,
    Stopped,
}

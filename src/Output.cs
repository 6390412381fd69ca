using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace Apps2Samsung.Cli;

/// <summary>
/// The CLI's view of the terminal: progress lines with a spinner
/// while the current step runs, then a check or a cross, a warning glyph, and one plain
/// or JSON result at the end. Every pipeline reports through <see cref="Progress"/>, so
/// the commands share the look without sharing code.
/// <para>
/// The rich mode (colours, cards, a live spinner) engages only when stdout and stderr
/// are real terminals, neither is redirected and NO_COLOR is unset; piped output stays
/// exactly as it always was.
/// </para>
/// </summary>
public sealed class Output : IDisposable
{
    /// <summary>
    /// The process exit codes, matching the list at the end of Help.Usage; Stopped (3) marks a
    /// pre-install check that --yes would pass, and Result and Fail pick the stop glyph for it
    /// instead of the cross.
    /// </summary>
    public const int Ok = 0, Failed = 1, Usage = 2, Stopped = 3;

    // System.Text.Json defaults to escaping non-ASCII as \uXXXX, which makes scripted
    // output unreadable for any non-English caller. JSON mode
    // is data for scripts that parse it: UnsafeRelaxedJsonEscaping writes the text
    // unescaped (only what JSON requires is escaped) in the UTF-8 stdout already sets,
    // and the output is byte-identical for ASCII catalogs, so no existing consumer
    // changes.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Splits a trailing percentage off a progress line: "Downloading app 42%" gives label
    /// "Downloading app" and pct 42. The lazy label with \s* keeps the spaces before the number out
    /// of the label, so successive updates compare equal; up to three digits are matched and
    /// clamped to 0..100 later.
    /// </summary>
    private static readonly Regex Percent = new(@"^(?<label>.*?)\s*(?<pct>\d{1,3})%$", RegexOptions.Compiled);

    // A plain-ASCII spinner where the console says it cannot draw braille (Windows
    // consoles default to legacy code pages), and where it can.
    private static readonly string[] SpinnerFrames = ["⠋", "⠙", "⠹", "⠸", "⠼", "⠴", "⠦", "⠧", "⠇", "⠏"];
    /// <summary>
    /// Fallback frames for a console that reports no Unicode; RenderStep picks the set per draw and
    /// indexes it modulo its own length, so the two arrays may differ in size.
    /// </summary>
    private static readonly string[] SpinnerFramesAscii = ["|", "/", "-", "\\"];

    private readonly IAnsiConsole? _stdout;
    private readonly IAnsiConsole? _stderr;
    /// <summary>
    /// Serializes the spinner timer's thread against the caller's thread; every write to the stderr
    /// console that moves the cursor is done under this lock so a tick cannot redraw between a
    /// MoveUp and its line.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// The open step, or null when no line with a spinner is on screen; every cursor move up one
    /// row assumes that the step's line is the last line written to stderr.
    /// </summary>
    private Step? _step;
    private System.Threading.Timer? _spinner;
    private int _frame;

    public bool AsJson { get; }
    public bool Quiet { get; }

    /// <summary>True when the terminal takes the styled output.</summary>
    public bool Rich { get; }

    /// <summary>The terminal's width in columns (80 without a terminal).</summary>
    public int Width => _stdout?.Profile.Width ?? 80;

    /// <summary>True when the terminal can draw Unicode glyphs.</summary>
    public bool Unicode => _stdout?.Profile.Capabilities.Unicode ?? false;

    /// <summary>The terminal's height in rows (24 without a terminal).</summary>
    public int Height => _stdout?.Profile.Height ?? 24;

    /// <summary>The styled stdout console, or null when the output is plain.</summary>
    public IAnsiConsole? Terminal => _stdout;

    /// <summary>
    /// Takes the JSON, quiet and plain switches from the parsed command line.
    /// </summary>
    public Output(CliOptions options) : this(options.Json, options.Quiet, options.Plain) { }

    public Output(bool asJson, bool quiet, bool plain = false)
    {
        AsJson = asJson;
        Quiet = quiet;
        // JSON, --plain, or a redirected or NO_COLOR terminal leave both consoles null and Rich
        // false; every method then takes its plain branch, so the null-forgiving uses of _stdout
        // and _stderr below depend on checking Rich first.
        if (asJson || plain || !TerminalWantsRich()) return;

        // Only once the terminal is really wanted, so piped output keeps the console's
        // own encoding; never narrowed (an app that had set Unicode keeps it).
        if (OperatingSystem.IsWindows())
            try { Console.OutputEncoding = Encoding.UTF8; } catch { } // no console attached

        // Both streams get their own console because steps and warnings go to stderr while results
        // go to stdout, and either one may lack ANSI support.
        var stdout = Create(Console.Out);
        var stderr = Create(Console.Error);
        // Only when Ansi was actually detected.
        if (!stdout.Profile.Capabilities.Ansi || !stderr.Profile.Capabilities.Ansi)
            return;
        _stdout = stdout;
        _stderr = stderr;
        // Rich is set only after both consoles are assigned, so Rich being true implies that
        // neither is null.
        Rich = true;
    }

    /// <summary>The colour and spinner rules: plain text into a pipe or a file in CI,
    /// where no escape sequence belongs.</summary>
    private static bool TerminalWantsRich()
    {
        // Either stream redirected turns rich mode off for both, so a piped stdout never gets a
        // stderr spinner interleaved with it.
        if (Console.IsOutputRedirected || Console.IsErrorRedirected) return false;
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"))) return false;
        return !string.Equals(Environment.GetEnvironmentVariable("TERM"), "dumb",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps the real writer so Spectre detects colour and ANSI support for that stream itself;
    /// Interactive is forced on because rich mode is entered only after TerminalWantsRich has
    /// checked the streams.
    /// </summary>
    private static IAnsiConsole Create(TextWriter writer) => AnsiConsole.Create(
        new AnsiConsoleSettings
        {
            Out = new TerminalOutput(writer),
            Ansi = AnsiSupport.Detect,
            ColorSystem = ColorSystemSupport.Detect,
            Interactive = InteractionSupport.Yes,
        });

    /// <summary>
    /// A progress line; fractions of one measure ("Downloading … 42%") become a bar,
    /// and a spinner spins while the step runs. Other lines ("Trying … Samsung")
    /// replace the step, so a pipeline's attempts read as one step turning into another;
    /// Heading names a new phase above the next steps.
    /// </summary>
    public void Progress(string message)
    {
        if (Quiet) return;
        // Without rich mode every message, percentage updates included, is printed as its own line
        // on stderr, with no bar or replacement.
        if (!Rich) { Console.Error.WriteLine(message); return; }

        var match = Percent.Match(message);
        string label = match.Success ? match.Groups["label"].Value : message;
        int? percent = match.Success && int.TryParse(match.Groups["pct"].Value, out int v)
            ? Math.Clamp(v, 0, 100) : null;

        lock (_gate)
        {
            // A percentage update with the same label updates the open line in place; any other
            // message, or the same label without a percentage, closes the step as done and starts
            // a new one.
            if (_step != null && percent != null
                && string.Equals(_step.Label, label, StringComparison.Ordinal))
            {
                _step.Percent = percent;
                Redraw();
                return;
            }
            CloseStep(Glyph.Done);
            _step = new Step(label) { Percent = percent };
            // The new step's line ends with a newline, so the cursor sits below it; Redraw and
            // CloseStep move up one row to overwrite it.
            _stderr!.Write(RenderStep());
            _stderr.WriteLine();
            // The first timer of a process, at CLI cadence and for a short while (it
            // stops at the next step).
            _spinner ??= new System.Threading.Timer(_ => Tick(), null, 100, 100);
        }
    }

    /// <summary>A section heading above the steps that follow (closes the current step;
    /// markup, only under users' control here).</summary>
    public void Heading(string markup)
    {
        if (!Rich || Quiet) return;
        lock (_gate)
        {
            CloseStep(Glyph.Done);
            _stderr!.MarkupLine(markup);
        }
    }

    /// <summary>A warning line: "! text" in the terminal, "warning: text" otherwise (the
    /// plain form scripts grep for, and its prefix names what the sentence is about).
    /// Printed flat, zero indent.</summary>
    public void Warn(string message)
    {
        // In plain mode the warning goes out even with --quiet; only rich mode changes its look.
        if (!Rich) { Console.Error.WriteLine("warning: " + message); return; }
        lock (_gate)
        {
            // Erases the step's line and prints the warning in its place, then draws the step
            // again below, so the spinner keeps working on the last line.
            if (_step != null) _stderr!.Cursor.MoveUp(); // under the step's line
            _stderr!.Write(new ControlCode("\x1b[2K")); // where the step was
            // The warning's prefix (left of ": ") names what it is about and is its most
            // important part, so it is set out in bold even though the sentence itself
            // stays in the warning colour.
            int split = message.IndexOf(": ", StringComparison.Ordinal);
            // Only a prefix of 1 to 59 characters is made bold; a ": " at the very start or far
            // into the sentence leaves the whole message in one style. The slice from split + 1
            // keeps the space after the colon.
            string body = split > 0 && split < 60
                ? $"[{Views.WarnHex} bold]{Markup.Escape(message[..split])}:[/]" +
                  $"{Markup.Escape(message[(split + 1)..])}"
                : Markup.Escape(message);
            _stderr.MarkupLine($"[{Views.WarnHex}]![/] {body}");
            if (_step != null)
            {
                _stderr.Write(RenderStep());
                _stderr.WriteLine();
            }
        }
    }

    /// <summary>The command's result: one plain/JSON document on stdout, the step closed
    /// with a check (or the stop mark when the command did not succeed); the text
    /// defaults to the lines. A custom card is drawn instead of the lines.</summary>
    public int Result(object data, IEnumerable<string> text, int exitCode = Ok, IRenderable? rich = null)
    {
        if (AsJson)
        {
            // Serializes with the runtime type so the properties of an anonymous or derived result
            // object are written, not just those of object.
            Console.Out.WriteLine(JsonSerializer.Serialize(data, data.GetType(), Json));
            return exitCode;
        }
        if (!Rich) { foreach (var line in text) Console.Out.WriteLine(line); return exitCode; }

        lock (_gate)
        {
            CloseStep(exitCode == Ok ? Glyph.Done : Glyph.Stopped);
            // A Failed exit code (neither Ok nor Stopped) draws the lines without a glyph, while
            // the open step above was already closed with the stop mark.
            rich ??= Views.Lines([.. text], exitCode == Stopped ? Glyph.Stopped
                : exitCode == Ok ? Glyph.Done : null, Unicode);
            // A bare Markup is wrapped in Rows so it ends on its own line like the other
            // renderables.
            _stdout!.Write(rich is Markup ? new Rows(rich) : rich);
        }
        return exitCode;
    }

    /// <summary>An error: one plain/JSON document tagged ok=false on stdout, a cross
    /// line otherwise; the exit code is returned for `return Fail(...)`.</summary>
    public int Fail(string message, int exitCode = Failed, object? details = null)
    {
        if (AsJson)
        {
            // The JSON error goes to stdout like a result, so a script reads one document either
            // way; details is left out when null because of WhenWritingNull.
            Console.Out.WriteLine(JsonSerializer.Serialize(new { ok = false, error = message, details }, Json));
            return exitCode;
        }
        if (!Rich) { Console.Error.WriteLine("error: " + message); return exitCode; }

        lock (_gate)
        {
            var glyph = exitCode == Stopped ? Glyph.Stopped : Glyph.Failed;
            CloseStep(glyph);
            _stderr!.MarkupLine($"{Views.GlyphMarkup(glyph, Unicode)} {Markup.Escape(message)}");
        }
        return exitCode;
    }

    /// <summary>A custom renderable to stdout between steps (the device card).</summary>
    public void Show(IRenderable renderable)
    {
        if (!Rich) return;
        lock (_gate) { CloseStep(Glyph.Done); _stdout!.Write(renderable is Markup ? new Rows(renderable) : renderable); }
    }

    /// <summary>Clears the terminal (the menu redraws between steps): the screen, cursor
    /// home. Any open step is closed first; a later step draws under the cleared screen.
    /// Redirected output is left alone (no escape sequences into a pipe or a file).</summary>
    public void Clear()
    {
        if (!Rich) return;
        lock (_gate)
        {
            CloseStep(Glyph.Done);
            _stdout!.Write(new ControlCode("\x1b[2J\x1b[H"));
        }
    }

    /// <summary>Closes the step with the given mark without a result line (some flows:
    /// a new command, an inline notice before prompting).</summary>
    public void Idle(Glyph glyph = Glyph.Done)
    {
        if (!Rich) return;
        lock (_gate) CloseStep(glyph);
    }

    /// <summary>Usage text: drawn as a card on a terminal, plain lines otherwise.</summary>
    public void Help(string text)
    {
        if (Rich)
        {
            _stdout!.Write(Views.Help(text, Width));
            return;
        }
        Console.Out.WriteLine(text);
    }

    /// <summary>The spinner's timer: the next frame of the open step.</summary>
    private void Tick()
    {
        lock (_gate)
        {
            if (_step == null) return;
            _frame++;
            Redraw();
        }
    }

    /// <summary>Draws the open step again over its own line.</summary>
    private void Redraw()
    {
        _stderr!.Cursor.MoveUp();
        _stderr.Write(RenderStep());
        _stderr.WriteLine();
    }

    /// <summary>Replaces the open step's line with its closing mark and stops the spinner.</summary>
    private void CloseStep(Glyph glyph)
    {
        if (_step == null) return;
        _spinner?.Dispose();
        _spinner = null;
        _stderr!.Cursor.MoveUp();
        _stderr.Write(new ControlCode("\x1b[2K"));
        // Trailing ellipses, dots and spaces are removed from the closed line: "Signing…" becomes
        // "Signing". A step that had a percentage and closes as done shows 100% even if the last
        // update was lower.
        string label = _step.Label.TrimEnd('…', '.', ' ');
        string shown = glyph == Glyph.Done && _step.Percent != null ? label + " 100%" : label;
        _stderr.MarkupLine($"{Views.GlyphMarkup(glyph, Unicode)} [{Views.MutedHex}]{Markup.Escape(shown)}[/]");
        _step = null;
    }

    /// <summary>The open step's line: spinner, label cut to the width, and a bar for a
    /// fraction.</summary>
    private IRenderable RenderStep()
    {
        var step = _step!;
        string[] frames = Unicode ? SpinnerFrames : SpinnerFramesAscii;
        string spinner = $"[{Views.AccentHex}]{frames[_frame % frames.Length]}[/]";
        // Widths under 20 columns are treated as 20, so the label room computed below cannot
        // become negative.
        int width = Math.Max(20, _stderr!.Profile.Width);
        string bar = "";
        if (step.Percent is int percent)
        {
            int cells = width < 60 ? 12 : 20;
            int filled = (int)Math.Round(cells * percent / 100d);
            char full = Unicode ? '▰' : '=';
            char empty = Unicode ? '▱' : '-';
            bar = $"  [{Views.AccentHex}]{new string(full, filled)}[/][{Views.DimHex}]{new string(empty, cells - filled)}[/] [bold]{percent}%[/]";
        }
        // Room for the label: two columns for the spinner and its space, plus the bar cells and
        // eight for the spacing and the percent. At 80 columns with a bar that is 80 - 2 - 28 = 50
        // characters, cut to 49 plus "…".
        int room = width - 2 - (step.Percent == null ? 0 : (width < 60 ? 12 : 20) + 8);
        string label = step.Label.Length > room && room > 4 ? step.Label[..(room - 1)] + "…" : step.Label;
        return new Markup(spinner + " " + Markup.Escape(label) + bar);
    }

    public void Dispose()
    {
        // Closes a step still open when the output is disposed with the stop mark, so an early
        // exit never leaves a spinner on the last line.
        lock (_gate)
        {
            _spinner?.Dispose();
            _spinner = null;
            if (_step != null) CloseStep(Glyph.Stopped);
        }
    }

    /// <summary>The step in progress: its label and, for one measure, its fraction.</summary>
    private sealed class Step
    {
        public Step(string label)
        {
            Label = label;
        }

        public string Label { get; }
        public int? Percent { get; set; }
    }
}

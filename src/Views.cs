using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Apps2Samsung.Cli.Commands;
using Apps2Samsung.Core;
using Apps2Samsung.Design;
using Apps2Samsung.Models;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace Apps2Samsung.Cli;

/// <summary>
/// Spectre renderings for apps2samsung-cli output: cards, status lines,
/// the TV status view, the app catalog, installed apps, leftovers,
/// certificates, sources and help.
///
/// Every style here takes its colour from the design system
/// (Apps2Samsung.Design.DesignTokens). Colours reach Spectre as #RRGGBB
/// hex resolved from the dark-mode tokens.
///
/// Contract: LedOk done or ready, LedWarn needs attention, LedBad a
/// failure, GlassMuted the secondary text, Bezel a panel or table
/// border, and Accent marks keys and options.
/// </summary>
internal static class Views
{
    /// <summary>Terminal width below which lists and help are stacked
    /// instead of laid out in columns.</summary>
    public const int NarrowWidth = 72;

    /// <summary>Theme colour as the #RRGGBB hex Spectre's markup takes:
    /// the design tokens' Dark role ("#AARRGGBB"), colour kept, alpha
    /// dropped.</summary>
    public static readonly string AccentHex = Hex(DesignTokens.Colors.Accent.Dark);
    public static readonly string OkHex = Hex(DesignTokens.Colors.LedOk.Dark);
    public static readonly string WarnHex = Hex(DesignTokens.Colors.LedWarn.Dark);
    public static readonly string BadHex = Hex(DesignTokens.Colors.LedBad.Dark);
    public static readonly string MutedHex = Hex(DesignTokens.Colors.GlassMuted.Dark);
    public static readonly string DimHex = Hex(DesignTokens.Colors.Bezel.Dark);

    /// <summary>
    /// Matches a two-space-indented entry. The name runs lazily up to a gap of two or more spaces,
    /// and the description is optional. For example, "  --tv &lt;ip&gt;   Target TV" gives the name
    /// "--tv &lt;ip&gt;" and the description "Target TV".
    /// </summary>
    private static readonly Regex HelpEntry =
        new(@"^  (?<name>\S.*?)(?:\s{2,}(?<desc>\S.*))?$", RegexOptions.Compiled);

    /// <summary>"#FB923C" from a "#FFFB923C" token.</summary>
    private static string Hex(string token) => "#" + token[^6..];

    /// <summary>
    /// Expects "#RRGGBB" exactly, as the Hex fields produce. Spectre's Style needs a Color here,
    /// not markup.
    /// </summary>
    private static Color ColorOf(string hex) => new(
        byte.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber),
        byte.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber),
        byte.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber));

    /// <summary>Markup-escaped, for any string that may hold
    /// brackets.</summary>
    public static string Esc(string text) => Markup.Escape(text ?? string.Empty);

    /// <summary>A one-line piece of markup cut to <paramref name="width"/>
    /// terminal cells, ending in "..." (or "…" when <paramref name="unicode"/>)
    /// only when it was cut: style tags are kept and closed, escaped
    /// brackets are not mistaken for tags, and no escape or surrogate
    /// pair is split. Spaces left before the mark are dropped. A width
    /// below 1 returns nothing.</summary>
    public static string Fit(string markup, int width, bool unicode)
    {
        if (width < 1)
        {
            return string.Empty;
        }
        // Text that already fits is returned as it is, so the mark is added only when something
        // was cut.
        if (Cells(Markup.Remove(markup)) <= width) return markup;
        string mark = unicode ? "…" : "...";
        // Room for the mark is reserved before any text is taken. With width 10 and "…", 9 cells
        // of text remain; with "..." only 7 remain.
        int limit = width - mark.Length;
        var kept = new StringBuilder(markup.Length);
        int depth = 0; // open [style] tags awaiting their [/]
        int shown = 0, i = 0;
        while (i < markup.Length)
        {
            string unit;
            int cells;
            // An escaped "[[" stands for one visible bracket. It is taken as a single unit taking
            // one cell, so it is never split into a lone "[" that Spectre would read as the start
            // of a tag.
            if (markup[i] == '[' && i + 1 < markup.Length && markup[i + 1] == '[')
            {
                unit = "[["; cells = 1;
            }
            else if (markup[i] == '[')
            {
                // A "[" with no closing "]" after it stops the scan. Whatever was kept so far is
                // still closed and marked below.
                int end = markup.IndexOf(']', i);
                if (end < 0) break;
                var tag = markup.Substring(i, end - i + 1);
                kept.Append(tag);
                // Tags take no cells and are always copied, even past the limit's edge, so the
                // depth count stays in step. Any tag other than "[/]" counts as an opening one.
                if (tag == "[/]") depth = Math.Max(0, depth - 1); else depth++;
                i = end + 1;
                continue;
            }
            else if (markup[i] == ']' && i + 1 < markup.Length && markup[i + 1] == ']')
            {
                unit = "]]"; cells = 1;
            }
            else
            {
                // A surrogate pair is kept whole.
                unit = char.IsHighSurrogate(markup[i]) && i + 1 < markup.Length
                    ? markup.Substring(i, 2) : markup[i].ToString();
                cells = Cells(unit);
            }
            // The first unit that would go past the limit ends the cut. A wide character with one
            // cell left is therefore dropped rather than half shown.
            if (shown + cells > limit) break;
            kept.Append(unit);
            shown += cells;
            i += unit.Length;
        }
        // Spaces are only trimmed at the very end of the kept text. A space followed by a tag that
        // was copied afterwards stays where it is.
        while (kept.Length > 0 && kept[^1] == ' ')
        {
            kept.Length--;
        }
        // Every style still open gets its "[/]" here, before the mark is added. The mark's own
        // muted style is then never nested inside the cut text's styles.
        while (depth-- > 0)
        {
            kept.Append("[/]");
        }
        // Muted escapes the mark; the "..." has no brackets, so it comes through unchanged.
        kept.Append(Muted(mark));
        return kept.ToString();
    }

    /// <summary>Terminal cells text takes, counting Unicode codepoints
    /// rather than UTF-16 units: zero-width characters, combining marks
    /// and variation selectors add none, East Asian wide characters and
    /// emoji add two, the rest one.</summary>
    public static int Cells(string text)
    {
        int cells = 0;
        // Runes are used so that a surrogate pair counts once. An emoji in U+1F300–U+1FAFF is two
        // UTF-16 units but adds two cells, not four.
        foreach (var rune in text.EnumerateRunes())
        {
            int codepoint = rune.Value;
            // Zero-width space, zero-width joiners, the BOM, combining diacritics and variation
            // selectors add no width. For example, "e" followed by U+0301 comes to one cell.
            if (codepoint is 0x200B or 0x200C or 0x200D or 0xFEFF ||
                codepoint is >= 0x0300 and <= 0x036F or >= 0xFE00 and <= 0xFE0F)
            {
                continue;
            }
            // The ranges cover Hangul Jamo, CJK, Hangul syllables, compatibility ideographs and
            // forms, fullwidth forms, emoji and the supplementary ideographic planes. Everything
            // outside them counts as one cell, including other wide characters that these ranges
            // do not list.
            cells += codepoint switch
            {
                >= 0x1100 and <= 0x115F => 2,
                >= 0x2E80 and <= 0xA4CF => 2,
                >= 0xAC00 and <= 0xD7A3 => 2,
                >= 0xF900 and <= 0xFAFF => 2,
                >= 0xFE30 and <= 0xFE4F => 2,
                >= 0xFF00 and <= 0xFF60 => 2,
                >= 0xFFE0 and <= 0xFFE6 => 2,
                >= 0x1F300 and <= 0x1FAFF => 2,
                >= 0x20000 and <= 0x3FFFD => 2,
                _ => 1,
            };
        }
        return cells;
    }

    /// <summary>Status glyph markup: "✓" done (falling back to "+"),
    /// "✗" failed (falling back to "x"), "!" otherwise, which is the
    /// "needs attention" semantic.</summary>
    public static string GlyphMarkup(Glyph glyph, bool unicode) => glyph switch
    {
        Glyph.Done => $"[{OkHex}]{(unicode ? "✓" : "+")}[/]",
        Glyph.Failed => $"[{BadHex}]{(unicode ? "✗" : "x")}[/]",
        _ => "[" + WarnHex + "]![/]",
    };

    /// <summary>A lit LED: "●" (falling back to "*") in the state's own
    /// colour.</summary>
    private static string Led(string hex, bool unicode) =>
        $"[{hex}]{(unicode ? "●" : "*")}[/]";

    /// <summary>Secondary text, escaped.</summary>
    private static string Muted(string text) => $"[{MutedHex}]{Esc(text)}[/]";

    /// <summary>"→" or "->".</summary>
    private static string Arrow(bool unicode) => unicode ? "→" : "->";

    /// <summary>The middle dot that separates details, or a
    /// hyphen.</summary>
    private static string Dot(bool unicode) => unicode ? "·" : "-";

    /// <summary>A titled panel: a rounded (ascii, when not unicode)
    /// border in <paramref name="borderHex"/>, the title between dashes,
    /// the content with one cell of padding either side, spanning the
    /// available width.</summary>
    public static Panel Card(IRenderable content, string header, string borderHex, bool unicode)
    {
        var card = new Panel(content);
        // The header text is used as markup unescaped. Callers pass it already escaped, as TvCard
        // and Certificates do.
        card.Header = new PanelHeader(
            $"[{borderHex}]{(unicode ? "─" : "-")}[/] {header.Trim()} [{borderHex}]{(unicode ? "─" : "-")}[/]");
        card.Border = unicode ? BoxBorder.Rounded : BoxBorder.Ascii;
        card.BorderStyle = new Style(ColorOf(borderHex));
        card.Padding = new Padding(1, 0, 1, 0);
        card.Expand = true;
        return card;
    }

    /// <summary>Plain lines; with a status glyph, the first line leads
    /// with it and is bold.</summary>
    public static IRenderable Lines(IReadOnlyList<string> lines, Glyph? glyph, bool unicode)
    {
        var rows = new List<IRenderable>();
        for (int i = 0; i < lines.Count; i++)
        {
            rows.Add(new Markup(i == 0 && glyph is { } step
                ? GlyphMarkup(step, unicode) + " [bold]" + Esc(lines[i]) + "[/]"
                : Esc(lines[i])));
        }
        return new Rows(rows);
    }

    /// <summary>A finished operation's result: the first line leading
    /// with the done glyph, then the other lines and key/detail rows.</summary>
    public static IRenderable Done(IReadOnlyList<string> lines, bool unicode,
        params (string Key, string Value)[] details)
    {
        // This needs at least one line; an empty list throws on lines[0].
        var rows = new List<IRenderable>
        {
            new Markup(GlyphMarkup(Glyph.Done, unicode) + " [bold]" + Esc(lines[0]) + "[/]"),
        };
        foreach (var line in lines.Skip(1))
        {
            rows.Add(new Markup(Esc(line)));
        }

        // Details with an empty or blank value are left out. When none remain, the blank line and
        // the grid are skipped too.
        var shown = details.Where(d => !string.IsNullOrWhiteSpace(d.Value)).ToList();
        if (shown.Count > 0)
        {
            var grid = new Grid()
                .AddColumn(new GridColumn().PadRight(2))
                .AddColumn();
            foreach (var (key, value) in shown)
            {
                grid.AddRow(Muted(key), Esc(value));
            }
            rows.Add(new Text(""));
            rows.Add(grid);
        }

        return new Panel(new Rows(rows))
        {
            Border = unicode ? BoxBorder.Rounded : BoxBorder.Ascii,
            BorderStyle = new Style(ColorOf(OkHex)),
            Padding = new Padding(1, 0, 1, 0),
        };
    }

    /// <summary>The status view: every TV on its own card, a count note
    /// at the bottom; <paramref name="whenNone"/> lines (the first one
    /// as a warning) instead when <paramref name="tvs"/> is empty.
    /// <paramref name="tizen"/> and <paramref name="duid"/> are passed on
    /// to each card.</summary>
    public static IRenderable Tvs(
        IReadOnlyList<TvState> tvs, string? localIp,
        IReadOnlyList<string> whenNone, bool unicode,
        string? tizen = null, string? duid = null)
    {
        if (tvs.Count == 0)
        {
            var empty = new List<IRenderable>();
            for (int i = 0; i < whenNone.Count; i++)
            {
                empty.Add(new Markup(i == 0
                    ? $"[{WarnHex}]{Esc(whenNone[i])}[/]"
                    : Muted(whenNone[i])));
            }
            return new Rows(empty);
        }

        var rows = new List<IRenderable>();
        foreach (var tv in tvs)
        {
            rows.Add(TvCard(tv, unicode, tizen, duid));
        }
        string found = tvs.Count == 1 ? "1 TV" : $"{tvs.Count} TVs";
        rows.Add(new Markup(Muted(localIp == null
            ? found
            : $"{found} {Dot(unicode)} this machine is {localIp}")));
        return new Rows(rows);
    }

    /// <summary>One TV's card: its lit LED and address in the header,
    /// the name and details, the status with the developer mode line,
    /// then the DUID when given and anything blocking the install.</summary>
    public static Panel TvCard(TvState tv, bool unicode,
        string? tizen = null, string? duid = null)
    {
        // The LED and the status word share this colour, so the card reads as green only when the
        // TV is ready.
        string ledHex = tv.Ready ? OkHex : WarnHex;
        var lines = new List<string>();

        var identity = new List<string>();
        if (!string.IsNullOrWhiteSpace(tv.Name))
        {
            identity.Add("[bold]" + Esc(tv.Name) + "[/]");
        }
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(tv.Model))
        {
            details.Add(tv.Model);
        }
        if (tizen is not null)
        {
            details.Add("Tizen " + tizen);
        }
        if (details.Count > 0)
        {
            identity.Add(Muted(string.Join(" " + Dot(unicode) + " ", details)));
        }
        if (identity.Count > 0)
        {
            // The name and the details are joined with two spaces. When both are missing, no
            // identity line is written.
            lines.Add(string.Join("  ", identity));
        }

        // With developer mode on: the host, and for a relay route whether
        // the relay is off.
        string route = tv.Route == "relay"
            ? (tv.RelayDown ? " " + Dot(unicode) + " via TV-Store relay, relay off" : " " + Dot(unicode) + " via TV-Store relay")
            : "";
        string devLine = tv.DeveloperMode
            ? $"developer mode on {Dot(unicode)} host {tv.DeveloperIp ?? "?"}{route}"
            : "developer mode off";
        lines.Add($"[{ledHex} bold]{(tv.Ready ? "Ready" : "Not ready")}[/]  {Muted(devLine)}");

        if (duid is not null) lines.Add(Muted("DUID " + duid));
        if (tv.NotReadyReason is not null)
        {
            lines.Add($"[{WarnHex}]{Esc(tv.NotReadyReason)}[/]");
        }

        // The card border is always Bezel; readiness shows only through the LED and the status
        // colour.
        return Card(new Markup(string.Join("\n", lines)), $" {Led(ledHex, unicode)} [bold]{Esc(tv.Ip)}[/] ",
            DimHex, unicode);
    }

    /// <summary>The app catalog: below <see cref="NarrowWidth"/> each app
    /// stacked with its details indented, otherwise a table (with a
    /// Category column from 100 cells); a count and the install hint at
    /// the bottom.</summary>
    public static IRenderable Catalog(IReadOnlyList<CatalogCommand.Entry> apps, int width, bool unicode)
    {
        if (apps.Count == 0)
        {
            return new Markup("[" + WarnHex + "]No app matches.[/]");
        }
        // The footer is built before the width check because both layouts end with it.
        var footer = new Markup(Muted(
            $"{apps.Count} app{(apps.Count == 1 ? "" : "s")} {Dot(unicode)} install with: apps2samsung-cli install \"<name>\" --tv <ip>"));

        if (width < NarrowWidth)
        {
            var stacked = new List<IRenderable>();
            foreach (var app in apps)
            {
                stacked.Add(new Markup($"{Tile(app)} [bold]{Esc(app.Name)}[/]{Flags(app)}"));
                var body = new List<IRenderable>();
                var facts = new List<string>();
                if (Newest(app) is { } newest)
                {
                    facts.Add(newest);
                }
                if (TizenOf(app) is { } tizen)
                {
                    facts.Add("Tizen " + tizen + "+");
                }
                if (app.Downloads is { } downloads)
                {
                    facts.Add($"{downloads:N0} downloads");
                }
                if (app.Category.Length > 0)
                {
                    facts.Add(app.Category);
                }
                if (facts.Count > 0)
                {
                    body.Add(new Markup(Muted(string.Join(" " + Dot(unicode) + " ", facts))));
                }
                if (app.Description.Length > 0)
                {
                    body.Add(new Markup(Esc(app.Description)));
                }
                body.AddRange(FileRows(app, unicode));
                stacked.Add(new Padder(new Rows(body), new Padding(2, 0, 0, 0)));
            }
            stacked.Add(footer);
            return new Rows(stacked);
        }

        // From 100 cells on, the category moves to its own column. Below that it is folded into
        // the app cell's facts, so it is never shown twice.
        bool wide = width >= 100;
        var table = new Table
        {
            Border = TableBorder.Simple,
            BorderStyle = new Style(ColorOf(DimHex)),
            Expand = true,
        };
        // The tile column is fixed at 3 cells: a letter with a space on either side.
        table.AddColumn(new TableColumn("").NoWrap().Width(3));
        table.AddColumn(new TableColumn(Muted("App")));
        if (wide)
        {
            table.AddColumn(new TableColumn(Muted("Category")).NoWrap());
        }
        table.AddColumn(new TableColumn(Muted("Newest")).NoWrap());
        table.AddColumn(new TableColumn(Muted("Downloads")).RightAligned().NoWrap());

        foreach (var app in apps)
        {
            var cell = new List<IRenderable>
            {
                new Markup("[bold]" + Esc(app.Name) + "[/]" + Flags(app)),
            };
            if (app.Description.Length > 0)
            {
                cell.Add(new Markup(Muted(app.Description)));
            }
            var facts = new List<string>();
            if (!wide && app.Category.Length > 0)
            {
                facts.Add(app.Category);
            }
            if (TizenOf(app) is { } tizen)
            {
                facts.Add("Tizen " + tizen + "+");
            }
            if (facts.Count > 0)
            {
                cell.Add(new Markup(Muted(string.Join(" " + Dot(unicode) + " ", facts))));
            }
            cell.AddRange(FileRows(app, unicode));

            var row = new List<IRenderable> { new Markup(Tile(app)), new Rows(cell) };
            if (wide)
            {
                row.Add(new Markup(Muted(app.Category)));
            }
            // An empty Markup keeps the row the same length as the header row when a value is
            // missing.
            row.Add(new Markup(Newest(app) is { } newest ? Esc(newest) : ""));
            row.Add(new Markup(app.Downloads is { } downloads ? Esc(downloads.ToString("N0")) : ""));
            table.AddRow(row);
        }
        return new Rows(table, footer);
    }

    /// <summary>An app's coloured tile with its letter.</summary>
    private static string Tile(CatalogCommand.Entry app)
    {
        string token = AppTiles.ColorToken(app.Category, app.Name);
        // The token comes from AppTiles and must be a key in DesignTokens.Colors.All; the indexer
        // throws for an unknown one.
        return $"[white on {Hex(DesignTokens.Colors.All[token].Dark)}] {Esc(AppTiles.Letter(app.Name))} [/]";
    }

    /// <summary>The app's requirements in brackets, or nothing.</summary>
    private static string Flags(CatalogCommand.Entry app)
    {
        var flags = new List<string>();
        if (app.RequiresPartner) flags.Add("partner certificate");
        if (app.Adult) flags.Add("18+");
        if (app.Root) flags.Add("root");
        if (app.OwnSource) flags.Add("own source");
        return flags.Count == 0 ? "" : " " + Muted("(" + string.Join(", ", flags) + ")");
    }

    /// <summary>The file marked default, else the first one.</summary>
    private static CatalogCommand.FileInfo DefaultFile(CatalogCommand.Entry app) =>
        app.Files.FirstOrDefault(f => f.Default) ?? app.Files[0];

    /// <summary>The default file's version, else the release tag.</summary>
    private static string? Newest(CatalogCommand.Entry app)
    {
        if (app.Files.Count == 0)
        {
            return app.Tag;
        }
        string? version = DefaultFile(app).Version;
        // The tag is shown as it is, while a file version gets a "v" prefix.
        return version == null ? app.Tag : "v" + version;
    }

    /// <summary>The lowest Tizen version of the default file.</summary>
    private static string? TizenOf(CatalogCommand.Entry app) =>
        app.Files.Count == 0 ? null : DefaultFile(app).Tizen;

    /// <summary>One line per file with its settings beneath, when the
    /// app has more than one file or any settings.</summary>
    private static IEnumerable<IRenderable> FileRows(CatalogCommand.Entry app, bool unicode)
    {
        // An app with one plain file shows nothing extra. The file list appears only when there is
        // a choice or something to set.
        if (app.Files.Count <= 1 && !app.Files.Any(f => f.Settings != null))
        {
            yield break;
        }
        foreach (var file in app.Files)
        {
            string name = file.Variant != null ? file.Variant + ": " + file.File : file.File;
            string line = "[" + AccentHex + "]-[/] " + Esc(name);
            if (file.Version != null)
            {
                line += " [bold]v" + Esc(file.Version) + "[/]";
            }
            if (file.Default)
            {
                line += " " + Muted("(default)");
            }
            if (file.Tizen != null)
            {
                line += "  " + Muted("Tizen " + file.Tizen + "+");
            }
            yield return new Markup(line);

            if (file.Settings != null)
            {
                var settings = new List<IRenderable>();
                foreach (var setting in file.Settings)
                {
                    string optional = setting.Required
                        ? ""
                        : setting.Default == null ? " (optional)" : " (optional, default " + setting.Default + ")";
                    string help = setting.HelpUrl == null ? "" : "  see " + setting.HelpUrl;
                    settings.Add(new Markup(
                        $"[{AccentHex}]--set[/] {Esc(setting.Key)}={(unicode ? "…" : "...")}  {Esc(setting.Label)}{Muted(optional + help)}"));
                }
                yield return new Padder(new Rows(settings), new Padding(2, 0, 0, 0));
            }
        }
    }

    /// <summary>The apps on a TV with their catalog state: stacked below
    /// <see cref="NarrowWidth"/>, a table otherwise; a summary at the
    /// bottom naming the command for the first update.</summary>
    public static IRenderable InstalledApps(IReadOnlyList<InstalledCommand.Row> rows, string tv, int width, bool unicode)
    {
        if (rows.Count == 0)
        {
            return new Markup("[" + WarnHex + "]The TV lists no apps.[/]");
        }
        var updates = rows.Where(r => r.State == "update-available").ToList();
        // The command shown is for the first app with an update, in row order; the others are only
        // counted.
        string summary = updates.Count != 0
            ? $"{rows.Count} app{(rows.Count == 1 ? "" : "s")} on {tv} {Dot(unicode)} {updates.Count} update{(updates.Count == 1 ? "" : "s")}: apps2samsung-cli {Shell.Join(InstalledCommand.InstallArgs(updates[0], tv))}"
            : $"{rows.Count} app{(rows.Count == 1 ? "" : "s")} on {tv}";
        var footer = new Markup(Muted(summary));

        if (width < NarrowWidth)
        {
            var stacked = new List<IRenderable>();
            foreach (var row in rows)
            {
                var lines = new List<string>
                {
                    "[bold]" + Esc(row.Title) + "[/]" + (row.Version == null ? "" : " v" + Esc(row.Version)),
                    "  " + Muted(row.AppId),
                };
                if (row.CatalogApp != null)
                {
                    lines.Add("  " + State(row, unicode));
                }
                stacked.Add(new Markup(string.Join("\n", lines)));
            }
            stacked.Add(footer);
            return new Rows(stacked);
        }

        var table = new Table
        {
            Border = TableBorder.Simple,
            BorderStyle = new Style(ColorOf(DimHex)),
            Expand = true,
        };
        table.AddColumn(new TableColumn(Muted("App")));
        table.AddColumn(new TableColumn(Muted("Installed")).NoWrap());
        table.AddColumn(new TableColumn(Muted("Catalog")));
        foreach (var row in rows)
        {
            table.AddRow(
                new Markup("[bold]" + Esc(row.Title) + "[/]\n" + Muted(row.AppId)),
                new Markup(row.Version == null ? Muted("?") : "v" + Esc(row.Version)),
                new Markup(row.CatalogApp == null ? "" : State(row, unicode)));
        }
        return new Rows(table, footer);
    }

    /// <summary>The catalog app, variant and version a row matches, and
    /// how the installed version compares.</summary>
    private static string State(InstalledCommand.Row row, bool unicode)
    {
        string variant = row.CatalogVariant == null
            ? ""
            : " " + Muted(row.CatalogVariant + (row.VariantRemembered ? "" : "?"));
        string app = Esc(row.CatalogApp) + variant + (row.CatalogVersion == null ? "" : " v" + Esc(row.CatalogVersion));
        // Any state other than the three known ones reads "version unknown".
        return row.State switch
        {
            "up-to-date" => app + "  [" + OkHex + "]up to date[/]",
            "update-available" => app + "  [" + WarnHex + " bold]update available[/]",
            "different" => app + "  " + Muted("different build"),
            _ => app + "  " + Muted("version unknown"),
        };
    }

    /// <summary>The files left in the TV's staging folder: stacked below
    /// <see cref="NarrowWidth"/>, a table otherwise; the summary at the
    /// bottom.</summary>
    public static IRenderable Leftovers(IReadOnlyList<LeftoversCommand.Row> rows, string summary, string tv, int width, bool unicode)
    {
        // The footer doubles as the whole output when no files are left.
        var footer = new Markup(Muted($"{summary}  {Dot(unicode)}  staging folder on {tv}"));
        if (rows.Count == 0)
        {
            return footer;
        }

        if (width < NarrowWidth)
        {
            var stacked = new List<IRenderable>();
            foreach (var row in rows)
            {
                string details = Esc(InstalledApp.FormatSize(row.Size))
                    + (row.Modified == null ? "" : " " + Dot(unicode) + " " + Esc(row.Modified))
                    + (row.IsPackage ? "" : " " + Dot(unicode) + " not a package, --clear keeps it");
                stacked.Add(new Markup(string.Join("\n", "[bold]" + Esc(row.Name) + "[/]", "  " + Muted(details))));
            }
            stacked.Add(footer);
            return new Rows(stacked);
        }

        var table = new Table
        {
            Border = TableBorder.Simple,
            BorderStyle = new Style(ColorOf(DimHex)),
            Expand = true,
        };
        table.AddColumn(new TableColumn(Muted("File")));
        table.AddColumn(new TableColumn(Muted("Size")).NoWrap().RightAligned());
        table.AddColumn(new TableColumn(Muted("Changed")).NoWrap());
        table.AddColumn(new TableColumn(Muted("")));
        foreach (var row in rows)
        {
            table.AddRow(
                new Markup("[bold]" + Esc(row.Name) + "[/]"),
                new Markup(Esc(InstalledApp.FormatSize(row.Size))),
                new Markup(Muted(Esc(row.Modified ?? "?"))),
                new Markup(row.IsPackage ? Muted("package") : Muted("not a package, --clear keeps it")));
        }
        return new Rows(table, footer);
    }

    /// <summary>The certificate store: one card per profile with its
    /// validity and the DUIDs it covers (the given TV's marked), then
    /// whether that TV is covered.</summary>
    public static IRenderable Certificates(IReadOnlyList<Commands.Certificates.ProfileState> profiles,
        string? tvDuid, string ip, string store, bool unicode)
    {
        var rows = new List<IRenderable>
        {
            new Markup(Muted("Certificate store: " + store)),
        };
        foreach (var profile in profiles)
        {
            string content;
            if (!profile.Exists)
            {
                content = Muted((unicode ? "○" : "o") + " none");
            }
            else
            {
                var lines = new List<string>();
                string validity = profile.ValidFrom != null
                    ? $"valid {profile.ValidFrom} {Arrow(unicode)} {profile.ValidUntil}{(profile.Usable ? "" : " (expired or unreadable)")}"
                    : "unreadable";
                lines.Add(Led(profile.Usable ? OkHex : BadHex, unicode) + " " + Esc(validity));
                lines.Add($"  covers {profile.Duids.Count} TV{(profile.Duids.Count == 1 ? "" : "s")}");
                foreach (var duid in profile.Duids)
                {
                    // DUIDs are compared without regard to case, both here and in the coverage
                    // check below.
                    bool thisTv = tvDuid != null && string.Equals(duid, tvDuid, StringComparison.OrdinalIgnoreCase);
                    lines.Add("  " + Muted(duid) + (thisTv ? $"  [{AccentHex}]{(unicode ? "←" : "<-")} {Esc(ip)}[/]" : ""));
                }
                content = string.Join("\n", lines);
            }
            rows.Add(Card(new Markup(content), " [bold]" + Esc(profile.Level) + "[/] ", DimHex, unicode));
        }

        if (tvDuid != null)
        {
            var covering = profiles
                .Where(p => p.Usable && p.Duids.Contains(tvDuid, StringComparer.OrdinalIgnoreCase))
                .Select(p => p.Level)
                .ToList();
            rows.Add(new Markup(covering.Count > 0
                ? $"[{OkHex}]{Esc(ip)} is covered by {Esc(string.Join(" and ", covering))}.[/] Installs need no sign-in."
                : $"[{WarnHex}]{Esc(ip)} is not covered yet.[/] The first install signs in to Samsung, or run: cert --tv {Esc(ip)} --prepare"));
        }
        return new Rows(rows);
    }

    /// <summary>The source list: indented lines muted, otherwise the
    /// part before the first double space bold.</summary>
    public static IRenderable Sources(IReadOnlyList<string> lines, bool unicode)
    {
        // A lone "No sources" line is shown muted as it is, with no bold name part.
        if (lines.Count == 1 && lines[0].StartsWith("No sources", StringComparison.Ordinal))
        {
            return new Markup(Muted(lines[0]));
        }
        return new Rows(lines.Select(line =>
        {
            // A four-space indent marks a detail line. This is checked before the gap search,
            // because an indented line starts with a double space itself.
            if (line.StartsWith("    ", StringComparison.Ordinal))
            {
                return new Markup(Muted(line));
            }
            int gap = line.IndexOf("  ", StringComparison.Ordinal);
            return new Markup(gap < 0
                ? "[bold]" + Esc(line) + "[/]"
                : "[bold]" + Esc(line[..gap]) + "[/]" + Muted(line[gap..]));
        }));
    }

    /// <summary>Plain help text laid out: section headers bold, option
    /// entries with their names in the accent colour (in two columns
    /// from <see cref="NarrowWidth"/>, stacked below it), paragraphs
    /// joined, "usage:" and "exit codes:" prefixes muted.</summary>
    public static IRenderable Help(string text, int width)
    {
        var rows = new List<IRenderable>();
        var entries = new List<(string Name, string Description)>();
        var paragraph = new List<string>();

        void FlushEntries()
        {
            if (entries.Count == 0)
            {
                return;
            }
            if (width < NarrowWidth)
            {
                foreach (var (name, description) in entries)
                {
                    rows.Add(new Markup($"  [{AccentHex}]{Esc(name)}[/]"));
                    if (description.Length > 0)
                    {
                        rows.Add(new Padder(new Markup(Esc(description)), new Padding(6, 0, 0, 0)));
                    }
                }
            }
            else
            {
                var grid = new Grid()
                    .AddColumn(new GridColumn().NoWrap().PadLeft(2).PadRight(2))
                    .AddColumn();
                foreach (var (name, description) in entries)
                {
                    grid.AddRow(new Markup($"[{AccentHex}]{Esc(name)}[/]"), new Markup(Esc(description)));
                }
                rows.Add(grid);
            }
            entries.Clear();
        }

        void FlushParagraph()
        {
            if (paragraph.Count == 0)
            {
                return;
            }
            rows.Add(new Markup(Esc(string.Join(" ", paragraph))));
            paragraph.Clear();
        }

        foreach (var raw in text.Split('\n'))
        {
            // Trailing "\r" and spaces are removed, so text with CRLF line ends and lines holding
            // only spaces count as blank.
            string line = raw.TrimEnd('\r', ' ');
            if (line.Length == 0)
            {
                FlushEntries();
                FlushParagraph();
                rows.Add(new Text(""));
            }
            else if (line.StartsWith("usage:", StringComparison.Ordinal))
            {
                FlushEntries();
                FlushParagraph();
                rows.Add(new Markup(Muted("usage:") + Esc(line[6..])));
            }
            else if (line.StartsWith("exit codes:", StringComparison.Ordinal))
            {
                FlushEntries();
                FlushParagraph();
                rows.Add(new Markup(Muted("exit codes:") + Esc(line[11..])));
            }
            else if (!char.IsWhiteSpace(line[0]) && !line.Contains(' '))
            {
                FlushEntries();
                FlushParagraph();
                rows.Add(new Markup("[bold]" + Esc(line) + "[/]"));
            }
            else if (!char.IsWhiteSpace(line[0]))
            {
                FlushEntries();
                paragraph.Add(line);
            }
            else if (line.StartsWith("       apps2samsung-cli ", StringComparison.Ordinal) && rows.Count > 0 && entries.Count == 0)
            {
                rows.Add(new Markup(Esc(line)));
            }
            else
            {
                var match = HelpEntry.Match(line);
                // Names of 56 characters or more are not taken as entries. Such a line is added to
                // the previous entry's description, or shown as it is.
                if (match.Success && match.Groups["name"].Value.Length < 56)
                {
                    FlushParagraph();
                    entries.Add((match.Groups["name"].Value, match.Groups["desc"].Value));
                }
                else if (entries.Count > 0)
                {
                    // An indented line that does not match extends the last entry's description,
                    // joined with one space.
                    var (lastName, lastDescription) = entries[^1];
                    entries[^1] = (lastName, (lastDescription + " " + line.Trim()).Trim());
                }
                else
                {
                    rows.Add(new Markup(Esc(line)));
                }
            }
        }
        // Whatever is still pending at the end of the text is written out here; without this, the
        // last entries or paragraph would be lost.
        FlushEntries();
        FlushParagraph();
        return new Rows(rows);
    }
}

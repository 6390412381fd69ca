using Apps2Samsung.Cli.Core;
using Apps2Samsung.Catalog;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// `sources` - the user's own app links.
///
/// These are stored in the desktop app's preferences (in the same format: see
/// `UserSources`), so a link added here is on the desktop's list, a link added
/// there is here, and `catalog` shows both.
/// </summary>
public static class SourcesCommand
{
    public static Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        // No verb means list; the verb is matched case-insensitively.
        var verb = s.Options.Arguments.Count > 0 ? s.Options.Arguments[0].ToLowerInvariant() : "list";

        return Task.FromResult(verb switch
        {
            "list" or "ls" => List(s),
            "add" => Add(s),
            "remove" or "rm" or "delete" => Remove(s),
            _ => s.Out.Fail($"unknown sources verb '{verb}'\n" + Help.For("sources"), Output.Usage),
        });
    }

    private static int List(CliServices s)
    {
        // Read fresh from the desktop preferences on every call, so changes made in the desktop
        // app show up at once.
        var entries = UserSources.Parse(s.Desktop.UserSourcesJson).Select(ToEntry).ToList();
        var lines = new List<string>();
        if (entries.Count == 0)
            lines.Add("No sources added. `sources add <link>` adds a GitHub repository, a release page, a .wgt/.tpk link or a .json feed.");
        foreach (var e in entries)
        {
            lines.Add($"{e.Name}  [{e.Category}]{(e.Partner ? " (partner certificate)" : "")}");
            lines.Add("    " + e.Url);
            if (!string.Equals(e.Url, e.Fetches, StringComparison.OrdinalIgnoreCase))
                lines.Add("    reads " + e.Fetches);
        }

        return s.Out.Result(new { sources = entries }, lines, Output.Ok, Views.Sources(lines, s.Out.Unicode));
    }

    private static int Add(CliServices s)
    {
        // Arguments[0] is the verb, so the link is Arguments[1].
        if (s.Options.Arguments.Count < 2)
            return s.Out.Fail("sources add needs the link to add", Output.Usage);

        var source = new UserSource
        {
            Url = s.Options.Arguments[1].Trim(),
            Name = s.Options.Name ?? string.Empty,
            Category = s.Options.Category ?? "other",
            Partner = s.Options.Partner,
        };
        var existing = UserSources.Parse(s.Desktop.UserSourcesJson);
        // Only the "url" error is checked here. The duplicate code gets its own message; any other
        // url error is reported as an unreadable link.
        if (UserSources.Validate(source, existing).TryGetValue("url", out var error))
            return s.Out.Fail(error == "errUserSourceDuplicate"
                ? "this source is already in the list"
                : "not a source the installer can read: use a GitHub repository or release link, a direct link to a .wgt or .tpk file, or a link to a .json feed", Output.Usage);

        existing.Add(source);
        // Written back as the whole list in the desktop's format, replacing what was stored.
        s.Desktop.UserSourcesJson = UserSources.Serialize(existing);
        var entry = ToEntry(source);
        return s.Out.Result(new { added = entry },
            new[] { $"Added {entry.Name} ({entry.Kind}). `catalog` lists it from now on, here and in the desktop app." });
    }

    private static int Remove(CliServices s)
    {
        if (s.Options.Arguments.Count < 2)
            return s.Out.Fail("sources remove needs the link or the name of the source", Output.Usage);

        var query = s.Options.Arguments[1].Trim();
        var existing = UserSources.Parse(s.Desktop.UserSourcesJson);
        // Null when the query is not a link with a feed; the feed comparison is then skipped.
        var api = UserSources.ApiUrl(query);
        // The link as typed, its feed, or the name shown in the list.
        var matches = existing.Where(src =>
            (api is not null && string.Equals(UserSources.ApiUrl(src.Url), api, StringComparison.OrdinalIgnoreCase))
            || string.Equals(src.Url.Trim(), query, StringComparison.OrdinalIgnoreCase)
            || string.Equals(UserSources.DisplayName(src), query, StringComparison.OrdinalIgnoreCase)).ToList();

        if (matches.Count == 0)
            return s.Out.Fail($"no source matches '{query}'; `sources` lists them", Output.Usage);
        // Nothing is removed when the query is ambiguous; the matches are returned so the caller
        // can retry with a link.
        if (matches.Count > 1)
            return s.Out.Fail($"'{query}' matches {matches.Count} sources; use the link", Output.Usage,
                new { matches = matches.Select(ToEntry).ToList() });

        // Removes by reference, so only this one source goes, even if another has an equal link.
        existing.Remove(matches[0]);
        s.Desktop.UserSourcesJson = UserSources.Serialize(existing);
        var entry = ToEntry(matches[0]);
        return s.Out.Result(new { removed = entry },
            new[] { $"Removed {entry.Name}. Apps installed from it stay on the TV." });
    }

    /// <summary>What one stored source is, in the terms `catalog` uses.</summary>
    public static Entry ToEntry(UserSource source)
    {
        var name = UserSources.DisplayName(source);
        var url = source.Url.Trim();
        // The pasted link when there is no feed, so List prints no "reads" line for it.
        var feed = UserSources.ApiUrl(source.Url) ?? url;
        // Any kind not listed here, including one this switch does not know, is shown as
        // "unreadable" rather than failing.
        var kind = UserSources.Classify(source.Url) switch
        {
            UserSourceKind.GitHubRepo => "github repository",
            UserSourceKind.GitHubRelease => "github release",
            UserSourceKind.PackageFile => "file link",
            UserSourceKind.Feed => "feed",
            _ => "unreadable",
        };
        return new(name, url, kind, AppCategories.Normalize(source.Category), source.Partner, feed);
    }

    /// <param name="Fetches">The link that is actually read.
    /// The pasted one for a direct link, the feed for a repository or a release.</param>
    public sealed record Entry(string Name, string Url, string Kind, string Category, bool Partner, string Fetches);
}

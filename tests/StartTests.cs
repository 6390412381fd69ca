/*
 * Tests for the CLI's top-level behaviour: help, version, and usage errors. They also cover the
 * sources commands, which store user sources in settings.json without touching other settings, and
 * the classifying of links and naming of categories. Most tests run the CLI with its own data
 * folder, and the last two call UserSources.Classify and AppCategories.Normalize directly.
 */
using Apps2Samsung.Catalog;

namespace Apps2Samsung.Tests;

public class StartTests
{
    [Fact]
    public async Task HelpVersionAndUsageErrors()
    {
        var help = await Cli.RunAsync("install", "--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("--allow-remove", help.Out);
        var version = await Cli.RunAsync("--version");
        Assert.Matches(@"^apps2samsung-cli \d+\.\d+", version.Out);
        // An unknown command and an unknown option both exit 2.
        Assert.Equal(2, (await Cli.RunAsync("frobnicate")).Code);
        var bogus = await Cli.RunAsync("scan", "--bogus");
        Assert.Equal(2, bogus.Code);
        Assert.Contains("unknown option --bogus", bogus.Err);
    }

    [Fact]
    public async Task SourcesAddListRemoveKeepsOtherSettings()
    {
        var dir = Cli.DataDir();
        File.WriteAllText(Path.Combine(dir, "settings.json"), """{"LocalIp":"127.0.0.2","Theme":"Dark"}""");
        Assert.Equal(0, (await Cli.RunAsync("sources", "add", "github.com/owner/repo", "--name", "Mine", "--category", "games", "--data-dir", dir)).Code);
        // The same repository written with https, other letter case and .git counts as a
        // duplicate.
        var again = await Cli.RunAsync("sources", "add", "https://github.com/Owner/Repo.git", "--data-dir", dir);
        Assert.Equal(2, again.Code);
        Assert.Contains("already in the list", again.Err);
        Assert.Equal(2, (await Cli.RunAsync("sources", "add", "not-a-link", "--data-dir", dir)).Code);
        // A link straight to a package file takes its name from the file name: %20 is decoded and
        // the extension dropped, which gives "Solo Clock".
        Assert.Equal(0, (await Cli.RunAsync("sources", "add", "http://127.0.0.3/files/Solo%20Clock.wgt", "--data-dir", dir)).Code);
        var list = await Cli.RunAsync("sources", "--json", "--data-dir", dir);
        Assert.Contains("\"name\": \"Mine\"", list.Out);
        Assert.Contains("\"category\": \"games\"", list.Out);
        Assert.Contains("\"name\": \"Solo Clock\"", list.Out);
        Assert.Equal(2, (await Cli.RunAsync("sources", "remove", "nothing-here", "--data-dir", dir)).Code);
        Assert.Equal(0, (await Cli.RunAsync("sources", "remove", "Mine", "--data-dir", dir)).Code);
        var settings = File.ReadAllText(Path.Combine(dir, "settings.json"));
        // Theme was set before any source was added and must survive the add and remove rewrites.
        Assert.Contains("\"Theme\": \"Dark\"", settings);
        Assert.DoesNotContain("Mine", settings);
    }

    [Theory]
    [InlineData("owner/repo", UserSourceKind.GitHubRepo)]
    [InlineData("https://github.com/o/r/releases/tag/v1.2", UserSourceKind.GitHubRelease)]
    [InlineData("https://host/path/App.tpk", UserSourceKind.PackageFile)]
    [InlineData("https://host/apps.json", UserSourceKind.Feed)]
    [InlineData("https://host/page.html", UserSourceKind.Unreadable)]
    public void SourceLinksAreClassified(string link, UserSourceKind kind)
        => Assert.Equal(kind, UserSources.Classify(link));

    [Fact]
    public void CategoriesAreNormalized()
    {
        // Surrounding spaces, capital letters and the accent are all removed; a name that is not a
        // known category becomes "other".
        Assert.Equal("games", AppCategories.Normalize("  GÁMES "));
        Assert.Equal("other", AppCategories.Normalize("cooking"));
    }
}

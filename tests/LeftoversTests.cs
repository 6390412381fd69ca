using System.IO.Compression;
using System.Text.Json;
using Apps2Samsung.Agent;
using Apps2Samsung.Sdb;
using Apps2Samsung.Stubs.Tv;

namespace Apps2Samsung.Tests;

public class LeftoversTests
{
    private const string Ip = "127.0.0.70";
    private readonly string _dir = Cli.DataDir();

    /// <summary>
    /// xUnit builds the class anew for each test, so every test gets settings.json rewritten before
    /// it runs.
    /// </summary>
    public LeftoversTests() => File.WriteAllText(Path.Combine(_dir, "settings.json"), """{"UserCustomIP":"127.0.0.2"}""");

    /// <summary>
    /// The command and its --tv and --data-dir options come first, and the test's own arguments
    /// follow them.
    /// </summary>
    private Task<(int Code, string Out, string Err)> Run(params string[] args) => Cli.RunAsync(["leftovers", "--tv", Ip, "--data-dir", _dir, .. args]);

    /// <summary>A TV whose staging folder holds the files (2 KB each), and a profile covering it.</summary>
    private async Task<TvStub> Tv(params string[] files)
    {
        var tv = await TvStub.StartAsync("--ip", Ip);
        Cli.Profile(_dir, duids: tv.Duid);
        // Each file is 2048 zero bytes, which is where the "2 KB freed" in the clear test comes
        // from.
        foreach (var name in files) File.WriteAllBytes(Path.Combine(tv.Staging, name), new byte[2048]);
        return tv;
    }

    /// <summary>Installs the agent's package at another version, as an earlier build carried it.</summary>
    private async Task InstallAgent(string version)
    {
        // The package is built outside _dir and holds only config.xml, which is enough to carry
        // the agent's id and the chosen version into the install command.
        var wgt = Path.Combine(Cli.DataDir(), "agent.wgt");
        using (var zip = ZipFile.Open(wgt, ZipArchiveMode.Create))
        using (var config = new StreamWriter(zip.CreateEntry("config.xml").Open()))
            config.Write($"""<widget xmlns="http://www.w3.org/ns/widgets" xmlns:tizen="http://tizen.org/ns/widgets" version="{version}"><tizen:application id="A2SDbgAgt.Agent" package="A2SDbgAgt"/></widget>""");
        Assert.Equal(0, (await Cli.RunAsync("install", wgt, "--tv", Ip, "--data-dir", _dir)).Code);
    }

    [Fact]
    public async Task ListInstallsTheAgentOnceListsTheFolderAndStopsTheAgent()
    {
        // The count of 2 below is Old.WGT (an upper-case extension still counts) plus the agent's
        // own A2SDbgAgt.wgt; x.wgt.bak is kept and notes.txt is another file.
        await using var tv = await Tv("Old.WGT", "notes.txt", "x.wgt.bak");
        var r = await Run();
        Assert.Equal(0, r.Code);
        Assert.Matches(@"Old\.WGT .+ package", r.Out);
        Assert.Matches(@"x\.wgt\.bak .+ kept", r.Out);
        Assert.Contains("2 package(s) left over", r.Out);
        Assert.DoesNotContain(TvStub.AgentId, tv.Running);
        // A second run must reuse the agent: across both runs the log holds exactly one install
        // line for it.
        Assert.Equal(0, (await Run()).Code);
        Assert.Single(tv.Log, l => l.StartsWith("sdbd: installed A2SDbgAgt"));
    }

    [Fact]
    public async Task DeleteTakesOneFileAndAnUnknownNameListsWhatIsThere()
    {
        await using var tv = await Tv("Old.wgt", "notes.txt");
        // The name is matched without regard to case, and "left" is 2 because Old.wgt and
        // A2SDbgAgt.wgt remain.
        var r = await Run("--delete", "NOTES.TXT", "--json");
        Assert.Equal(0, r.Code);
        Assert.Equal(2, JsonDocument.Parse(r.Out).RootElement.GetProperty("left").GetInt32());
        Assert.False(File.Exists(Path.Combine(tv.Staging, "notes.txt")));
        var unknown = await Run("--delete", "gone.wgt");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("There: A2SDbgAgt.wgt, Old.wgt", unknown.Err);
    }

    [Fact]
    public async Task ClearTakesEveryPackageItCanAndKeepsOtherFiles()
    {
        // Together with the agent's package there are four packages here; c.wgt is locked, so the
        // first clear takes the other three and exits 1.
        await using var tv = await Tv("a.wgt", "b.TPK", "c.wgt", "notes.txt");
        tv.LockedStaging.Add("c.wgt");
        var partial = await Run("--clear");
        Assert.Equal(1, partial.Code);
        // Out and Err are joined because the check only needs the text, wherever the command
        // writes it.
        Assert.Contains("Deleted 3 package(s); 1 could not be deleted: c.wgt: EACCES", partial.Out + partial.Err);
        Assert.Equal(["c.wgt", "notes.txt"], Directory.GetFiles(tv.Staging).Select(Path.GetFileName).Order());
        tv.LockedStaging.Clear();
        // With the lock gone only c.wgt is left to take: 1 package of 2048 bytes, shown as 2 KB.
        Assert.Contains("Deleted 1 package(s), 2 KB freed.", (await Run("--clear")).Out);
        Assert.Equal(["notes.txt"], Directory.GetFiles(tv.Staging).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ClearWithNoPackageSendsNoDelete()
    {
        await using var tv = await Tv("notes.txt");
        // The first run installs the agent, which leaves A2SDbgAgt.wgt behind; deleting it leaves
        // no package in the folder at all.
        Assert.Equal(0, (await Run()).Code);
        File.Delete(Path.Combine(tv.Staging, "A2SDbgAgt.wgt"));
        var r = await Run("--clear");
        Assert.Equal(0, r.Code);
        Assert.Contains("1 other file there", r.Out);
        Assert.DoesNotContain(tv.Log, l => l.Contains("/staging/clear"));
    }

    [Fact]
    public async Task AnOlderAgentIsReplaced()
    {
        await using var tv = await Tv();
        await InstallAgent("1.0.0");
        Assert.Equal(0, (await Run()).Code);
        // The command brings the agent up to 1.2.0 when it finds 1.0.0 on the TV.
        Assert.Contains("sdbd: installed A2SDbgAgt.Agent 1.2.0", tv.Log);
    }

    [Fact]
    public async Task AnAgentTheInstallLeftOlderKeepsItsVersionAndTheThresholdsFollowIt()
    {
        await using var tv = await Tv();
        await using var sdb = new InProcessSdbEngine { LocalIp = "127.0.0.2" };
        // Each pair gives an agent version and the staging and staged-delete support expected from
        // it: 1.0.0 has neither, 1.1.0 has staging only.
        foreach (var (version, staging, delete) in new[] { ("1.0.0", false, false), ("1.1.0", true, false) })
        {
            await InstallAgent(version);
            // AttachCurrentAsync attaches to the agent that is already installed and leaves it as
            // it is, so the flags reflect the version just installed.
            await using var agent = await DebugAgentClient.AttachCurrentAsync(sdb, Ip, (_, _) => Task.FromResult(true), _ => { }, new Progress<string>(), default);
            Assert.Equal((staging, delete), (agent.SupportsStaging, agent.SupportsStagedDelete));
        }
    }
}

using System.IO.Compression;
using Apps2Samsung.Agent;
using Apps2Samsung.Packaging;
using Apps2Samsung.Sdb;
using Apps2Samsung.Stubs.Tv;

namespace Apps2Samsung.Tests;

public class LeftoversTests
{
    private const string Ip = "127.0.0.70", Tmp = "/home/owner/share/tmp/sdk_tools/tmp/";
    private readonly string _dir = Cli.DataDir();
    private readonly InProcessSdbEngine _sdb = new() { LocalIp = "127.0.0.2" };
    private Certificate.SigningProfile? _profile;

    /// <summary>Installs a package as the installer will: signed, pushed, `0 vd_appinstall`.</summary>
    private async Task<bool> Install(string wgt, Action<string> report)
    {
        var ids = WidgetSigner.Sign(wgt, _profile ??= Cli.Profile(_dir));
        await _sdb.PushAsync(Ip, wgt, Tmp + Path.GetFileName(wgt));
        return (await _sdb.ShellAsync(Ip, $"0 vd_appinstall {ids.PackageId} {Tmp}{Path.GetFileName(wgt)}")).Output.Contains("install completed");
    }

    private Task<DebugAgentClient> Attach(Func<string, Action<string>, Task<bool>>? install = null)
        => DebugAgentClient.AttachCurrentAsync(_sdb, Ip, install ?? Install, _ => { }, new Progress<string>(), default);

    /// <summary>An agent package of another version, as an earlier build carried.</summary>
    private async Task InstallAgent(string version)
    {
        var wgt = Path.Combine(_dir, "old.wgt");
        using (var zip = ZipFile.Open(wgt, ZipArchiveMode.Create))
        using (var config = new StreamWriter(zip.CreateEntry("config.xml").Open()))
            config.Write($"""<widget xmlns="http://www.w3.org/ns/widgets" xmlns:tizen="http://tizen.org/ns/widgets" version="{version}"><tizen:application id="A2SDbgAgt.Agent" package="A2SDbgAgt"/></widget>""");
        Assert.True(await Install(wgt, _ => { }));
        File.Delete(Path.Combine(_dir, "old.wgt"));
    }

    [Fact]
    public async Task ListInstallsTheAgentOnceAndStopsIt()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        File.WriteAllBytes(Path.Combine(tv.Staging, "Old.WGT"), new byte[300]);
        File.WriteAllText(Path.Combine(tv.Staging, "notes.txt"), "x");
        await using (var agent = await Attach())
        {
            Assert.True(agent.SupportsStagedDelete);
            var staging = await agent.ListStagingAsync(default);
            Assert.Equal(["A2SDbgAgt.wgt", "Old.WGT", "notes.txt"], staging.Files.Select(f => f.Name));
            Assert.Equal(2, staging.Packages.Count());
        }
        Assert.DoesNotContain(TvStub.AgentId, tv.Running);
        await (await Attach()).DisposeAsync();
        Assert.Single(tv.Log, l => l.StartsWith("sdbd: installed A2SDbgAgt"));
    }

    [Fact]
    public async Task DeleteAndClear()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        foreach (var n in new[] { "a.wgt", "b.tpk", "c.wgt", "notes.txt" }) File.WriteAllBytes(Path.Combine(tv.Staging, n), new byte[100]);
        tv.LockedStaging.Add("c.wgt");
        await using var agent = await Attach();
        var staging = await agent.ListStagingAsync(default);
        await agent.DeleteStagedFileAsync(staging.Files.First(f => f.Name == "notes.txt"), default);
        var r = await agent.ClearStagingAsync(default);
        Assert.Equal(["A2SDbgAgt.wgt", "a.wgt", "b.tpk"], r.Deleted.Select(f => f.Name));
        Assert.StartsWith("c.wgt: EACCES", Assert.Single(r.Failed));
        Assert.Equal(["c.wgt"], Directory.GetFiles(tv.Staging).Select(Path.GetFileName));
    }

    [Fact]
    public async Task AnOlderAgentIsReplacedAndOneThatStaysOlderKeepsItsVersion()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        await InstallAgent("1.1.0");
        await using (var kept = await Attach((_, _) => Task.FromResult(true)))
            Assert.Equal((true, false), (kept.SupportsStaging, kept.SupportsStagedDelete));
        await using (var agent = await Attach())
            Assert.Equal(new Version(1, 2, 0), agent.AgentVersion);
    }
}

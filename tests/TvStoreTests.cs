using Apps2Samsung.Localization;
using Apps2Samsung.Sdb;
using Apps2Samsung.Stubs.Tv;
using Apps2Samsung.TvStore;

namespace Apps2Samsung.Tests;

/// <summary>`tvstore --tv IP` and `tvstore log` against a TV stand-in that plays TV-Store.</summary>
public class TvStoreTests
{
    private const string Ip = "127.0.0.60";
    private readonly string _dir = Cli.DataDir();

    public TvStoreTests() => File.WriteAllText(Path.Combine(_dir, "settings.json"), """{"UserCustomIP":"127.0.0.2"}""");

    private Task<(int Code, string Out, string Err)> Run(params string[] args) => Cli.RunAsync([.. args, "--data-dir", _dir]);

    [Fact]
    public async Task ArmingLaunchesTvStoreAndHandsItEveryProfileTheCoveringOneFirst()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip, "--tvstore", "installed");
        // The first profile covers this TV's DUID and the second covers another TV, so both are
        // handed over but only the first is named as covering.
        Cli.Profile(_dir, "Samsung - Public", 300, tv.Duid);
        Cli.Profile(_dir, "Samsung - Partner", 300, "DUIDOFANOTHERTV");
        var r = await Run("tvstore", "--tv", Ip);
        Assert.Equal(0, r.Code);
        Assert.Contains($"TV-Store v0.4.0 on {Ip} is armed with Samsung - Public (DUID {tv.Duid}).", r.Out);
        // The advice names the TV's own address as the Host PC IP.
        Assert.Contains($"set Host PC IP in the TV's Developer Mode to {Ip}", r.Out);
        Assert.Equal(["Samsung - Public", "Samsung - Partner"], tv.ArmedProfiles);
        using var http = new HttpClient();
        // Port 8077 on the TV serves TV-Store's status, which has to report armed after the
        // command.
        Assert.Contains("\"armed\":true", await http.GetStringAsync($"http://{Ip}:8077/status"));
    }

    [Fact]
    public async Task TheLogIsSavedHereOrToTheGivenFileAndRefusedWhileTvStoreIsClosed()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip, "--tvstore", "installed");
        // log without --tv is a usage error, exit 2.
        Assert.Equal(2, (await Run("tvstore", "log")).Code);
        var closed = await Run("tvstore", "log", "--tv", Ip);
        Assert.Equal(1, closed.Code);
        Assert.Contains($"TV-Store is not open on {Ip}", closed.Err);

        // Launching the store app opens TV-Store, so log can now be read.
        Assert.Equal(0, (await Run("launch", "A2STVStore.Store", "--tv", Ip)).Code);
        var here = Environment.CurrentDirectory;
        // The current directory belongs to the whole process, so it is restored in finally even
        // when the run fails.
        Environment.CurrentDirectory = _dir;
        try { Assert.Equal(0, (await Run("tvstore", "log", "--tv", Ip)).Code); }
        finally { Environment.CurrentDirectory = here; }
        var saved = Assert.Single(Directory.GetFiles(_dir, $"tvstore_{Ip}_*.log"));
        // The saved file's name ends in a date and time of eight and six digits.
        Assert.Matches(@"_\d{8}-\d{6}\.log$", saved);
        Assert.Contains("TV-Store 0.4.0 started", File.ReadAllText(saved));

        var file = Path.Combine(_dir, "store.log");
        Assert.Equal(0, (await Run("tvstore", "log", "--tv", Ip, "-o", file)).Code);
        Assert.Contains("started", File.ReadAllText(file));
    }

    [Fact]
    public async Task ATvWithoutTvStoreOrWithTheOldOneIsToldToInstallIt()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        Assert.Equal(2, (await Run("tvstore")).Code);
        var none = await Run("tvstore", "--tv", Ip);
        Assert.Equal(1, none.Code);
        Assert.Contains($"TV-Store (A2STVStore) is not installed on {Ip}.", none.Err);
        // A TV-Store under the package id A2SStore001 is reported as the old one rather than as
        // missing.
        tv.Apps.Add(new TvApp("A2SStore001.Store", "TV-Store", "0.1.0", "A2SStore001", true, false));
        Assert.Contains("An old TV-Store (A2SStore001.Store) is installed", (await Run("tvstore", "--tv", Ip)).Err);
    }

    [Fact]
    public async Task ATvStoreInstalledUnderARenamedPackageCountsAsInstalled()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        tv.Apps.Add(new TvApp("Ab12Cd34Ef.Store", "TV-Store", "0.4.0", "Ab12Cd34Ef", true, false));
        await using var sdb = new InProcessSdbEngine { LocalIp = "127.0.0.2" };
        // The rename maps A2STVStore to Ab12Cd34Ef for this TV's DUID, which is how the renamed
        // package gets recognised.
        var renames = $$"""[{"tvDuid":"{{tv.Duid}}","originalPackageId":"A2STVStore","newPackageId":"Ab12Cd34Ef"}]""";
        // With an empty rename list the renamed package is not matched, so the state is
        // NotInstalled.
        Assert.Equal(TvStoreInstallState.NotInstalled, await TvStorePackage.GetInstallStateAsync(sdb, Ip, "[]"));
        Assert.Equal(TvStoreInstallState.Installed, await TvStorePackage.GetInstallStateAsync(sdb, Ip, renames));
    }

    [Theory]
    [InlineData("127.0.0.60", "127.0.0.60", TvStoreNextStep.Done)]
    [InlineData("127.0.0.1", "127.0.0.60", TvStoreNextStep.Done)]
    [InlineData("127.0.0.2", "127.0.0.60", TvStoreNextStep.ChangeHostPcIp)]
    [InlineData("", "127.0.0.60", TvStoreNextStep.CheckHostPcIp)]
    public void TheNextStepDependsOnWhetherHostPcIpNamesTheTvItself(string developerIp, string ownIp, TvStoreNextStep step)
    {
        Assert.Equal(step, TvStoreNextSteps.For(developerIp, ownIp));
        // Each message is formatted with the version as argument 0 and the TV's address as
        // argument 1, and both must appear in the text.
        var text = string.Format(new LocalizationCatalog().GetString(TvStoreNextSteps.MessageKey(step)), "0.4.0", ownIp);
        Assert.Contains("v0.4.0", text);
        Assert.Contains(ownIp, text);
    }
}

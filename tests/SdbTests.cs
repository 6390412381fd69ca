/*
 * Tests for the SDB commands (launch, uninstall, installed) against a TvStub. They also test the
 * wire reader on slow streams and the parser for the TV's app list. Run adds the TV address, the
 * local IP and the test's data folder after each command. The uninstall test pushes and installs a
 * signed package through InProcessSdbEngine, the same way install does, before it removes the
 * package. Trickle hands out at most three bytes per read, so SdbMessage.ReadAsync has to keep
 * reading until a message is complete.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Apps2Samsung.Sdb;
using Apps2Samsung.Stubs.Tv;
using TizenSdb.SdbClient;

namespace Apps2Samsung.Tests;

public class SdbTests
{
    /// <summary>
    /// Tmp is the folder on the TV that the package is pushed into.
    /// </summary>
    private const string Ip = "127.0.0.30", Tmp = "/home/owner/share/tmp/sdk_tools/tmp/";

    // One data folder per test, so later connections sign with the key the first one offered.
    private readonly string _dir = Cli.DataDir();

    private Task<(int Code, string Out, string Err)> Run(params string[] args)
        => Cli.RunAsync([.. args, "--tv", Ip, "--local-ip", "127.0.0.2", "--data-dir", _dir]);

    [Fact]
    public async Task LaunchStartsAnAppAndAnUnknownIdFailsWithTheTvsWords()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        // A known id starts, and the app shows up in the TV's running list.
        Assert.Equal(0, (await Run("launch", "YouTubeTV.Tizen")).Code);
        Assert.Contains("YouTubeTV.Tizen", tv.Running);
        // An app's title given as its id.
        var unknown = await Run("launch", "Quick Notes");
        Assert.Equal(1, unknown.Code);
        // The error carries the TV's own "launch failed[" text rather than the CLI's wording.
        Assert.Contains("launch failed[", unknown.Err);
    }

    [Fact]
    public async Task UninstallRemovesAPushedAppAndTheTvRefusesAStoreApp()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip);
        // uninstall without an id is a usage error, exit 2.
        Assert.Equal(2, (await Run("uninstall")).Code);

        // A package bigger than one DATA chunk, pushed and installed as the install command will.
        var wgt = Path.Combine(_dir, "Demo.wgt");
        using (var zip = ZipFile.Open(wgt, ZipArchiveMode.Create))
        {
            using (var config = new StreamWriter(zip.CreateEntry("config.xml").Open()))
                config.Write("""<widget xmlns="http://www.w3.org/ns/widgets" xmlns:tizen="http://tizen.org/ns/widgets" version="1.2.0"><tizen:application id="DemoPkg01.Demo" package="DemoPkg01"/><name>Demo</name></widget>""");
            // The bytes are stored without compression, so the archive stays above 150,000 bytes.
            using (var noise = zip.CreateEntry("noise.bin", CompressionLevel.NoCompression).Open())
                noise.Write(RandomNumberGenerator.GetBytes(150_000));
        }
        Apps2Samsung.Packaging.WidgetSigner.Sign(wgt, Cli.Profile(_dir));
        await using (var sdb = new InProcessSdbEngine { LocalIp = "127.0.0.2" })
        {
            await sdb.PushAsync(Ip, wgt, Tmp + "Demo.wgt");
            Assert.Contains("install completed", (await sdb.ShellAsync(Ip, $"0 vd_appinstall DemoPkg01 {Tmp}Demo.wgt")).Output);
        }
        // The copy in staging must match the local file byte for byte, which shows the multi-chunk
        // push arrived intact.
        Assert.Equal(File.ReadAllBytes(wgt), File.ReadAllBytes(Path.Combine(tv.Staging, "Demo.wgt")));

        var title = await Run("uninstall", "Demo App");
        // A title is not an id, so the TV answers with its own -2 failure.
        Assert.Contains("uninstall failed[-2]", title.Err);
        Assert.Equal(0, (await Run("uninstall", "DemoPkg01.Demo")).Code);
        Assert.DoesNotContain(tv.Apps, a => a.Id == "DemoPkg01.Demo");
        var store = await Run("uninstall", "YouTubeTV.Tizen");
        Assert.Equal(1, store.Code);
        Assert.Contains("can only be removed from the TV's own Apps settings", store.Err);
    }

    [Fact]
    public async Task ATvWhoseDeveloperIpIsAnotherAddressFailsQuickly()
    {
        await using var tv = await TvStub.StartAsync("--ip", Ip, "--developer-ip", "127.0.0.9");
        var clock = Stopwatch.StartNew();
        var r = await Run("installed");
        Assert.Equal(1, r.Code);
        Assert.Contains("must name this machine (127.0.0.2) as Host PC IP", r.Err);
        // A wrong Host PC IP must be reported at once rather than after connection timeouts, so
        // the command has 10 seconds.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task MessagesAreReadWholeHoweverTheBytesArrive()
    {
        // Two messages sit back to back in one buffer, so the reader must stop exactly at the end
        // of the first.
        var bytes = new SdbMessage(SdbMessage.Wrte, 7, 3, "hello, TV").ToBytes().Concat(new SdbMessage(SdbMessage.Clse, 7, 3, []).ToBytes()).ToArray();
        var stream = new Trickle(bytes);
        var first = await SdbMessage.ReadAsync(stream, default);
        Assert.Equal((SdbMessage.Wrte, 7u, 3u, "hello, TV"), (first.Command, first.Arg0, first.Arg1, Encoding.UTF8.GetString(first.Data)));
        Assert.Equal(SdbMessage.Clse, (await SdbMessage.ReadAsync(stream, default)).Command);
        // Once both messages have been read the stream is empty, and a third read throws
        // EndOfStreamException.
        await Assert.ThrowsAsync<EndOfStreamException>(() => SdbMessage.ReadAsync(stream, default));
        // Flipping one bit in the first message's header makes the reader reject it with
        // InvalidDataException.
        bytes[20] ^= 1;
        await Assert.ThrowsAsync<InvalidDataException>(() => SdbMessage.ReadAsync(new Trickle(bytes), default));
    }

    [Fact]
    public void AnAppListIsParsedAndOtherTextThrowsWithTheTvsWords()
    {
        // Records are split by dashed lines, and each line is key = value; the title keeps
        // everything after the first "=", which gives "One = 1".
        var apps = TizenInstalledApps.ParseOrThrow("""
            ----------
            app_tizen_id     = a.One
            app_title        = One = 1
            app_version      =
            app_install_date = 2024-01-02 03:04:05
            app_removable    = 1
            ----------
            app_tizen_id     = b.Two
            app_removable    = 0
            ----------
            """);
        Assert.Equal(["a.One", "b.Two"], apps.Select(a => a.TizenId));
        // An empty app_version becomes null, and app_removable 1 becomes true.
        Assert.Equal(("One = 1", null, "2024-01-02 03:04:05", true), (apps[0].DisplayName, apps[0].Version, apps[0].InstallDate, apps[0].IsRemovable));
        // Without an app_title, DisplayName falls back to the app's id.
        Assert.Equal(("b.Two", false), (apps[1].DisplayName, apps[1].IsRemovable));
        // A list holding only a separator gives no apps and no error.
        Assert.Empty(TizenInstalledApps.ParseOrThrow("----------\n"));
        var e = Assert.Throws<InvalidOperationException>(() => TizenInstalledApps.ParseOrThrow("error: vd_applist is not permitted\n"));
        Assert.Contains("vd_applist is not permitted", e.Message);
    }

    /// <summary>Hands out at most three bytes a read, as a slow network may.</summary>
    private sealed class Trickle(byte[] bytes) : MemoryStream(bytes)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            => base.ReadAsync(buffer[..Math.Min(3, buffer.Length)], ct);
    }
}

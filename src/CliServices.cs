/*
 * Builds every shared service in the constructor, in an order where later steps read earlier ones.
 * The data folder is fixed first, settings are read from it, and the configuration merges the
 * command-line options over the saved settings. HTTP, the in-process SDB engine, networking, the
 * catalogue, login, certificates and the installer are then wired on top. DisposeAsync releases
 * the SDB engine, the HTTP client and the output.
 */
namespace Apps2Samsung.Cli;

using System.Net.Http;
using Apps2Samsung.Catalog;
using Apps2Samsung.Certificate;
using Apps2Samsung.Configuration;
using Apps2Samsung.Helpers.Core;
using Apps2Samsung.Install;
using Apps2Samsung.Interfaces;
using Apps2Samsung.Packaging;
using Apps2Samsung.Sdb;
using Apps2Samsung.Services;
using TizenSdb.SdbClient;

/// <summary>
/// The services every command shares, built once from the parsed options.
/// </summary>
public sealed class CliServices : IAsyncDisposable
{
    public const int ExitOk = Output.Ok, ExitFailure = Output.Failed, ExitUsage = Output.Usage;

    public CliOptions Options { get; }

    public Output Out { get; }

    public CliAppConfig Config { get; }

    public DesktopSettings Desktop { get; }

    public HttpClient Http { get; }

    public InProcessSdbEngine Sdb { get; }

    public INetworkService Network { get; }

    public CatalogLoader Catalog { get; }

    public CertificateProvisioningService Provisioning { get; }

    public PackageInstaller Installer { get; }

    public Apps2Samsung.Localization.LocalizationCatalog Strings { get; }

    public CliServices(CliOptions options)
    {
        Options = options;
        Out = new Output(options);
        // This must come before anything reads CliPaths, because DesktopSettings, CliDir and the
        // SDB key folder below are all resolved under DataDir.
        CliPaths.Use(options.DataDir);
        Directory.CreateDirectory(CliPaths.CliDir);

        Desktop = new DesktopSettings(CliPaths.DataDir);
        // Command-line values win. ManualDuids and LocalIp fall back to the saved desktop values
        // when the option is empty or absent.
        Config = new CliAppConfig(Desktop)
        {
            GitHubToken = options.GitHubToken,
            DeletePreviousInstall = options.RemoveFirst,
            KeepWgtFile = options.Keep,
            ShowAllJellyfinVersions = options.AllVersions,
            ForceSamsungLogin = options.ForceLogin,
            ManualDuids = string.IsNullOrWhiteSpace(options.ManualDuids) ? Desktop.ManualDuids : options.ManualDuids,
            LocalIp = options.LocalIp ?? Desktop.LocalIp,
        };

        Http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("Apps2Samsung-CLI");

        // Keys live next to everything else.
        SdbTcpDevice.KeyDirectory = CliPaths.CliDir;
        // SdbTcpDevice.KeyDirectory is a static property, so the assignment just above applies to
        // the whole process.
        Sdb = new InProcessSdbEngine();
        InProcessSdbEngine.ClearCompetingSdbServer = ProcessHelper.KillSdbServers;

        Network = new NetworkService(null, null, () => Desktop.UserCustomIp, 64, null);

        // The loader invokes this lambda, so saved sources are reread from settings each time, and
        // the --source links are appended after them.
        Catalog = new CatalogLoader(Http, options.GitHubToken, () => UserSources.Parse(Desktop.UserSourcesJson).Concat(options.Sources.Select(link => new UserSource { Url = link })).ToList());

        Strings = new Apps2Samsung.Localization.LocalizationCatalog();

        // --no-browser turns off opening a browser, and the wait uses --login-timeout seconds,
        // which default to 300.
        var login = new BrowserSamsungLogin(!options.NoBrowser, TimeSpan.FromSeconds(options.LoginTimeoutSeconds), Out.Progress);
        var certificates = new TizenCertificateService(Http, CertificateEndpoints.Default);
        Provisioning = new CertificateProvisioningService(certificates, login);

        Installer = new PackageInstaller(
            Sdb,
            Config,
            new IPackagePatcher[] { new UserSettingsPatcher(Config), new TvStoreAddressPatcher() });
    }

    public async ValueTask DisposeAsync()
    {
        // The SDB engine is disposed first, since its disposal is asynchronous and the other two
        // are synchronous.
        await Sdb.DisposeAsync();
        Http.Dispose();
        Out.Dispose();
    }
}

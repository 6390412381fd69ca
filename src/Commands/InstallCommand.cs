using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Apps2Samsung.Catalog;
using Apps2Samsung.Certificate;
using Apps2Samsung.Install;
using Apps2Samsung.Localization;
using Apps2Samsung.Models;
using Apps2Samsung.Packaging;
using Apps2Samsung.Sdb;
using Apps2Samsung.Services;
using Apps2Samsung.TvStore;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// `install &lt;app|file&gt; --tv &lt;ip&gt;`: a catalog app or a local package onto a TV. Everything that
/// can be refused without the TV (the name, the file, the release, the --set values, root) is checked
/// before anything is downloaded; then the pre-install checks, the DUID over SDB, the download, the
/// certificate and the install. A TV that the checks stop or SDB cannot reach, but that runs
/// TV-Store, gets the package on TV-Store's upload page instead.
/// </summary>
public static class InstallCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        var target = s.Options.Arguments.FirstOrDefault();
        var ip = s.Options.Tv;
        if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(ip))
            return s.Out.Fail("usage: apps2samsung-cli install <app|file> --tv <ip>   (`install --help` for the options)", Output.Usage);
        try
        {
            return await InstallAsync(s, target, ip, ct);
        }
        catch (Stop stop)
        {
            return s.Out.Fail(stop.Message, stop.Code);
        }
        catch (PackageInstallException ex)
        {
            return s.Out.Fail(ex.Message, Output.Failed);
        }
        catch (PackageSignException ex)
        {
            return s.Out.Fail("Signing failed: " + ex.Message, Output.Failed);
        }
        catch (CertificateNotYetValidException ex)
        {
            return s.Out.Fail(ex.Message, Output.Failed, new { valid_from = ex.Result.ValidFromLocal });
        }
    }

    private static async Task<int> InstallAsync(CliServices s, string target, string ip, CancellationToken ct)
    {
        if (s.Options.NewId && s.Options.OwnId)
            throw new Stop("--new-id and --own-id are one or the other.", Output.Usage);

        // A name ending in .wgt or .tpk, or a file that is there, is a local package.
        var local = File.Exists(target) || target.EndsWith(".wgt", StringComparison.OrdinalIgnoreCase)
                    || target.EndsWith(".tpk", StringComparison.OrdinalIgnoreCase);
        GitHubRelease? app = null;
        ReleaseAsset? asset = null;
        if (local)
        {
            if (!File.Exists(target)) throw new Stop("No such file: " + target, Output.Usage);
            if (s.Options.File is not null || s.Options.Version is not null || s.Options.Settings.Count > 0 || s.Options.NewId || s.Options.OwnId)
                throw new Stop("--file, --version, --set, --new-id and --own-id are for catalog apps: a local file is installed as it is.", Output.Usage);
        }
        else
        {
            (app, asset) = await ResolveAsync(s, target, ip, ct);
        }

        // Checks first; SDB is tried only when they pass (or --yes), TV-Store when either gives up.
        var viaTvStore = s.Options.ViaTvStore;
        string? duid = null;
        if (viaTvStore)
        {
            if (!await TvStoreClient.IsRunningAsync(ip, ct))
                throw new Stop($"TV-Store does not answer on {ip} (port 8077): open TV-Store on the TV, then run this again.", Output.Failed);
        }
        else
        {
            var problems = await ChecksAsync(s, ip, ct);
            if (problems.Count > 0 && !s.Options.Yes)
            {
                if (!await TvStoreClient.IsRunningAsync(ip, ct))
                    throw new Stop(string.Join(" ", problems) + " (--yes installs anyway: a TV can misreport.)", Output.Stopped);
                foreach (var problem in problems) s.Out.Warn(problem);
                s.Out.Warn($"TV-Store: it runs on {ip}, so the package goes to its upload page instead of over SDB");
                viaTvStore = true;
            }
            else
            {
                foreach (var problem in problems) s.Out.Warn(problem);
                s.Out.Progress($"Reading the DUID of {ip}…");
                try { duid = await TizenDuidReader.ReadAsync(s.Sdb, ip, 1, s.Out.Progress); }
                catch (InvalidOperationException ex)
                {
                    if (!await TvStoreClient.IsRunningAsync(ip, ct))
                        throw new Stop($"{ip} can't be reached over SDB: {ex.Message}", Output.Failed);
                    s.Out.Warn($"SDB: {ip} can't be reached ({ex.Message}); TV-Store runs there, so the package goes to its upload page");
                    viaTvStore = true;
                }
            }
        }

        var path = local ? Path.GetFullPath(target) : await DownloadAsync(s, asset!, ct);
        var renamesBefore = s.Config.PackageIdRenamesJson;
        try
        {
            var (packageId, appId) = viaTvStore
                ? await UploadAsync(s, ip, path, asset, ct)
                : await InstallOverSdbAsync(s, ip, duid!, path, app, asset, ct);

            if (app is not null && (app.Assets.Count > 1 || s.Options.File is not null))
                Remember(s, new InstalledVariant(ip, app.Name, asset!.FileName));

            var name = app?.Name ?? Path.GetFileName(path);
            // The catalog's versions are those of its newest release, so an older one is named by its tag.
            var version = s.Options.Version is not null ? app?.TagName : asset?.PackageVersion ?? app?.TagName;
            var line = viaTvStore
                ? $"{name} is waiting on TV-Store's upload page on {ip}: press Install there on the TV."
                : $"Installed {name}{(version is null ? "" : " " + version)} on {ip} ({appId}).";
            return s.Out.Result(new
            {
                ok = true, tv = ip, app = app?.Name, file = asset?.FileName ?? Path.GetFileName(path), version,
                via = viaTvStore ? "tvstore" : "sdb", packageId, appId,
            }, [line], Output.Ok, Views.Done([line], s.Out.Unicode, ("package", packageId), ("app id", appId)));
        }
        catch
        {
            // A rename record changed for an install that did not happen is put back.
            if (s.Config.PackageIdRenamesJson != renamesBefore) s.Config.PackageIdRenamesJson = renamesBefore;
            throw;
        }
        finally
        {
            if (!local && !s.Config.KeepWgtFile) File.Delete(path);
        }
    }

    /// <summary>Signs and installs over SDB, after applying --new-id / --own-id to this TV's rename record.</summary>
    private static async Task<(string PackageId, string AppId)> InstallOverSdbAsync(CliServices s, string ip, string duid, string path,
        GitHubRelease? app, ReleaseAsset? asset, CancellationToken ct)
    {
        if (asset is not null && (s.Options.NewId || s.Options.OwnId))
        {
            var original = WidgetSigner.ReadIds(path).PackageId;
            var renames = s.Config.PackageIdRenamesJson;
            if (s.Options.OwnId)
                s.Config.PackageIdRenamesJson = PackageIdRenameStore.Remove(renames, duid, original);
            // A TV that already has a new id for the app keeps it, so the same tile is updated.
            else if (PackageIdRenameStore.Find(renames, duid, original) is null)
                s.Config.PackageIdRenamesJson = PackageIdRenameStore.Set(renames, new PackageIdRename(duid, original, NewPackageId()));
        }

        var needsPartner = (app?.RequiresPartner ?? false) || WgtPrivileges.RequiresPartner(path);
        SigningProfile profile;
        if (Certificates.UseTizen(s))
        {
            profile = (await Certificates.EnsureTizenAsync(s, Certificates.TizenLevel(s, needsPartner))).Item1;
        }
        else
        {
            // The DUID was read already: no second trip to the TV.
            var level = CertificatePreference.ResolveLevel(Certificates.Preference(s), needsPartner);
            profile = (await Certificates.EnsureForDuidAsync(s, duid, level, ct)).Item1;
        }

        s.Config.OpenAfterInstall = s.Options.Launch;
        var installed = await s.Installer.InstallAsync(ip, path, profile, Progress(s), asset, ct,
            () => Task.FromResult(s.Options.AllowRemove));
        return (installed.PackageId, installed.AppId);
    }

    /// <summary>The package on TV-Store's upload page: a catalog file customized as for an install, not signed.</summary>
    private static async Task<(string PackageId, string AppId)> UploadAsync(CliServices s, string ip, string path, ReleaseAsset? asset,
        CancellationToken ct)
    {
        var work = Directory.CreateTempSubdirectory("a2s-tvstore-");
        try
        {
            var upload = asset is null ? path : Path.Combine(work.FullName, Path.GetFileName(path));
            var ids = asset is null ? WidgetSigner.ReadIds(path) : await s.Installer.CustomizeCopyAsync(ip, path, upload, asset, Progress(s), ct);
            s.Out.Progress($"Sending {Path.GetFileName(path)} to TV-Store's upload page on {ip}…");
            try { await TvStoreClient.UploadAsync(ip, upload, ct); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
            {
                throw new Stop(ex.Message, Output.Failed);
            }
            return (ids.PackageId, ids.AppId);
        }
        finally
        {
            work.Delete(true);
        }
    }

    /// <summary>The catalog app and file the name and options pick, with the --set values checked and stored.</summary>
    private static async Task<(GitHubRelease App, ReleaseAsset Asset)> ResolveAsync(CliServices s, string name, string ip, CancellationToken ct)
    {
        s.Out.Progress("Loading the app catalog…");
        var catalog = await s.Catalog.LoadAsync(s.Options.AllVersions || s.Options.Version is not null, ct);
        if (catalog.FailedProviders > 0)
            s.Out.Warn($"{catalog.FailedProviders} source(s) could not be read; their apps are missing from the catalog");
        // The same apps `catalog` shows: 18+ ones only with --adult.
        var visible = CommunityAppList.Visible(catalog.Entries, s.Options.Adult, true).ToList();
        var (best, candidates) = CatalogLoader.Find(visible, name);
        if (best is null)
            throw candidates.Count == 0
                ? new Stop($"No app in the catalog is called {name}; `apps2samsung-cli catalog` lists them.", Output.Failed)
                : new Stop($"\"{name}\" matches several apps: {string.Join(", ", candidates.Select(c => c.Name))}. Name one of them.", Output.Usage);

        // Newest release first; --version picks another.
        var releases = visible.Where(e => Same(e.Name, best.Name)).OrderByDescending(e => e.PublishedAt, StringComparer.Ordinal).ToList();
        var app = releases[0];
        if (s.Options.Version is { } tag)
            app = releases.FirstOrDefault(r => Same(r.TagName, tag) || Same(r.TagName?.TrimStart('v', 'V'), tag.TrimStart('v', 'V')))
                  ?? throw new Stop($"{best.Name} has no release {tag}. Its releases: {string.Join(", ", releases.Select(r => r.TagName))}", Output.Usage);
        if (app.IsRoot && !s.Options.AllowRoot)
            throw new Stop($"{app.Name} is marked root: it gains root on the TV, and afterwards Host PC IP has to be 127.0.0.1 " +
                           "(this machine then reaches the TV only through TV-Store's relay). Add --allow-root to install it.", Output.Usage);
        if (app.Assets.Count == 0) throw new Stop($"{app.Name} {app.TagName} has no .wgt or .tpk to install.", Output.Failed);

        var asset = ChooseFile(s, app, ip);
        s.Config.AppUserSettingsJson = JsonSerializer.Serialize(CheckSettings(s, asset));
        return (app, asset);
    }

    /// <summary>--file, else the file this TV got last time, else the app's default file.</summary>
    private static ReleaseAsset ChooseFile(CliServices s, GitHubRelease app, string ip)
    {
        if (s.Options.File is { } wanted)
            return app.Assets.FirstOrDefault(a => Same(a.FileName, wanted) || Same(a.Variant, wanted))
                   ?? throw new Stop($"{app.Name} has no file {wanted}. Its files: " +
                                     string.Join(", ", app.Assets.Select(a => a.Variant is null ? a.FileName : $"{a.Variant} ({a.FileName})")), Output.Usage);
        var remembered = InstalledVariants.Read(s.Desktop.InstalledVariantsJson).LastOrDefault(v => Same(v.Tv, ip) && Same(v.App, app.Name));
        var last = remembered is null ? null : app.Assets.FirstOrDefault(a => Same(a.FileName, remembered.File) || Same(a.Variant, remembered.File));
        if (last is null) return app.Assets.FirstOrDefault(a => a.IsDefault) ?? app.Assets[0];
        s.Out.Progress($"Taking {last.FileName}, the file {ip} got last time (--file picks another)…");
        return last;
    }

    /// <summary>The --set values, each checked against the file's declared field; a required field needs a value or a default.</summary>
    private static Dictionary<string, string> CheckSettings(CliServices s, ReleaseAsset asset)
    {
        var fields = asset.UserSettings?.Fields ?? [];
        foreach (var key in s.Options.Settings.Keys.Where(k => !fields.Any(f => Same(f.Key, k))))
            throw new Stop(fields.Count == 0
                ? $"{asset.FileName} takes no --set values (--set {key})."
                : $"{asset.FileName} has no setting {key}. Its settings: {string.Join(", ", fields.Select(f => f.Key))}", Output.Usage);
        var values = new Dictionary<string, string>();
        foreach (var field in fields)
        {
            var value = s.Options.Settings.GetValueOrDefault(field.Key);
            if (string.IsNullOrEmpty(value))
            {
                if (field.Required && field.Default is null)
                    throw new Stop($"{asset.FileName} needs {field.Label} (--set {field.Key}=…).", Output.Usage);
                continue;
            }
            if (Invalid(field, value) is { } why) throw new Stop($"--set {field.Key}={value}: {why}.", Output.Usage);
            values[field.Key] = value;
        }
        return values;
    }

    private static string? Invalid(UserSettingField field, string value)
    {
        if (!string.IsNullOrEmpty(field.Pattern) && !Regex.IsMatch(value, $"^(?:{field.Pattern})$"))
            return $"{field.Label} has to match {field.Pattern}";
        // A range or a list of refused values makes the field a number whatever its type says.
        if (field.Type != "number" && field.Min is null && field.Max is null && field.Disallow is not { Count: > 0 }) return null;
        if (!long.TryParse(value, out var number)) return $"{field.Label} has to be a whole number";
        if (number < field.Min) return $"{field.Label} has to be at least {field.Min}";
        if (number > field.Max) return $"{field.Label} has to be at most {field.Max}";
        return field.Disallow?.Contains(number) == true ? $"{field.Label} can't be {number}" : null;
    }

    /// <summary>Developer Mode, the Developer IP and the subnet, as `tv` reads them; empty when all is well.</summary>
    private static async Task<List<string>> ChecksAsync(CliServices s, string ip, CancellationToken ct)
    {
        s.Out.Progress($"Checking {ip}…");
        var device = await s.Network.ValidateManualTizenAddress(ip, ct)
                     ?? throw new Stop($"No Samsung TV answers at {ip} (nothing on port 8001 or 26101). Is the TV on and on this network?", Output.Failed);
        var localIp = LocalIp.Of(s);
        var localIps = LocalIp.All(s);
        device = await TizenDeveloperInfo.ReadAsync(device, ct);
        var state = TvState.From(device, localIp, localIps);
        var problems = new List<string>();
        if (state.NotReadyReason is { } reason) problems.Add(reason);
        if (localIps.Count > 0 && !localIps.Any(local => Subnet(local) == Subnet(ip)))
            problems.Add($"{ip} is on another subnet than this machine ({string.Join(", ", localIps)}); a TV answers SDB only on its own network.");
        return problems;

        static string Subnet(string address) => string.Join('.', address.Split('.').Take(3));
    }

    /// <summary>Downloads a catalog file into the cache folder, with a percentage.</summary>
    private static async Task<string> DownloadAsync(CliServices s, ReleaseAsset asset, CancellationToken ct)
    {
        var name = Path.GetFileName(asset.FileName);
        var path = Path.Combine(CliPaths.Downloads, name);
        s.Out.Progress($"Downloading {name}…");
        try
        {
            using var response = await s.Http.GetAsync(asset.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? asset.Size;
            await using var from = await response.Content.ReadAsStreamAsync(ct);
            await using var to = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            var shown = -1;
            int read;
            while ((read = await from.ReadAsync(buffer, ct)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                var percent = total > 0 ? (int)(done * 100 / total) : 0;
                if (percent != shown) s.Out.Progress($"Downloading {name} {shown = percent}%");
            }
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            File.Delete(path);
            throw new Stop($"{name} could not be downloaded: {ex.Message}", Output.Failed);
        }
    }

    private static void Remember(CliServices s, InstalledVariant variant)
    {
        try { s.Desktop.InstalledVariantsJson = InstalledVariants.Set(s.Desktop.InstalledVariantsJson, variant); }
        catch (InvalidOperationException ex) { s.Out.Warn("the installed variant was not remembered: " + ex.Message); }
    }

    /// <summary>A package id as Tizen makes them: ten letters and digits.</summary>
    private static string NewPackageId()
        => RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz", 1)
           + RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 9);

    /// <summary>The installer's progress keys as text.</summary>
    private static Action<string> Progress(CliServices s) => line => s.Out.Progress(ProgressText.Localize(line, s.Strings.GetString));

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Ends the command with a message and an exit code.</summary>
    private sealed class Stop(string message, int code) : Exception(message)
    {
        public int Code { get; } = code;
    }
}

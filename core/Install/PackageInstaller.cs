using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Apps2Samsung.Certificate;
using Apps2Samsung.Configuration;
using Apps2Samsung.Models;
using Apps2Samsung.Packaging;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Install;

/// <summary>The ids a package went onto the TV with (after any rename).</summary>
public sealed record InstalledPackage(string PackageId, string AppId);

/// <summary>An install the TV refused, or that could not reach it; the message says what to do.</summary>
public sealed class PackageInstallException : Exception
{
    public PackageInstallException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Puts a package on a TV: copy, rename and patch, sign, push, install. Progress lines are
/// localization keys with their arguments ("key|arg|arg", see ProgressText).
/// </summary>
public sealed partial class PackageInstaller
{
    /// <summary>Where a pushed package waits on the TV (and where retail firmware leaves it).</summary>
    public const string StagingPath = "/home/owner/share/tmp/sdk_tools/tmp/";

    private readonly InProcessSdbEngine _sdb;
    private readonly IAppConfig _config;
    private readonly IReadOnlyList<IPackagePatcher> _patchers;

    public PackageInstaller(InProcessSdbEngine sdb, IAppConfig config, IEnumerable<IPackagePatcher> patchers)
    {
        _sdb = sdb;
        _config = config;
        _patchers = patchers.ToList();
    }

    /// <summary>
    /// Installs a copy of <paramref name="packagePath"/>, signed with <paramref name="certificates"/>.
    /// A catalog file (<paramref name="asset"/> given) is renamed for this TV and patched first, and
    /// the downloaded file is deleted afterwards unless KeepWgtFile. <paramref name="confirmRemove"/>
    /// is asked when only removing the installed copy gets the package on.
    /// </summary>
    /// <exception cref="PackageInstallException">the TV refused the package or could not be reached.</exception>
    /// <exception cref="PackageSignException">the package or the certificate can't be read.</exception>
    public async Task<InstalledPackage> InstallAsync(string ip, string packagePath, SigningProfile certificates, Action<string> progress,
        ReleaseAsset? asset, CancellationToken ct, Func<Task<bool>> confirmRemove)
    {
        var work = Directory.CreateTempSubdirectory("a2s-install-");
        try
        {
            // Spaces would split the path in the TV's shell command.
            var copy = Path.Combine(work.FullName, Path.GetFileName(packagePath).Replace(' ', '_'));
            if (asset is not null) await CustomizeCopyAsync(ip, packagePath, copy, asset, progress, ct);
            else
            {
                progress("installCopying|" + Path.GetFileName(packagePath));
                File.Copy(packagePath, copy);
            }

            progress($"installSigning|{Path.GetFileName(copy)}|{certificates.ProfileName}");
            var ids = await Task.Run(() => WidgetSigner.Sign(copy, certificates), ct);

            if (_config.DeletePreviousInstall)
            {
                progress("installRemoving|" + ids.AppId);
                await _sdb.UninstallAsync(ip, ids.AppId);
            }

            var result = await PushAndInstallAsync(ip, copy, ids, progress, ct);
            if (result.ExitCode != 0 && OnlyRemoveHelps(result.Output))
            {
                if (!await confirmRemove())
                    throw new PackageInstallException(
                        $"The TV refused {ids.PackageId} ({Failure(result)}): the copy already installed was signed with another " +
                        "author certificate, and the TV keeps the first one. Only removing it gets this one on, which erases " +
                        "the app's data on the TV: run again with --allow-remove to do that.");
                progress("installReinstalling|" + ids.AppId);
                await _sdb.UninstallAsync(ip, ids.AppId);
                result = await PushAndInstallAsync(ip, copy, ids, progress, ct);
            }
            if (result.ExitCode != 0)
            {
                if (RefusedId().IsMatch(result.Output))
                    throw new PackageInstallException(
                        $"The TV refuses the package id {ids.PackageId} ({Failure(result)}). " + (asset is null
                            ? "Give the package another id in its manifest and install it again."
                            : "Run again with --new-id to install it under a fresh package id, which is remembered for this TV."));
                throw new PackageInstallException($"The TV did not install {Path.GetFileName(packagePath)}: {Failure(result)}");
            }

            if (_config.OpenAfterInstall)
            {
                progress("installLaunching|" + ids.AppId);
                var launch = await _sdb.LaunchAsync(ip, ids.AppId);
                if (launch.ExitCode != 0) progress("installLaunchFailed|" + Failure(launch));
            }
            return new InstalledPackage(ids.PackageId, ids.AppId);
        }
        finally
        {
            work.Delete(true);
            // Only a download is ours to delete; a file of the user's is never touched.
            if (asset is not null && !_config.KeepWgtFile) File.Delete(packagePath);
        }
    }

    /// <summary>
    /// Writes to <paramref name="outputPath"/> a copy of a catalog file as it goes onto this TV,
    /// unsigned: under this TV's package-id rename (when one is kept and the TV's DUID can be read
    /// over SDB) and patched. Returns the ids the copy carries.
    /// </summary>
    /// <exception cref="PackageSignException">the package can't be read.</exception>
    public async Task<PackageIds> CustomizeCopyAsync(string ip, string packagePath, string outputPath, ReleaseAsset asset,
        Action<string> progress, CancellationToken ct)
    {
        progress("installCopying|" + Path.GetFileName(packagePath));
        File.Copy(packagePath, outputPath, overwrite: true);
        var original = WidgetSigner.ReadIds(outputPath).PackageId;

        // The DUID is read only when some TV keeps a rename of this package.
        string? renamed = null;
        if (PackageIdRenameStore.Read(_config.PackageIdRenamesJson).Any(r => r.OriginalPackageId == original))
        {
            try
            {
                var duid = await TizenDuidReader.ReadAsync(_sdb, ip, 2, progress);
                renamed = PackageIdRenameStore.Find(_config.PackageIdRenamesJson, duid, original)?.NewPackageId;
            }
            catch (InvalidOperationException ex)
            {
                progress($"installRenameSkipped|{original}|{ex.Message}");
            }
        }

        progress("installCustomizing|" + Path.GetFileName(packagePath));
        await Task.Run(() => WidgetSigner.Readable(outputPath, () =>
        {
            using var zip = ZipFile.Open(outputPath, ZipArchiveMode.Update);
            foreach (var patcher in _patchers) patcher.Patch(zip, ip, original, asset);
            if (renamed is not null && renamed != original) Rename(zip, original, renamed);
            return true;
        }), ct);
        if (renamed is not null) progress($"installRenamed|{original}|{renamed}");
        return WidgetSigner.ReadIds(outputPath);
    }

    private async Task<SdbCommandResult> PushAndInstallAsync(string ip, string path, PackageIds ids, Action<string> progress, CancellationToken ct)
    {
        var remote = StagingPath + Path.GetFileName(path);
        progress($"installPushing|{Path.GetFileName(path)}|{ip}");
        try { await _sdb.PushAsync(ip, path, remote, ct); }
        catch (InvalidOperationException ex) { throw new PackageInstallException(ex.Message, ex); }
        progress("installInstalling|" + ids.AppId);
        var result = await _sdb.ShellAsync(ip, $"0 vd_appinstall {ids.PackageId} {remote}", ct);
        if (result.ExitCode == -1) throw new PackageInstallException(result.Error ?? $"The SDB connection to {ip} failed.");
        // A TV that printed neither a failure nor completion did not install it.
        return result.ExitCode == 0 && !result.Output.Contains("install completed", StringComparison.OrdinalIgnoreCase)
            ? result with { ExitCode = 1 }
            : result;
    }

    /// <summary>Every manifest attribute naming the package (the package id, or an id "PKG.Name") now names the new one.</summary>
    private static void Rename(ZipArchive zip, string from, string to)
    {
        var manifest = WidgetSigner.Manifest(zip);
        foreach (var attribute in manifest.Descendants().Attributes())
        {
            if (attribute.Value == from) attribute.Value = to;
            else if (attribute.Value.StartsWith(from + ".", StringComparison.Ordinal)) attribute.Value = to + attribute.Value[from.Length..];
        }
        var name = zip.GetEntry("config.xml") is not null ? "config.xml" : "tizen-manifest.xml";
        zip.GetEntry(name)!.Delete();
        using var stream = zip.CreateEntry(name).Open();
        manifest.Save(stream, SaveOptions.DisableFormatting);
    }

    /// <summary>The TV keeps the author certificate of the copy installed first and refuses another author's update.</summary>
    private static bool OnlyRemoveHelps(string output)
        => output.Contains("certificate mismatch", StringComparison.OrdinalIgnoreCase) || AuthorMismatch().IsMatch(output);

    /// <summary>The TV's failure line, else whatever it said.</summary>
    private static string Failure(SdbCommandResult result)
    {
        var lines = result.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return lines.LastOrDefault(l => l.Contains("failed", StringComparison.OrdinalIgnoreCase))
               ?? lines.LastOrDefault() ?? result.Error ?? "no answer";
    }

    [GeneratedRegex(@"failed\[\s*\d+\s*,\s*-12\s*\]")]
    private static partial Regex AuthorMismatch();

    [GeneratedRegex(@"failed\[\s*118\s*,\s*-22\s*\]")]
    private static partial Regex RefusedId();
}

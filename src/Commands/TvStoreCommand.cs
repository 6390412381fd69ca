/*
 * Handles the tvstore command. A first argument of "log" or "logs" saves the helper's log;
 * anything else arms the helper on a TV. Arming runs in a fixed order: confirm the helper is
 * installed, ensure a certificate for the TV's DUID, open the PEMs, attach a client, arm, then
 * read the status and developer info to choose the guidance. Each failure returns early through
 * s.Out.Fail. Success goes through s.Out.Result with a data object plus console lines.
 */
using Apps2Samsung.Models;
using Apps2Samsung.Sdb;
using Apps2Samsung.Services;
using Apps2Samsung.TvStore;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// `tvstore <ip>` / `tvstore log <ip>`: arms the TV-Store helper on the TV with the signing certificate,
/// or saves its log. Arming needs TV-Store installed on the TV; without it the command refuses with the next step.
/// </summary>
public static class TvStoreCommand
{
    /// <summary>
    /// Checks that TV-Store is installed, then arms it with the certificate covering the TV's DUID.
    /// </summary>
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        // This is checked before the IP is read, so in "tvstore log <ip>" the word "log" is never
        // taken as the TV address.
        if (s.Options.Arguments.FirstOrDefault() is "log" or "logs") return await LogAsync(s, ct);
        // --tv takes precedence over the first positional argument.
        var ip = s.Options.Tv ?? s.Options.Arguments.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(ip))
            return s.Out.Fail("tvstore needs --tv <ip>", Output.Usage);
        var level = Certificates.Level(s);
        s.Out.Progress($"Looking for TV-Store on {ip}…");
        TvStoreInstallState state;
        // Only TvStoreUnreachableException is turned into a message here; any other exception
        // propagates to the caller.
        try { state = await TvStorePackage.GetInstallStateAsync(s.Sdb, ip, s.Config.PackageIdRenamesJson); }
        catch (TvStoreUnreachableException ex)
        {
            return s.Out.Fail($"{ip} did not list its apps ({ex.Reason}), so TV-Store can't be checked. In Developer Mode on the TV, Developer Mode must be on and Host PC IP must be this machine's current address while arming; restart the TV after changing either.");
        }
        // Legacy is tested before the general not-installed case, so an old package gets the
        // update instruction instead.
        if (state == TvStoreInstallState.Legacy)
            return s.Out.Fail($"An old TV-Store (A2SStore001.Store) is installed on {ip}. Update it first, like any package: " +
                              $"apps2samsung-cli install TV-Store.wgt --tv {ip} (the .wgt comes from https://github.com/Apps2Samsung/TV-Store).");
        if (state != TvStoreInstallState.Installed)
            return s.Out.Fail($"TV-Store (A2STVStore) is not installed on {ip}. Install it first, like any package: " +
                              $"apps2samsung-cli install TV-Store.wgt --tv {ip} (the .wgt comes from https://github.com/Apps2Samsung/TV-Store).");

        // Ensures a certificate for this TV at the level read above and yields the TV's DUID. A
        // stored profile covering that DUID is preferred, and the ensured profile is the fallback.
        var (profile, duid, chosen) = await Certificates.EnsureAsync(s, ip, level, ct);
        var covering = Apps2Samsung.Certificate.SigningCertificatePem.FindProfileCovering(CliPaths.CertificateStore, duid, null) ?? profile;
        var profileName = Path.GetFileName(covering.ProfileDir);

        s.Out.Progress("Opening the certificate…");
        // Opens the covering profile's PEMs, given every profile in the certificate store as well.
        var pems = Apps2Samsung.Certificate.SigningCertificatePem.OpenAll(covering,
            Apps2Samsung.Certificate.SigningCertificatePem.ProfilesIn(new[] { CliPaths.CertificateStore }));

        // Progress reports arrive as string keys and are translated through s.Strings before
        // printing.
        var progress = new Progress<string>(key => s.Out.Progress(s.Strings.GetString(key)));
        // await using disposes the client when the method exits, including when arming or the
        // status read throws.
        await using var store = await TvStoreClient.AttachAsync(s.Sdb, ip, progress, s.Config.PackageIdRenamesJson, ct);
        s.Out.Progress(s.Strings.GetString("lblToolboxTvStoreArming"));
        await store.ArmAsync(pems, ct);

        // The status is read after arming, so Armed in the result reflects the arm call.
        var status = await store.StatusAsync(ct);
        var info = await TizenDeveloperInfo.ReadAsync(new NetworkDevice { IpAddress = ip }, ct);
        var next = TvStoreNextSteps.For(info.DeveloperIP, status.OwnIp);
        // The message's {0} placeholder receives the helper's version. {1} receives the IP the
        // helper reports, or the requested IP when it reports none.
        var guidance = string.Format(s.Strings.GetString(TvStoreNextSteps.MessageKey(next)), store.Version, status.OwnIp ?? ip);
        return s.Out.Result(
            new { Ok = true, tv = ip, duid, certificateProfile = profileName, tvStoreVersion = store.Version, tvStoreAppId = store.AppId, armed = status.Armed, detectedIp = status.OwnIp },
            new[]
            {
                $"TV-Store v{store.Version} on {ip} is armed with {profileName} (DUID {duid}).",
                guidance,
            });
    }

    private static async Task<int> LogAsync(CliServices s, CancellationToken ct)
    {
        // Skip(1) passes over the "log" word to reach the IP.
        var ip = s.Options.Tv ?? s.Options.Arguments.Skip(1).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(ip))
            return s.Out.Fail("tvstore log needs --tv <ip>", Output.Usage);
        s.Out.Progress($"Getting the TV-Store log from {ip}…");
        string path;
        try
        {
            // Without --output, the log is saved into the current directory under the name
            // SaveAsync chooses. With --output, it is written to that file. Either way the final
            // path is returned.
            path = string.IsNullOrWhiteSpace(s.Options.OutputPath)
                ? await TvStoreLog.SaveAsync(ip, Directory.GetCurrentDirectory(), ct)
                : await TvStoreLog.SaveToFileAsync(ip, s.Options.OutputPath, ct);
        }
        catch (TvStoreLogUnavailableException ex)
        {
            // Refused up front, naming the reason; see TvStoreLogUnavailableException.
            return s.Out.Fail(ex.Message);
        }
        // The result also carries the log's URL for that TV.
        return s.Out.Result(new { Ok = true, tv = ip, logFile = path, url = TvStoreLog.UrlFor(ip) },
            new[] { $"TV-Store log from {ip} saved to {path}." });
    }
}

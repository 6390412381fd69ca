/*
 * Signs a copy of a .wgt or .tpk file, first checking the input, the output path and that a TV, a
 * DUID or --tizen-cert was given. It reads from the package whether it needs Partner privileges,
 * then takes one of two paths: the Tizen chain when Certificates.UseTizen holds, or a certificate
 * from Certificates for a DUID or the --tv address. Both paths pass a signing profile to
 * PackageSigner.SignCopyAsync, which writes the output, and report its path, app id and package
 * id. Signing errors and not-yet-valid certificates come back as failure results.
 */
using Apps2Samsung.Cli.Core;
using Apps2Samsung.Install;
using Apps2Samsung.Interfaces;
using Apps2Samsung.Localization;
using Apps2Samsung.Packaging;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// `sign` - make a .wgt or .tpk carry the TV's own signature, writing a signed
/// copy. The input is never changed.
/// </summary>
public static class SignCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        var input = s.Options.Arguments.FirstOrDefault();
        var output = s.Options.OutputPath;
        // Any mix of commas, semicolons, spaces or newlines separates DUIDs, so "A, B" gives two
        // entries; only the first is used below.
        var duids = s.Options.ManualDuids.Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The TV and DUID requirement is waived only on the Tizen path, which needs neither to
        // pick a certificate.
        if (string.IsNullOrWhiteSpace(input) || string.IsNullOrWhiteSpace(output)
            || (!Certificates.UseTizen(s) && string.IsNullOrWhiteSpace(s.Options.Tv) && duids.Length == 0))
            return s.Out.Fail("usage: apps2samsung-cli sign <file> -o <signed file> (--tv <ip> | --duids <DUID> | --tizen-cert)   (`sign --help` for the options)", Output.Usage);

        if (!File.Exists(input)) return s.Out.Fail("No such file: " + input, Output.Usage);
        var ext = Path.GetExtension(input).ToLowerInvariant();
        if (ext is not (".wgt" or ".tpk")) return s.Out.Fail(input + " is not a .wgt or .tpk.", Output.Usage);
        // Full paths are compared so that "./app.wgt" and "app.wgt" count as the same file.
        if (Path.GetFullPath(input) == Path.GetFullPath(output))
            return s.Out.Fail("-o must be another file: the input is never changed.", Output.Usage);

        bool partner = WgtPrivileges.RequiresPartner(input);
        try
        {
            // --tizen-cert: the Tizen chain. --tizen-cert distributor or partner
            // picks the tier instead of reading the package; without it, the tier
            // is what the package asks for.
            if (Certificates.UseTizen(s))
            {
                var distributor = Certificates.TizenLevel(s, partner);
                var (profile, tizen) = await Certificates.EnsureTizenAsync(s, distributor);
                var certificate = tizen.ProfileName;
                // On the Tizen path a DUID only labels the result; it does not reach the signer.
                var onTv = duids.Length > 0 ? duids[0] : null;
                var tizenSigned = await PackageSigner.SignCopyAsync(s.Sdb, input, output, profile, Progress, ct);
                return s.Out.Result(new
                {
                    ok = true, path = tizenSigned.Path, appId = tizenSigned.AppId,
                    packageId = tizenSigned.PackageId, certificate = certificate, forDuid = onTv,
                },
                    new[] { onTv is null
                        ? $"Signed {Path.GetFileName(input)} with the {certificate} certificate: {tizenSigned.Path}"
                        : $"Signed {Path.GetFileName(input)} for {onTv} ({certificate}): {tizenSigned.Path}" });
            }

            var preference = Certificates.Preference(s);
            var level = Apps2Samsung.Certificate.CertificatePreference.ResolveLevel(preference, partner);
            // The notice prints only when the package forced the level up, i.e. the preference on
            // its own would not have resolved to Partner.
            if (partner && Apps2Samsung.Certificate.CertificatePreference.ResolveLevel(preference, false) != CertificatePrivilegeLevel.Partner)
                s.Out.Progress("This package needs a Partner-level certificate; signing as Partner.");

            // A DUID given with --duids wins over --tv, so no TV has to be reachable in that case.
            var (signing, duid, profileUsed) = duids.Length > 0
                ? await Certificates.EnsureForDuidAsync(s, duids[0], level, ct)
                : await Certificates.EnsureAsync(s, s.Options.Tv, level, ct);

            var signed = await PackageSigner.SignCopyAsync(s.Sdb, input, output, signing, Progress, ct);
            return s.Out.Result(new
            {
                ok = true, path = signed.Path, appId = signed.AppId,
                packageId = signed.PackageId, certificate = level.ToString(), forDuid = duid,
            },
                new[] { duid is null
                    ? $"Signed {Path.GetFileName(input)} with the {level} certificate: {signed.Path}"
                    : $"Signed {Path.GetFileName(input)} for {duid} ({level}): {signed.Path}" });

            // Shared by both signing calls, it turns each signer progress line into the user's
            // language before printing.
            void Progress(string line)
                => s.Out.Progress(ProgressText.Localize(line, s.Strings.GetString));
        }
        catch (PackageSignException ex)
        {
            return s.Out.Fail("Signing failed: " + ex.Message, Output.Failed);
        }
        catch (Apps2Samsung.Certificate.CertificateNotYetValidException ex)
        {
            // The certificate's local start time goes into the failure data as valid_from.
            return s.Out.Fail(ex.Message, Output.Failed, new { valid_from = ex.Result.ValidFromLocal });
        }
    }
}

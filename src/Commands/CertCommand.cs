/*
 * Runs the cert command, choosing one action from the options in a fixed order: export a bundle,
 * import a bundle, prepare a Tizen certificate, prepare a Samsung certificate, or else report what
 * the certificate store holds. Export and import go through CertificateArchive against
 * CliPaths.CertificateStore. Import previews the bundle, checks it, and only then writes it. The
 * status report and the import both try to read the TV's DUID, but a failed read only warns. Every
 * path ends in s.Out.Result or s.Out.Fail, which pair a JSON object with text lines and return the
 * exit code.
 */
using Apps2Samsung.Certificate;
using Apps2Samsung.Interfaces;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// <c>apps2samsung cert</c> - looks at the certificate store and the TVs it can
/// install to.
/// </summary>
public static class CertCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        // --tv takes precedence over the first positional argument, and ip may be null when
        // neither is given.
        var ip = s.Options.Tv ?? s.Options.Arguments.FirstOrDefault();
        // Of the branches below, only the Samsung --prepare branch reads this level.
        var level = Certificates.Level(s);
        // Export is checked first, so if --export and --import are both given, only the export
        // runs.
        if (s.Options.ExportPath is { } exportPath)
        {
            return Export(s, exportPath);
        }
        if (s.Options.ImportPath is { } importPath)
        {
            return await ImportAsync(s, importPath, ip, ct);
        }
        if (s.Options.Prepare && Certificates.UseTizen(s))
        {
            var tizenLevel = Certificates.TizenLevel(s, false);
            // The Tizen profile names no TV, so this call needs no IP address, DUID or
            // cancellation token.
            var (_, tizenProfile) = await Certificates.EnsureTizenAsync(s, tizenLevel);
            return s.Out.Result(
                new
                {
                    ok = true,
                    prepared = true,
                    level = tizenLevel.ToString(),
                    chain = tizenProfile.Chain.ToString(),
                    profile = Certificates.DescribeTizen(tizenLevel, tizenProfile.Chain),
                },
                [tizenProfile.ProfileName + " is ready (no TV named in it: installs with --tizen-cert use it on any TV that accepts a Tizen certificate)."]);
        }
        if (s.Options.Prepare)
        {
            // Splits on commas, semicolons, spaces and newlines and drops empty pieces; for
            // example, "AB, CD;;EF" becomes ["AB", "CD", "EF"].
            var duids = s.Options.ManualDuids.Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (string.IsNullOrWhiteSpace(ip) && duids.Length == 0)
            {
                return s.Out.Fail(
                    "--prepare needs --tv <ip>, or --duids <DUID,...> for a TV whose DUID you already know",
                    Output.Usage);
            }
            // An IP address wins over --duids, and with no IP only the first DUID is used:
            // "--duids A,B" prepares for A alone.
            var (_, duid, profile) = string.IsNullOrWhiteSpace(ip)
                ? await Certificates.EnsureForDuidAsync(s, duids[0], level, ct)
                : await Certificates.EnsureAsync(s, ip, level, ct);
            return s.Out.Result(
                new { ok = true, ip = ip, duid = duid, level = level.ToString(), profile = Certificates.Describe(level) },
                [profile.ProfileName + " is ready and covers " + (string.IsNullOrWhiteSpace(ip) ? $"DUID {duid}" : $"{ip} (DUID {duid})") + "."]);
        }

        // Stays null when no IP is given or the read fails, which skips both the arrow marker and
        // the coverage line below.
        string? tvDuid = null;
        if (!string.IsNullOrWhiteSpace(ip))
        {
            s.Out.Progress($"Reading the DUID of {ip}…");
            try
            {
                // Tries up to three times, reporting each step through the progress callback.
                tvDuid = await TizenDuidReader.ReadAsync(s.Sdb, ip!, attempts: 3, s.Out.Progress);
            }
            catch (Exception ex)
            {
                // Any exception becomes a warning, so the store report is still printed without
                // the TV's DUID.
                s.Out.Warn("could not read the TV's DUID: " + ex.Message);
            }
        }

        // Only the Public and Partner levels are listed as Samsung profiles, whether or not they
        // exist.
        var samsung = new[]
        {
            Certificates.Describe(CertificatePrivilegeLevel.Public),
            Certificates.Describe(CertificatePrivilegeLevel.Partner),
        };
        // Unlike the Samsung profiles, which print "none", Tizen profiles that do not exist are
        // left out entirely.
        var tizenProfiles = Certificates.TizenProfiles()
            .Select(p => Certificates.DescribeTizen(p.Level, p.Chain))
            .Where(p => p.Exists)
            .ToList();
        var lines = new List<string> { "Certificate store: " + CliPaths.CertificateStore };
        foreach (var profile in samsung)
        {
            if (!profile.Exists)
            {
                lines.Add($"{profile.Level}: none");
                continue;
            }
            // A missing ValidFrom prints "unreadable"; otherwise the dates are shown, with a note
            // added when the profile is not Usable.
            var validity = profile.ValidFrom is null ? "unreadable" : $"valid {profile.ValidFrom} to {profile.ValidUntil}{(profile.Usable ? "" : " (expired or unreadable)")}";
            lines.Add($"{profile.Level}: {validity}, covers {profile.Duids.Count} TV(s)");
            foreach (var duid in profile.Duids)
            {
                // The DUID match ignores case, and the matching entry is tagged with the TV's IP
                // address.
                lines.Add($"    {duid}" + (tvDuid is not null && string.Equals(duid, tvDuid, StringComparison.OrdinalIgnoreCase) ? $"  <- {ip}" : ""));
            }
        }
        foreach (var profile in tizenProfiles)
        {
            var validity = profile.ValidFrom is null ? "unreadable" : $"valid {profile.ValidFrom} to {profile.ValidUntil}{(profile.Usable ? "" : " (expired or unreadable)")}";
            lines.Add($"{profile.Level}: {validity}, no TV named in it (Tizen certificate, --tizen-cert)");
        }
        if (tvDuid is not null)
        {
            // Only Usable profiles count, so an expired profile that still lists this DUID does
            // not cover the TV.
            var covered = samsung.Where(p => p.Usable && p.Duids.Contains(tvDuid, StringComparer.OrdinalIgnoreCase))
                .Select(p => p.Level)
                .ToList();
            lines.Add(covered.Count > 0
                ? $"{ip} (DUID {tvDuid}) is covered by: {string.Join(", ", covered)}. Installs need no sign-in."
                : $"{ip} (DUID {tvDuid}) is not covered yet. The first install signs in to Samsung, or run: cert --tv {ip} --prepare");
        }

        // The rich view gets the same Samsung profiles and DUID as the text lines, but not the
        // Tizen profiles.
        return s.Out.Result(
            new
            {
                ok = true,
                store = CliPaths.CertificateStore,
                tv = ip,
                tvDuid = tvDuid,
                profiles = samsung,
                tizenProfiles = tizenProfiles,
            },
            lines,
            rich: Views.Certificates(samsung, tvDuid, ip, CliPaths.CertificateStore, s.Out.Unicode));
    }

    /// <summary>
    /// Bundles the certificates in the store (only the partner ones with
    /// --partner), so another machine can use them without signing in to
    /// Samsung.
    /// </summary>
    private static int Export(CliServices s, string path)
    {
        try
        {
            // A null level tells CertificateArchive.Export to include every level, not just
            // Partner.
            var level = s.Options.Partner ? CertificatePrivilegeLevel.Partner : (CertificatePrivilegeLevel?)null;
            IReadOnlyList<CertificateArchiveProfile> entries;
            // The using block closes the file before its full path is reported.
            using (var output = File.Create(path))
            {
                entries = CertificateArchive.Export(output, CliPaths.CertificateStore, level);
            }
            var full = Path.GetFullPath(path);
            return s.Out.Result(
                new { ok = true, path = full, profiles = entries.Select(Json) },
                [$"Exported to {full}:", .. entries.Select(Line)]);
        }
        catch (CertificateArchiveException ex)
        {
            // Only CertificateArchiveException becomes a failed result; other exceptions, such as
            // I/O errors while creating the file, propagate to the caller.
            return s.Out.Fail(ex.Message, Output.Failed);
        }
    }

    /// <summary>
    /// Unpacks a bundle into the certificate store. A certificate that would
    /// replace one already on this machine is only imported with --yes.
    /// </summary>
    private static async Task<int> ImportAsync(CliServices s, string path, string? ip, CancellationToken ct)
    {
        // The file is checked first, so a bad path fails with a usage error before the TV is
        // contacted.
        if (!File.Exists(path))
        {
            return s.Out.Fail(path + " does not exist", Output.Usage);
        }
        string? tvDuid = null;
        if (!string.IsNullOrWhiteSpace(ip))
        {
            s.Out.Progress($"Reading the DUID of {ip}…");
            try
            {
                tvDuid = await TizenDuidReader.ReadAsync(s.Sdb, ip!, attempts: 3, s.Out.Progress);
            }
            catch (Exception ex)
            {
                s.Out.Warn("could not read the TV's DUID: " + ex.Message);
            }
        }

        CertificateArchivePreview preview;
        // The preview reads the bundle without writing to the store, and the import below opens
        // the file again and reads it from the start.
        using (var input = File.OpenRead(path))
        {
            preview = CertificateArchive.Preview(input, CliPaths.CertificateStore);
        }
        if (preview.IsEmpty)
        {
            return s.Out.Fail(s.Strings.GetString("certArchiveNoProfiles"), Output.Failed);
        }
        // Summarize returns newline-separated text; its first line also serves as the failure
        // message when profiles are rejected.
        var lines = CertificateArchive.Summarize(preview, tvDuid, s.Strings.GetString).Split('\n').ToList();

        // One rejected profile blocks the whole import, so nothing is written.
        if (preview.Rejected.Any())
        {
            return s.Out.Fail(lines[0], Output.Failed, new { rejected = preview.Profiles.Select(Json) });
        }
        // Without --yes, any replacement stops the command with ok = false and Output.Stopped
        // before any file is touched.
        if (preview.Replaces.Count > 0 && !s.Options.Yes)
        {
            lines.Add("Nothing was imported: add --yes to replace the certificate on this machine.");
            return s.Out.Result(
                new { ok = false, imported = false, profiles = preview.Profiles.Select(Json), replaces = preview.Replaces.Select(Json) },
                lines,
                Output.Stopped);
        }

        try
        {
            CertificateArchiveImportResult imported;
            using (var input = File.OpenRead(path))
            {
                imported = CertificateArchive.Import(input, CliPaths.CertificateStore);
            }
            try
            {
                // The files are already imported at this point, so a failure to update the
                // preference only warns and the import still reports success.
                s.Desktop.CertificatePreference = CertificateArchive.PreferenceAfterImport(
                    s.Desktop.CertificatePreference, CliPaths.CertificateStore);
            }
            catch (InvalidOperationException ex)
            {
                s.Out.Warn(ex.Message);
            }
            lines.Add($"Imported {imported.FileCount} file(s) into {CliPaths.CertificateStore}.");
            if (tvDuid is not null)
            {
                // Coverage comes from the preview, not from the import result.
                lines.Add(preview.Covers(tvDuid)
                    ? $"{ip} is covered: installs need no sign-in."
                    : $"{ip} is not covered yet: the first install signs in to Samsung to extend it, or run: cert --tv {ip} --prepare");
            }
            return s.Out.Result(
                new
                {
                    ok = true,
                    imported = true,
                    files = imported.FileCount,
                    tv = ip,
                    tvDuid = tvDuid,
                    tvCovered = tvDuid is not null && preview.Covers(tvDuid),
                    profiles = imported.Imported.Select(Json),
                },
                lines);
        }
        catch (CertificateArchiveException ex)
        {
            return s.Out.Fail(ex.Message, Output.Failed);
        }
    }

    /// <summary>
    /// Labels each profile with its level, or its profile name when it has no level, then the
    /// account email, author subject or "?", and dates as yyyy-MM-dd.
    /// </summary>
    private static string Line(CertificateArchiveProfile p)
        => $"  {p.Level?.ToString() ?? p.ProfileName}: {p.AccountEmail ?? p.AuthorSubject ?? "?"}, valid {p.NotBeforeUtc:yyyy-MM-dd} to {p.NotAfterUtc:yyyy-MM-dd}, covers {p.Duids.Count} TV(s)";

    /// <summary>
    /// Null levels and dates stay null in the JSON rather than becoming empty strings.
    /// </summary>
    private static object Json(CertificateArchiveProfile p) => new
    {
        level = p.Level?.ToString(),
        name = p.ProfileName,
        account = p.AccountEmail,
        subject = p.AuthorSubject,
        state = p.State.ToString(),
        validFrom = p.NotBeforeUtc?.ToString("yyyy-MM-dd"),
        validUntil = p.NotAfterUtc?.ToString("yyyy-MM-dd"),
        duids = p.Duids,
    };
}

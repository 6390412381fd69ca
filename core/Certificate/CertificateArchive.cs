using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Apps2Samsung.Interfaces;

namespace Apps2Samsung.Certificate;

public enum CertificateArchiveProfileState
{
    Valid,
    Expired,
    NotYetValid,
    Unreadable,
}

/// <summary>One profile of a certificate bundle.</summary>
public sealed class CertificateArchiveProfile
{
    public CertificatePrivilegeLevel? Level { get; init; }
    public string ProfileName { get; init; } = string.Empty;
    public string? AccountEmail { get; init; }
    public string? AuthorSubject { get; init; }
    public DateTime? NotBeforeUtc { get; init; }
    public DateTime? NotAfterUtc { get; init; }
    public IReadOnlyList<string> Duids { get; init; } = [];
    public CertificateArchiveProfileState State { get; init; }
}

public sealed class CertificateArchivePreview
{
    public IReadOnlyList<CertificateArchiveProfile> Profiles { get; init; } = [];
    public IReadOnlyList<CertificateArchiveProfile> Rejected { get; init; } = [];
    public IReadOnlyList<CertificateArchiveProfile> Replaces { get; init; } = [];
    public bool IsEmpty => Profiles.Count == 0;

    public bool Covers(string duid)
        => Profiles.Any(p => p.State == CertificateArchiveProfileState.Valid && p.Duids.Contains(duid, StringComparer.OrdinalIgnoreCase));
}

public sealed class CertificateArchiveImportResult
{
    public int FileCount { get; init; }
    public IReadOnlyList<CertificateArchiveProfile> Imported { get; init; } = [];
}

public sealed class CertificateArchiveException : Exception
{
    public CertificateArchiveException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>A zip of certificate profiles, one folder each, to move them between machines.</summary>
public static class CertificateArchive
{
    private static readonly string[] Files = [SigningProfile.AuthorFile, SigningProfile.DistributorFile, SigningProfile.PasswordFile];

    /// <summary>Writes every usable profile of the store (only the one of <paramref name="level"/> when given) and returns them.</summary>
    public static IReadOnlyList<CertificateArchiveProfile> Export(Stream output, string store, CertificatePrivilegeLevel? level)
    {
        var profiles = (Directory.Exists(store) ? Directory.GetDirectories(store) : [])
            .Select(dir => new SigningProfile(dir))
            .Where(p => p.Exists && (level is null || p.ProfileName == SamsungName(level.Value)))
            .OrderBy(p => p.ProfileName, StringComparer.Ordinal)
            .Select(p => (Profile: p, Info: ReadStored(p)))
            .Where(p => p.Info.State == CertificateArchiveProfileState.Valid)
            .ToList();
        if (profiles.Count == 0)
        {
            throw new CertificateArchiveException(level is null
                ? $"No usable certificate profile in {store} to export."
                : $"No usable {SamsungName(level.Value)} profile in {store} to export.");
        }
        using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        foreach (var (profile, _) in profiles)
        {
            foreach (var file in Files)
            {
                using var entry = zip.CreateEntry(profile.ProfileName + "/" + file).Open();
                entry.Write(File.ReadAllBytes(Path.Combine(profile.ProfileDir, file)));
            }
        }
        return [.. profiles.Select(p => p.Info)];
    }

    /// <summary>What the bundle holds, what of it cannot be used, and what it would replace in the store.</summary>
    public static CertificateArchivePreview Preview(Stream input, string store)
    {
        var bundle = ReadBundle(input);
        var profiles = bundle.Select(p => ReadFiles(p.Key, p.Value)).ToList();
        // Replaced is what is here now: the user sees what the import would take away.
        var replaces = bundle
            .Where(p => Files.Any(f => File.Exists(Path.Combine(store, p.Key, f))) && !SameFiles(Path.Combine(store, p.Key), p.Value))
            .Select(p => new SigningProfile(Path.Combine(store, p.Key)))
            .Select(p => ReadStored(p))
            .ToList();
        return new CertificateArchivePreview
        {
            Profiles = profiles,
            Rejected = [.. profiles.Where(p => p.State != CertificateArchiveProfileState.Valid)],
            Replaces = replaces,
        };
    }

    /// <summary>The preview as lines of text; the first line alone says why a bundle is refused.</summary>
    public static string Summarize(CertificateArchivePreview preview, string? tvDuid, Func<string, string> getString)
    {
        var lines = new List<string>
        {
            preview.Rejected.Count > 0
                ? string.Format(getString("certArchiveRejected"), string.Join(", ", preview.Rejected.Select(p => $"{p.ProfileName} ({StateText(p.State, getString)})")))
                : string.Format(getString("certArchiveHeadline"), preview.Profiles.Count),
        };
        foreach (var p in preview.Profiles)
        {
            lines.Add(string.Format(getString("certArchiveProfile"), Describe(p, getString)));
        }
        foreach (var p in preview.Replaces)
        {
            lines.Add(string.Format(getString("certArchiveReplaces"), Describe(p, getString)));
        }
        if (tvDuid is not null)
        {
            lines.Add(string.Format(getString(preview.Covers(tvDuid) ? "certArchiveTvCovered" : "certArchiveTvNotCovered"), tvDuid));
        }
        return string.Join('\n', lines);
    }

    /// <summary>Writes every profile of the bundle into the store, replacing files of the same name.</summary>
    public static CertificateArchiveImportResult Import(Stream input, string store)
    {
        var bundle = ReadBundle(input);
        var count = 0;
        foreach (var (name, files) in bundle)
        {
            var profile = new SigningProfile(Path.Combine(store, name));
            Directory.CreateDirectory(profile.ProfileDir);
            foreach (var (file, bytes) in files)
            {
                File.WriteAllBytes(Path.Combine(profile.ProfileDir, file), bytes);
                count++;
            }
        }
        return new CertificateArchiveImportResult
        {
            FileCount = count,
            Imported = [.. bundle.Select(p => ReadFiles(p.Key, p.Value))],
        };
    }

    /// <summary>
    /// A saved preference is the user's choice and stays. Without one, installs sign with Public
    /// (CertificatePreference.ResolveLevel), so a store that now holds only a usable Partner profile
    /// would make the next install sign in to Samsung for a Public one although the imported Partner
    /// certificate already covers the TVs: the preference becomes Partner. Otherwise nothing changes.
    /// </summary>
    public static string PreferenceAfterImport(string current, string store)
    {
        if (CertificatePreference.Normalize(current).Length > 0) return current;
        bool Usable(CertificatePrivilegeLevel level)
        {
            var p = new SigningProfile(Path.Combine(store, SamsungName(level)));
            return p.Exists && ReadStored(p).State == CertificateArchiveProfileState.Valid;
        }
        return Usable(CertificatePrivilegeLevel.Partner) && !Usable(CertificatePrivilegeLevel.Public) ? "Partner" : current;
    }

    private static string SamsungName(CertificatePrivilegeLevel level) => "Samsung - " + level;

    /// <summary>The bundle's files by profile; anything but one folder a profile holding the three files refuses it.</summary>
    private static Dictionary<string, Dictionary<string, byte[]>> ReadBundle(Stream input)
    {
        var bundle = new Dictionary<string, Dictionary<string, byte[]>>(StringComparer.Ordinal);
        try
        {
            using var zip = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
            foreach (var entry in zip.Entries)
            {
                var parts = entry.FullName.Split('/');
                // A folder's own entry ("name/") carries no file.
                if (parts.Length == 2 && parts[1].Length == 0 && IsProfileName(parts[0])) continue;
                if (parts.Length != 2 || !IsProfileName(parts[0]) || !Files.Contains(parts[1]))
                {
                    throw new CertificateArchiveException($"{entry.FullName} in the file is not part of a certificate profile (a folder holding {string.Join(", ", Files)}): nothing was imported.");
                }
                using var stream = entry.Open();
                using var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                if (!bundle.TryGetValue(parts[0], out var files)) bundle[parts[0]] = files = [];
                files[parts[1]] = bytes.ToArray();
            }
        }
        catch (InvalidDataException ex)
        {
            throw new CertificateArchiveException("The file is not a certificate bundle (zip): " + ex.Message, ex);
        }
        return bundle;
    }

    /// <summary>A folder name of the store: one path segment, never "." or "..".</summary>
    private static bool IsProfileName(string name)
        => name.Trim().Length > 0 && name is not ("." or "..") && name.IndexOfAny(['\\', ':', .. Path.GetInvalidFileNameChars()]) < 0;

    /// <summary>
    /// Files are moved byte for byte (export and import copy them as they are), so a profile that
    /// came from the same bundle or machine is the same bytes, and anything else is other content.
    /// </summary>
    private static bool SameFiles(string dir, Dictionary<string, byte[]> files)
        => Files.All(f => File.Exists(Path.Combine(dir, f)) == files.ContainsKey(f)
            && (!files.TryGetValue(f, out var bytes) || File.ReadAllBytes(Path.Combine(dir, f)).AsSpan().SequenceEqual(bytes)));

    private static CertificateArchiveProfile ReadStored(SigningProfile p)
        => Read(p.ProfileName, () => p.LoadAuthor().Certificate, () => p.LoadDistributor().Certificate);

    private static CertificateArchiveProfile ReadFiles(string name, Dictionary<string, byte[]> files)
    {
        X509Certificate2 Leaf(string file)
            => X509CertificateLoader.LoadPkcs12Collection(files[file], Encoding.UTF8.GetString(files[SigningProfile.PasswordFile]).Trim(),
                    X509KeyStorageFlags.EphemeralKeySet)
                .First(c => c.HasPrivateKey);
        return Read(name, () => Leaf(SigningProfile.AuthorFile), () => Leaf(SigningProfile.DistributorFile));
    }

    /// <summary>A profile from its two certificates; one that cannot be opened is Unreadable.</summary>
    private static CertificateArchiveProfile Read(string name, Func<X509Certificate2> loadAuthor, Func<X509Certificate2> loadDistributor)
    {
        CertificatePrivilegeLevel? level = name == SamsungName(CertificatePrivilegeLevel.Public) ? CertificatePrivilegeLevel.Public
            : name == SamsungName(CertificatePrivilegeLevel.Partner) ? CertificatePrivilegeLevel.Partner
            : null;
        X509Certificate2 author, distributor;
        try
        {
            (author, distributor) = (loadAuthor(), loadDistributor());
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or KeyNotFoundException or InvalidOperationException)
        {
            return new CertificateArchiveProfile { Level = level, ProfileName = name, State = CertificateArchiveProfileState.Unreadable };
        }
        // The profile is usable only while both certificates are: from the later start to the earlier end.
        var from = new[] { author.NotBefore, distributor.NotBefore }.Max().ToUniversalTime();
        var until = new[] { author.NotAfter, distributor.NotAfter }.Min().ToUniversalTime();
        var now = DateTime.UtcNow;
        var email = author.GetNameInfo(X509NameType.EmailName, false);
        return new CertificateArchiveProfile
        {
            Level = level,
            ProfileName = name,
            AccountEmail = email.Length > 0 ? email : null,
            AuthorSubject = author.Subject,
            NotBeforeUtc = from,
            NotAfterUtc = until,
            Duids = SigningProfile.DuidsOf(distributor),
            State = now < from ? CertificateArchiveProfileState.NotYetValid
                : now > until ? CertificateArchiveProfileState.Expired
                : CertificateArchiveProfileState.Valid,
        };
    }

    private static string StateText(CertificateArchiveProfileState state, Func<string, string> getString)
        => getString("certArchiveState" + state);

    /// <summary>"Partner: account, valid from to until, covers N TV(s)", or why it cannot be used.</summary>
    private static string Describe(CertificateArchiveProfile p, Func<string, string> getString)
        => p.State == CertificateArchiveProfileState.Unreadable
            ? string.Format(getString("certArchiveUnreadable"), p.Level?.ToString() ?? p.ProfileName)
            : string.Format(getString("certArchiveProfileLine"), p.Level?.ToString() ?? p.ProfileName, p.AccountEmail ?? p.AuthorSubject ?? "?",
                p.NotBeforeUtc?.ToString("yyyy-MM-dd"), p.NotAfterUtc?.ToString("yyyy-MM-dd"), p.Duids.Count)
              + (p.State == CertificateArchiveProfileState.Valid ? "" : $" ({StateText(p.State, getString)})");
}

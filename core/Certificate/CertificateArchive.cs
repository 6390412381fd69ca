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
    private const string Issue = "Moving certificates: `cert --export` and `cert --import`";

    public static IReadOnlyList<CertificateArchiveProfile> Export(Stream output, string store, CertificatePrivilegeLevel? level)
        => throw new NotImplementedException(Issue);

    public static CertificateArchivePreview Preview(Stream input, string store) => throw new NotImplementedException(Issue);

    public static string Summarize(CertificateArchivePreview preview, string? tvDuid, Func<string, string> getString)
        => throw new NotImplementedException(Issue);

    public static CertificateArchiveImportResult Import(Stream input, string store) => throw new NotImplementedException(Issue);

    public static string PreferenceAfterImport(string current, string store) => throw new NotImplementedException(Issue);
}

using Apps2Samsung.Certificate;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Core;

/// <summary>A signed copy of a package, and the ids it carries.</summary>
public sealed record SignedPackage(string Path, string AppId, string PackageId);

public static class PackageSigner
{
    /// <summary>Writes a copy of the package signed with the profile; the input is never changed.</summary>
    public static Task<SignedPackage> SignCopyAsync(InProcessSdbEngine sdb, string input, string output, SigningProfile profile,
        Action<string> progress, CancellationToken ct)
        => throw new NotImplementedException("Package signing: `sign`");
}

using Apps2Samsung.Certificate;
using Apps2Samsung.Packaging;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Core;

/// <summary>A signed copy of a package, and the ids it carries.</summary>
public sealed record SignedPackage(string Path, string AppId, string PackageId);

public static class PackageSigner
{
    /// <summary>Writes a copy of the package signed with the profile; the input is never changed.</summary>
    public static Task<SignedPackage> SignCopyAsync(InProcessSdbEngine sdb, string input, string output, SigningProfile profile,
        Action<string> progress, CancellationToken ct) => Task.Run(() =>
    {
        // sdb goes unused: signing needs no TV.
        var path = Path.GetFullPath(output);
        progress($"signCopying|{Path.GetFileName(input)}|{path}");
        File.Copy(input, path, overwrite: true);
        try
        {
            progress("signSigning|" + profile.ProfileName);
            var ids = WidgetSigner.Sign(path, profile);
            return new SignedPackage(path, ids.AppId, ids.PackageId);
        }
        catch
        {
            // A half-signed copy is worse than none.
            File.Delete(path);
            throw;
        }
    }, ct);
}

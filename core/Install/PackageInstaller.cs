using Apps2Samsung.Certificate;
using Apps2Samsung.Configuration;
using Apps2Samsung.Models;
using Apps2Samsung.Packaging;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Install;

/// <summary>Puts a package on a TV: copy, rename and patch, sign, push, install.</summary>
public sealed class PackageInstaller
{
    private readonly InProcessSdbEngine _sdb;
    private readonly IAppConfig _config;
    private readonly IReadOnlyList<IPackagePatcher> _patchers;

    public PackageInstaller(InProcessSdbEngine sdb, IAppConfig config, IEnumerable<IPackagePatcher> patchers)
    {
        _sdb = sdb;
        _config = config;
        _patchers = patchers.ToList();
    }

    public Task InstallAsync(string ip, string packagePath, SigningProfile certificates, Action<string> progress,
        ReleaseAsset? asset, CancellationToken ct, Func<Task<bool>> confirmRemove)
        => throw new NotImplementedException("Installing: `install <app|file> --tv <ip>`");
}

using System.IO.Compression;

namespace Apps2Samsung.Packaging;

/// <summary>A package that can't be read, or signed with the certificate given.</summary>
public sealed class PackageSignException : Exception
{
    public PackageSignException(string message, Exception? inner = null) : base(message, inner) { }
}

public static class WgtPrivileges
{
    /// <summary>
    /// Partner-level privileges of Tizen and Samsung TV apps. A short list of the ones apps here ask
    /// for, not Tizen's whole table: a privilege missing from it is taken as public.
    /// </summary>
    private static readonly HashSet<string> Partner = new(StringComparer.Ordinal)
    {
        "http://developer.samsung.com/privilege/drmplay",
        "http://developer.samsung.com/privilege/drminfo",
        "http://developer.samsung.com/privilege/sso.partner",
        "http://developer.samsung.com/privilege/contentsdownload",
        "http://tizen.org/privilege/appmanager.kill",
    };

    /// <summary>True when the package's manifest asks for a privilege of the partner level.</summary>
    public static bool RequiresPartner(string path) => WidgetSigner.Readable(path, () =>
    {
        using var zip = ZipFile.OpenRead(path);
        // config.xml: <tizen:privilege name="..."/>; tizen-manifest.xml: <privilege>...</privilege>.
        return WidgetSigner.Manifest(zip).Descendants().Where(e => e.Name.LocalName == "privilege")
            .Any(e => Partner.Contains(((string?)e.Attribute("name") ?? e.Value).Trim()));
    });
}

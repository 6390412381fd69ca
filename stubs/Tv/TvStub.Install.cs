using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;

namespace Apps2Samsung.Stubs.Tv;

/// <summary>
/// Stands in for a TV's install rules beyond the signature check: the TV keeps the author
/// certificate of each package it installed (the first X509Certificate of author-signature.xml) and
/// refuses an update signed by another author ("author certificate mismatch … failed[118, -12]":
/// only removing the app gets it on); package ids given with `--refuse-id` are refused with
/// `install failed[118, -22]`. TV-Store's package tells TV-Store its own address (ownip.json).
/// </summary>
public sealed partial class TvStub
{
    /// <summary>The address TV-Store's installed package names as its own, when it names one.</summary>
    public string? TvStoreOwnIp { get; private set; }

    /// <summary>Null when the rules let the package on, else the TV's failure text.</summary>
    private string? CheckInstallRules(string path, string packageId)
    {
        if (RefusedIds.Contains(packageId)) return "install failed[118, -22]";
        TvApp? installed;
        lock (_gate) installed = Apps.FirstOrDefault(a => a.PackageId == packageId);
        return installed?.Author is { } kept && kept != AuthorOf(path)
            ? "author certificate mismatch: the installed package was signed by another author; install failed[118, -12]"
            : null;
    }

    /// <summary>The app as installed: with its author certificate; TV-Store's address is taken from its package.</summary>
    private TvApp Installed(string path, TvApp app)
    {
        if (app.PackageId == TvStoreId) TvStoreOwnIp = OwnIpOf(path) ?? TvStoreOwnIp;
        return app with { Author = AuthorOf(path) };
    }

    /// <summary>The author's certificate (base64) in a package's author-signature.xml.</summary>
    private static string? AuthorOf(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        if (zip.GetEntry("author-signature.xml") is not { } entry) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream).Descendants(Dsig + "X509Certificate").FirstOrDefault()?.Value.Trim();
    }

    private static string? OwnIpOf(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        if (zip.GetEntry("ownip.json") is not { } entry) return null;
        using var stream = entry.Open();
        try
        {
            using var json = JsonDocument.Parse(stream);
            return json.RootElement.GetProperty("ownIp").GetString();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
    }
}

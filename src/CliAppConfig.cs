using Apps2Samsung.Configuration;
using Apps2Samsung.Packaging;

namespace Apps2Samsung.Cli;

/// <summary>
/// The <see cref="IAppConfig"/> the installer pipeline runs against when driven from the CLI.
/// Durable state (certificate path, package-ID renames) lives in <see cref="CliPaths"/> /
/// <see cref="DesktopSettings"/>; per-invocation switches are plain properties set from flags.
/// </summary>
public sealed class CliAppConfig : IAppConfig
{
    private readonly DesktopSettings _desktop;
    private bool _legacyMerged;

    public CliAppConfig(DesktopSettings desktop)
    {
        _desktop = desktop;
    }

    // --- Per-invocation switches (set from command-line flags) ---
    public bool DeletePreviousInstall { get; set; }
    /// <summary>
    /// Overwriting is on by default; the other switches start off until a flag sets them.
    /// </summary>
    public bool TryOverwrite { get; set; } = true;
    public bool OpenAfterInstall { get; set; }
    public bool KeepWgtFile { get; set; }
    public bool ShowAllJellyfinVersions { get; set; }
    public bool PartnerSigning { get; set; }
    public bool RequiresPartnerSigning { get; set; }
    public bool ForceSamsungLogin { get; set; }

    // --- Secrets ---
    public string GitHubToken { get; set; } = string.Empty;

    // --- Manual devices ---
    public string ManualDuids { get; set; } = string.Empty;

    // --- App icon/title customization ---
    public string CustomAppIconsJson { get; set; } = string.Empty;
    public string CustomAppTitlesJson { get; set; } = string.Empty;
    public string TvAppChannelsJson { get; set; } = string.Empty;
    public string AppUserSettingsJson { get; set; } = string.Empty;

    public string LocalIp { get; set; } = string.Empty;

    // --- Certificates / renames: shared with the desktop via DesktopSettings ---
    public string CertificateStorePath => CliPaths.CertificateStore;

    /// <summary>
    /// The package-ID rename log. Reads through to <see cref="DesktopSettings"/>, and migrates a
    /// legacy <c>package-id-renames.json</c> into it once on first use.
    /// </summary>
    public string PackageIdRenamesJson
    {
        get
        {
            if (!_legacyMerged)
            {
                // Set first, so the merge cannot reenter itself.
                _legacyMerged = true;
                MergeLegacyRenames();
            }

            return _desktop.PackageIdRenamesJson;
        }
        // A null value is stored as an empty string, so readers never see null.
        set => _desktop.PackageIdRenamesJson = value ?? string.Empty;
    }

    /// <summary>
    /// Fold a legacy <c>package-id-renames.json</c> into <see cref="DesktopSettings"/>, once.
    /// Entries already present are kept. The file is deleted only after a clean read and write:
    /// on a failure it stays put and is retried next run.
    /// </summary>
    private void MergeLegacyRenames()
    {
        var legacyPath = Path.Combine(CliPaths.CliDir, "package-id-renames.json");
        if (!File.Exists(legacyPath)) return;

        try
        {
            var settings = _desktop.PackageIdRenamesJson;
            foreach (var record in PackageIdRenameStore.Read(File.ReadAllText(legacyPath)))
            {
                // An existing record for the same TV and original package ID wins over the legacy
                // one.
                if (PackageIdRenameStore.Find(settings, record.TvDuid,
                        record.OriginalPackageId) is not null) continue;
                settings = PackageIdRenameStore.Set(settings, record);
            }

            // The file is deleted only after the merged value is stored, so a failed write leaves
            // the legacy data in place.
            _desktop.PackageIdRenamesJson = settings;
            File.Delete(legacyPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or UnauthorizedAccessException)
        {
            // Leave the legacy file in place to retry next run.
        }
    }

    // --- Optional-app settings: not exposed on the CLI ---
    public string ImmiTvServerUrl => string.Empty;
    public string ImmiTvEmail => string.Empty;
    public string ImmiTvPassword => string.Empty;
    public string ImmiTvApiKey => string.Empty;
    public bool TizenTubeProxyOverride => false;
    public string TizenTubeProxyHost => string.Empty;
    public string CameraPipConfigJson => string.Empty;
    public string JellyfinFullUrl => string.Empty;
    public string JellyfinServerLocalAddress => string.Empty;
    public string JellyfinAccessToken => string.Empty;
    public string JellyfinUserId => string.Empty;
    public string JellyfinServerId => string.Empty;
    public string JellyfinServerName => string.Empty;

    // --- Patch toggles ---
    public bool UseServerScripts => false;
    public bool PatchYoutubePlugin => false;
    public bool EnableDevLogs => false;
    public string CustomCss => string.Empty;
    public string DisabledPluginIds => string.Empty;
}

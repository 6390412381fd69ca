namespace Apps2Samsung.Configuration;

/// <summary>The settings the install pipeline reads.</summary>
public interface IAppConfig
{
    bool DeletePreviousInstall { get; }
    bool OpenAfterInstall { get; }
    bool KeepWgtFile { get; }
    string AppUserSettingsJson { get; }
    string PackageIdRenamesJson { get; set; }
}

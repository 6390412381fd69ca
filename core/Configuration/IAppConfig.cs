namespace Apps2Samsung.Configuration;

/// <summary>The settings the install pipeline reads.</summary>
public interface IAppConfig
{
    /// <summary>Uninstall the installed copy before installing.</summary>
    bool DeletePreviousInstall { get; }

    /// <summary>Launch the app once it is installed.</summary>
    bool OpenAfterInstall { get; }

    /// <summary>Keep a downloaded catalog file after the install.</summary>
    bool KeepWgtFile { get; }

    /// <summary>The values a catalog file asks for, as a JSON object of key: value.</summary>
    string AppUserSettingsJson { get; }

    /// <summary>The package-id renames per TV (PackageIdRenameStore's JSON).</summary>
    string PackageIdRenamesJson { get; }
}

using Apps2Samsung.Configuration;

namespace Apps2Samsung.Packaging;

/// <summary>Changes an unpacked catalog package before it is signed.</summary>
public interface IPackagePatcher
{
}

/// <summary>Writes the --set values into the file the asset's user settings name.</summary>
public sealed class UserSettingsPatcher : IPackagePatcher
{
    private readonly IAppConfig _config;

    public UserSettingsPatcher(IAppConfig config)
    {
        _config = config;
    }
}

/// <summary>Writes the address of the TV it goes to into TV-Store's own package.</summary>
public sealed class TvStoreAddressPatcher : IPackagePatcher
{
}

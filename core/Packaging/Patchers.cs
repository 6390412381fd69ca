using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Apps2Samsung.Configuration;
using Apps2Samsung.Models;

namespace Apps2Samsung.Packaging;

/// <summary>Changes a catalog package (a copy, before it is renamed and signed).</summary>
public interface IPackagePatcher
{
    /// <summary>Patches <paramref name="package"/>, the catalog file <paramref name="asset"/> on its way to the TV at
    /// <paramref name="tvIp"/>; <paramref name="packageId"/> is the package's own id.</summary>
    void Patch(ZipArchive package, string tvIp, string packageId, ReleaseAsset asset);
}

/// <summary>
/// Writes the --set values (AppUserSettingsJson, a JSON object of key: value) into the JSON file the
/// asset's user settings name, with each declared field's default where no value was given; a number
/// field is written as a number. Keys already in the file are kept.
/// </summary>
public sealed class UserSettingsPatcher : IPackagePatcher
{
    private readonly IAppConfig _config;

    public UserSettingsPatcher(IAppConfig config)
    {
        _config = config;
    }

    public void Patch(ZipArchive package, string tvIp, string packageId, ReleaseAsset asset)
    {
        if (asset.UserSettings is not { Target: { Length: > 0 } target } settings) return;
        var given = string.IsNullOrWhiteSpace(_config.AppUserSettingsJson)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(_config.AppUserSettingsJson) ?? new();
        var values = new Dictionary<string, string>(given, StringComparer.OrdinalIgnoreCase);

        var name = target.TrimStart('/');
        var entry = package.GetEntry(name);
        JsonObject file = new();
        if (entry is not null)
        {
            using (var stream = entry.Open())
                try { file = JsonNode.Parse(stream) as JsonObject ?? new(); }
                catch (JsonException) { /* not JSON: written anew */ }
            entry.Delete();
        }
        foreach (var field in settings.Fields)
        {
            var value = values.GetValueOrDefault(field.Key) ?? field.Default;
            if (value is null) continue;
            file[field.Key] = field.Type == "number" && long.TryParse(value, out var number) ? JsonValue.Create(number) : JsonValue.Create(value);
        }
        using var output = package.CreateEntry(name).Open();
        JsonSerializer.Serialize(output, file, new JsonSerializerOptions { WriteIndented = true });
    }
}

/// <summary>
/// TV-Store's package learns the address of the TV it is installed on: <c>ownip.json</c>
/// (<c>{"ownIp": "&lt;ip&gt;"}</c>) at the package's root, which TV-Store reads as its own address.
/// </summary>
public sealed class TvStoreAddressPatcher : IPackagePatcher
{
    /// <summary>TV-Store's package id, and its legacy one.</summary>
    private static readonly string[] TvStoreIds = ["A2STVStore", "A2SStore001"];

    public const string AddressFile = "ownip.json";

    public void Patch(ZipArchive package, string tvIp, string packageId, ReleaseAsset asset)
    {
        if (!TvStoreIds.Contains(packageId)) return;
        package.GetEntry(AddressFile)?.Delete();
        using var output = package.CreateEntry(AddressFile).Open();
        JsonSerializer.Serialize(output, new { ownIp = tvIp });
    }
}

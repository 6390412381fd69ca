using System.Text.Json;
using Apps2Samsung.Catalog;

namespace Apps2Samsung.Packaging;

/// <summary>An app installed on one TV under another package id than its own.</summary>
public sealed record PackageIdRename(string TvDuid, string OriginalPackageId, string NewPackageId);

/// <summary>The renames, as the JSON array the desktop app keeps in its settings.</summary>
public static class PackageIdRenameStore
{
    public static IEnumerable<PackageIdRename> Read(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return (JsonSerializer.Deserialize<List<PackageIdRename>>(json, JsonSerializerOptionsProvider.Default) ?? [])
                .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.TvDuid) && !string.IsNullOrWhiteSpace(r.OriginalPackageId));
        }
        catch (JsonException)
        {
            return [];
        }
    }

    public static PackageIdRename? Find(string? json, string tvDuid, string originalPackageId)
        => Read(json).FirstOrDefault(r => Same(r, tvDuid, originalPackageId));

    /// <summary>The records with this one added, or replacing the one for the same TV and package.</summary>
    public static string Set(string? json, PackageIdRename record)
    {
        var records = Read(json).Where(r => !Same(r, record.TvDuid, record.OriginalPackageId)).Append(record).ToList();
        return JsonSerializer.Serialize(records, JsonSerializerOptionsProvider.Default);
    }

    /// <summary>The records without the one for this TV and package.</summary>
    public static string Remove(string? json, string tvDuid, string originalPackageId)
        => JsonSerializer.Serialize(Read(json).Where(r => !Same(r, tvDuid, originalPackageId)).ToList(), JsonSerializerOptionsProvider.Default);

    private static bool Same(PackageIdRename r, string tvDuid, string packageId)
        => string.Equals(r.TvDuid, tvDuid, StringComparison.OrdinalIgnoreCase)
           && string.Equals(r.OriginalPackageId, packageId, StringComparison.Ordinal);
}

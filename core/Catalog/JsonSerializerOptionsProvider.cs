using System.Text.Json;

namespace Apps2Samsung.Catalog;

/// <summary>The options every catalog file is read with: camelCase names, any case accepted.</summary>
public static class JsonSerializerOptionsProvider
{
    public static JsonSerializerOptions Default { get; } = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}

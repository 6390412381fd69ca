using Apps2Samsung.Catalog;

namespace Apps2Samsung.Core;

/// <summary>An app's tile: its category's colour and the first letter of its name.</summary>
public static class AppTiles
{
    /// <summary>The tile colour's token in DesignTokens.Colors.All; the name is not used, every app of a category shares it.</summary>
    public static string ColorToken(string category, string name) => AppCategories.Normalize(category) switch
    {
        "media" => "TileMedia",
        "iptv" => "TileIptv",
        "streaming" => "TileStreaming",
        "games" => "TileGames",
        "casting" => "TileCasting",
        "tools" => "TileTools",
        _ => "TileOther",
    };

    /// <summary>The first letter or digit of the name, upper-cased; "?" when it has none.</summary>
    public static string Letter(string name)
    {
        var c = (name ?? string.Empty).FirstOrDefault(char.IsLetterOrDigit);
        return c == default ? "?" : char.ToUpperInvariant(c).ToString();
    }
}

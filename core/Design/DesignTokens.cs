/*
 * Holds the dark-theme colours as "#AARRGGBB" strings in named static fields, plus the All
 * dictionary, which maps each field's name to that same instance so a colour can be looked up from
 * a token name, such as the tile token AppTiles picks from a category.
 */
namespace Apps2Samsung.Design;

/// <summary>One colour of the design, as "#AARRGGBB" on the dark theme.</summary>
public sealed record ThemeColor(string Dark);

/// <summary>The colours the TV cards and app tiles are drawn with.</summary>
public static class DesignTokens
{
    /// <summary>
    /// A colour added here without a matching All entry cannot be found by its token name.
    /// </summary>
    public static class Colors
    {
        /// <summary>
        /// The first hex pair is alpha: FF here means fully opaque, leaving 4C8DFF as the red,
        /// green and blue.
        /// </summary>
        public static readonly ThemeColor Accent = new("#FF4C8DFF");
        public static readonly ThemeColor LedOk = new("#FF3DDC84");
        public static readonly ThemeColor LedWarn = new("#FFFFB020");
        public static readonly ThemeColor LedBad = new("#FFFF5A5F");
        public static readonly ThemeColor GlassMuted = new("#FF9AA3B2");
        public static readonly ThemeColor Bezel = new("#FF5A6270");
        /// <summary>
        /// AppTiles.ColorToken returns these tile names by category, and falls back to TileOther
        /// for any category it does not list.
        /// </summary>
        public static readonly ThemeColor TileMedia = new("#FF7B4DFF");
        public static readonly ThemeColor TileIptv = new("#FF00A3A3");
        public static readonly ThemeColor TileStreaming = new("#FFE0457B");
        public static readonly ThemeColor TileGames = new("#FF2E9E4F");
        public static readonly ThemeColor TileCasting = new("#FFE07B22");
        public static readonly ThemeColor TileTools = new("#FF3A7BD5");
        public static readonly ThemeColor TileOther = new("#FF6B7280");

        /// <summary>Every colour by its token name.</summary>
        public static readonly IReadOnlyDictionary<string, ThemeColor> All = new Dictionary<string, ThemeColor>
        {
            ["Accent"] = Accent,
            ["LedOk"] = LedOk,
            ["LedWarn"] = LedWarn,
            ["LedBad"] = LedBad,
            ["GlassMuted"] = GlassMuted,
            ["Bezel"] = Bezel,
            ["TileMedia"] = TileMedia,
            ["TileIptv"] = TileIptv,
            ["TileStreaming"] = TileStreaming,
            ["TileGames"] = TileGames,
            ["TileCasting"] = TileCasting,
            ["TileTools"] = TileTools,
            ["TileOther"] = TileOther,
        };
    }
}

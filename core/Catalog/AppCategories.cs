using System.Globalization;
using System.Text;

namespace Apps2Samsung.Catalog;

/// <summary>The catalog's categories; any other name is "other".</summary>
public static class AppCategories
{
    public static readonly string[] All = ["media", "iptv", "streaming", "games", "casting", "tools", "other"];

    /// <summary>Trimmed, lower-cased, accents removed; an unknown category becomes "other".</summary>
    public static string Normalize(string? category)
    {
        var plain = new StringBuilder();
        foreach (var c in (category ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) plain.Append(c);
        }
        var name = plain.ToString();
        return All.Contains(name) ? name : "other";
    }
}

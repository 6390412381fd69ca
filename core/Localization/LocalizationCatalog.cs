using System.Reflection;
using System.Text.Json;

namespace Apps2Samsung.Localization;

/// <summary>The English strings, by key; an unknown key is its own text.</summary>
public sealed class LocalizationCatalog
{
    private static readonly Lazy<IReadOnlyDictionary<string, string>> English = new(Load);

    public string GetString(string key)
        => English.Value.TryGetValue(key, out var text) ? text : key;

    private static IReadOnlyDictionary<string, string> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("strings.en.json")
            ?? throw new InvalidOperationException("The English strings are missing from this build.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}

/// <summary>Progress lines that are keys: "key" or "key|arg|arg" become their text; any other line passes through.</summary>
public static class ProgressText
{
    public static string Localize(string line, Func<string, string> getString)
    {
        var parts = line.Split('|');
        var text = getString(parts[0]);
        if (parts.Length == 1) return text;
        // A line with a '|' whose first part is no key is not ours to format.
        return text == parts[0] ? line : string.Format(text, parts[1..]);
    }
}

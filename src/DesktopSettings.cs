namespace Apps2Samsung.Cli;

using Apps2Samsung.Certificate;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Reads the desktop application's settings file and writes back the few
/// values the commands change.
/// </summary>
public sealed class DesktopSettings
{
    private const string RenamesKey = "PackageIdRenamesJson";
    private const string UserSourcesKey = "UserSourcesJson";
    private const string InstalledVariantsKey = "InstalledVariantsJson";
    private readonly string _path;
    /// <summary>
    /// Loaded lazily on first access and kept for the life of this object.
    /// </summary>
    private JsonObject? _root;
    /// <summary>
    /// True only when the file was absent or parsed as a JSON object.
    /// </summary>
    private bool _writable;

    public DesktopSettings(string dataDir)
    {
        _path = Path.Combine(dataDir, "settings.json");
    }

    public string LocalIp => Get("LocalIp");

    /// <summary>The address the user saved last.</summary>
    public string UserCustomIp => Get("UserCustomIP");

    public string ManualDuids => Get("ManualDuids");

    /// <summary>
    /// Public, Partner or Platform. Falls back to the older boolean partner
    /// signing setting when no preference was saved.
    /// </summary>
    public string CertificatePreference
    {
        get
        {
            var value = Get("CertificatePreference");
            // A saved preference, even an unknown one, takes priority over the older
            // PartnerSigning flag; a false flag gives the normalized empty value.
            if (value.Length == 0 && Root["PartnerSigning"] is JsonValue legacy && legacy.TryGetValue<bool>(out var partner) && partner)
            {
                return "Partner";
            }

            return Apps2Samsung.Certificate.CertificatePreference.Normalize(value);
        }
        set => Set("CertificatePreference", Apps2Samsung.Certificate.CertificatePreference.Normalize(value), "the certificate preference");
    }

    /// <summary>The certificate kind the settings name.</summary>
    public string CertificateKind => Apps2Samsung.Certificate.CertificateKind.Normalize(Get("CertificateKind"));

    /// <summary>The per-application package-id renames, as JSON. The desktop's own shape.</summary>
    public string PackageIdRenamesJson
    {
        get => Get(RenamesKey);
        set => Set(RenamesKey, value ?? string.Empty, "the package-id rename");
    }

    /// <summary>The installed package variants, as JSON.</summary>
    public string InstalledVariantsJson
    {
        get => Get(InstalledVariantsKey);
        set => Set(InstalledVariantsKey, value ?? string.Empty, "the installed variant");
    }

    /// <summary>The catalogues the user added, as JSON. The desktop's own shape.</summary>
    public string UserSourcesJson
    {
        get => Get(UserSourcesKey);
        set => Set(UserSourcesKey, value ?? string.Empty, "the source");
    }

    private void Set(string key, string value, string what)
    {
        // Forces the load so the writable flag reflects the file before it is checked.
        _ = Root;
        if (!_writable)
        {
            // A file that could not be read is never rewritten from what is
            // in memory.
            throw new InvalidOperationException($"{_path} could not be read, so {what} was not saved in it.");
        }

        // Each write saves every key in memory, so values this tool never touches are kept as the
        // desktop wrote them.
        Root[key] = value;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        // Writing to a side file and moving it over the real one keeps a crash from leaving a
        // half-written settings file.
        File.WriteAllText(temp, Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, _path, overwrite: true);
    }

    private JsonObject Root => _root ??= Load();

    private JsonObject Load()
    {
        if (!File.Exists(_path))
        {
            _writable = true;
            return new JsonObject();
        }

        try
        {
            // Valid JSON that is not an object, such as an array, also ends up read-only and
            // empty.
            if (JsonNode.Parse(File.ReadAllText(_path)) is JsonObject root)
            {
                _writable = true;
                return root;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Unreadable is treated as absent rather than as an error to show
            // on every command.
        }

        // An empty root is not written back, so this process never replaces
        // the file with a copy that is missing the values it did not read.
        return new JsonObject();
    }

    /// <summary>
    /// Missing keys, non-string values and JSON nulls all read as an empty string; strings are
    /// trimmed.
    /// </summary>
    private string Get(string key) =>
        (Root[key] as JsonValue)?.TryGetValue<string>(out var value) == true && value is not null
            ? value.Trim()
            : string.Empty;
}

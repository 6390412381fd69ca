namespace Apps2Samsung.Cli;

using Apps2Samsung.Portability;
using System.Reflection;

/// <summary>
/// Where the commands keep their files.
/// </summary>
public static class CliPaths
{
    /// <summary>The root folder for everything the commands keep.</summary>
    public static string DataDir { get; private set; } = DefaultDataDir();

    /// <summary>The certificate bundle location.</summary>
    public static string CertificateStore => Path.Combine(DataDir, "Certificate");

    /// <summary>Everything the commands write and the application does not.</summary>
    public static string CliDir => Path.Combine(DataDir, "cli");

    /// <summary>The folder for the CA certificates.</summary>
    public static string CaDir => Path.Combine(CliDir, "ca");

    /// <summary>Where downloads are kept.</summary>
    public static string Downloads => UserPaths.Cache(CliDir, "downloads");

    /// <summary>
    /// Writes the embedded CA certificates, once, and returns their folder.
    /// </summary>
    public static string EnsureCaFiles()
    {
        // Files already present are left as they are, so an edited or replaced file is never
        // overwritten.
        Directory.CreateDirectory(CaDir);
        var assembly = Assembly.GetExecutingAssembly();
        foreach (var name in CaFiles)
        {
            var path = Path.Combine(CaDir, name);
            if (File.Exists(path)) continue;
            // Resource names are "ca." plus the file name, so a name added to CaFiles needs a
            // matching embedded resource.
            using var resource = assembly.GetManifestResourceStream($"ca.{name}")
                ?? throw new InvalidOperationException($"Embedded CA file '{name}' is missing from this build.");
            using var file = File.Create(path);
            resource.CopyTo(file);
        }
        // The folder is returned even when no file had to be written.
        return CaDir;
    }

    /// <summary>
    /// Called once, after the options were parsed and before anything reads a
    /// path. Everything that writes, reads or keys material is resolved below
    /// this folder.
    /// </summary>
    public static void Use(string? dataDir)
    {
        // A blank argument keeps the default from the environment or the user profile folder.
        if (!string.IsNullOrWhiteSpace(dataDir))
        {
            // Made absolute at once so later joins do not depend on the working directory.
            DataDir = Path.GetFullPath(dataDir);
        }

        // Created whether or not it was overridden, so every later path below it can be written.
        Directory.CreateDirectory(DataDir);
    }

    private static string DefaultDataDir()
    {
        // The environment variable wins; otherwise the folder under
        // "Application Data".
        var fromEnv = Environment.GetEnvironmentVariable("APPS2SAMSUNG_DATA_DIR");
        // Also made absolute, for the same reason as a --data-dir value.
        if (!string.IsNullOrWhiteSpace(fromEnv)) return Path.GetFullPath(fromEnv);

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
            "Apps2Samsung");
    }

    /// <summary>The CA certificates embedded in this build.</summary>
    private static readonly string[] CaFiles = new[]
    {
        "vd_tizen_dev_author_ca.cer",
        "vd_tizen_dev_public2.crt",
        "vd_tizen_dev_partner2.crt",
    };
}

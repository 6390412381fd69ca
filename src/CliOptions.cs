/*
 * Turns the argument array into one options object in a single left-to-right pass. The first
 * argument without a leading dash becomes the lower-cased command, and every later one is kept as
 * a positional argument. Each known option either sets a flag or takes the next argument as its
 * value through the local Take helper. A missing or malformed value, or an unknown option, stops
 * parsing at once and returns the options filled so far with an error message. Options other than
 * help, version and the TV address are also copied, with their values, into Passthrough.
 */
namespace Apps2Samsung.Cli;

public sealed class CliOptions
{
    public string Command { get; set; } = string.Empty;

    public bool Json { get; set; }
    public bool Quiet { get; set; }
    public bool Plain { get; set; }
    public string? Tv { get; set; }
    public string? DataDir { get; set; }
    public string? LocalIp { get; set; }
    public bool Virtual { get; set; }
    public string? Category { get; set; }
    public bool AllVersions { get; set; }
    public bool Adult { get; set; }
    public bool Popular { get; set; }
    public string? Name { get; set; }
    public string? File { get; set; }
    public string? Version { get; set; }
    public bool Partner { get; set; }
    public bool Launch { get; set; }
    public bool RemoveFirst { get; set; }
    public bool Keep { get; set; }
    public bool Yes { get; set; }
    public bool AllowRemove { get; set; }
    public bool AllowRoot { get; set; }
    public bool NewId { get; set; }
    public bool OwnId { get; set; }
    public bool Prepare { get; set; }
    public bool ForceLogin { get; set; }
    public bool NoBrowser { get; set; }
    public bool TizenCert { get; set; }
    public bool SamsungCert { get; set; }
    public string? TizenLevel { get; set; }
    public string? TizenChain { get; set; }
    public string? ExportPath { get; set; }
    public string? ImportPath { get; set; }
    public string? OutputPath { get; set; }
    public bool ViaTvStore { get; set; }
    public bool Clear { get; set; }
    public string? DeleteFile { get; set; }
    public bool Help { get; set; }
    public bool ShowVersion { get; set; }

    public List<string> Arguments { get; } = new();
    /// <summary>
    /// The default is the GITHUB_TOKEN environment variable, or empty when it is unset.
    /// --github-token overrides it, and the option given last with no value resets it to empty.
    /// </summary>
    public string GitHubToken { get; set; } = Environment.GetEnvironmentVariable("GITHUB_TOKEN") ?? string.Empty;
    public List<string> Sources { get; } = new();
    /// <summary>
    /// Keys from --set ignore case, so a later --set of the same key in another case replaces the
    /// earlier value.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 300 seconds applies unless --login-timeout gives a positive whole number.
    /// </summary>
    public int LoginTimeoutSeconds { get; set; } = 300;
    public string ManualDuids { get; set; } = string.Empty;
    public List<string> Passthrough { get; } = new();

    /// <summary>
    /// Returns a null error on success. On failure the partly parsed options still come back, so
    /// callers must check the error before trusting any field.
    /// </summary>
    public static (CliOptions Options, string? Error) Parse(string[] args)
    {
        var options = new CliOptions();

        // i is declared outside the loop because Take and the --tizen-cert case advance it past a
        // consumed value, and the loop's own increment then steps beyond that value.
        var i = 0;
        for (; i < args.Length; i++)
        {
            var arg = args[i];

            // Any argument that starts with a dash is treated as an option, so a positional value
            // such as "-5" is rejected as unknown unless a preceding option consumed it as its
            // value.
            if (!arg.StartsWith('-'))
            {
                if (options.Command.Length == 0)
                {
                    // Commands are case-insensitive.
                    options.Command = arg.ToLowerInvariant();
                }
                else
                {
                    options.Arguments.Add(arg);
                }

                continue;
            }

            // first marks where this option starts, so that the Passthrough slice at the end of
            // the loop also includes any value Take consumed.
            var first = i;
            switch (arg)
            {
                case "-h":
                case "--help":
                    options.Help = true;
                    break;
                // -V and --version show the program version only before a command is seen. After a
                // command, -V falls through to default and is reported as unknown, while --version
                // takes a release tag.
                case "-V" when options.Command.Length == 0:
                case "--version" when options.Command.Length == 0:
                    options.ShowVersion = true;
                    break;
                case "--version":
                    // The assignment inside the condition stores the value and tests it for null
                    // in one step. Most value options below use the same pattern.
                    if ((options.Version = Take(arg)) == null) return Fail("--version needs a release tag");
                    break;
                case "--json":
                    options.Json = true;
                    break;
                case "-q":
                case "--quiet":
                    options.Quiet = true;
                    break;
                case "--plain":
                    options.Plain = true;
                    break;
                case "-y":
                case "--yes":
                    options.Yes = true;
                    break;
                case "--tv":
                    if ((options.Tv = Take(arg)) == null) return Fail("--tv needs the TV's IP address");
                    break;
                case "--local-ip":
                    if ((options.LocalIp = Take(arg)) == null) return Fail("--local-ip needs this machine's IP address");
                    break;
                case "--virtual":
                    options.Virtual = true;
                    break;
                case "--allow-remove":
                    options.AllowRemove = true;
                    break;
                case "--allow-root":
                    options.AllowRoot = true;
                    break;
                case "--data-dir":
                    if ((options.DataDir = Take(arg)) == null) return Fail("--data-dir needs a path");
                    break;
                case "--category":
                    if ((options.Category = Take(arg)) == null) return Fail("--category needs a category id");
                    break;
                case "--all-versions":
                    options.AllVersions = true;
                    break;
                case "--adult":
                    options.Adult = true;
                    break;
                case "--popular":
                    options.Popular = true;
                    break;
                case "--github-token":
                    // Unlike most value options, a missing value is not an error here; it empties
                    // the token.
                    options.GitHubToken = Take(arg) ?? string.Empty;
                    break;
                case "--source":
                    var source = Take(arg);
                    // Whitespace-only values are rejected too. Each --source appends to the list,
                    // so repeated uses accumulate.
                    if (string.IsNullOrWhiteSpace(source)) return Fail("--source needs a repository, release or .wgt/.tpk link");
                    options.Sources.Add(source);
                    break;
                case "--name":
                    if ((options.Name = Take(arg)) == null) return Fail("--name needs the name to list the source under");
                    break;
                case "--file":
                    if ((options.File = Take(arg)) == null) return Fail("--file needs a file or variant name");
                    break;
                case "--set":
                    var pair = Take(arg);
                    // at is the first '='. "theme=dark=x" gives key "theme" and value "dark=x". at
                    // <= 0 rejects both a missing '=' (-1) and an empty key ("=x"), while "k="
                    // stores an empty value.
                    var at = pair?.IndexOf('=') ?? -1;
                    if (pair == null || at <= 0) return Fail("--set needs key=value");
                    options.Settings[pair[..at]] = pair[(at + 1)..];
                    break;
                case "--partner":
                    options.Partner = true;
                    break;
                case "--samsung-cert":
                    options.SamsungCert = true;
                    break;
                case "--tizen-cert":
                    // The level is optional; only a known level is taken as its value.
                    options.TizenCert = true;
                    // This peeks at the next argument without Take. "--tizen-cert Partner" stores
                    // "partner" and skips it. "--tizen-cert foo" leaves "foo" to be read on the
                    // next pass as the command or a positional argument.
                    var level = i + 1 < args.Length ? args[i + 1].ToLowerInvariant() : null;
                    if (level is "public" or "partner" or "platform")
                    {
                        options.TizenLevel = level;
                        i++;
                    }
                    break;
                case "--tizen-chain":
                    // Lower-casing makes "Legacy" valid. A missing value is null and fails the
                    // pattern test as well.
                    var chain = Take(arg)?.ToLowerInvariant();
                    if (chain is not ("legacy" or "new")) return Fail("--tizen-chain needs legacy or new");
                    options.TizenChain = chain;
                    break;
                case "--new-id":
                    options.NewId = true;
                    break;
                case "--own-id":
                    options.OwnId = true;
                    break;
                case "--launch":
                    options.Launch = true;
                    break;
                case "--no-launch":
                    // --launch and --no-launch write the same property, so whichever comes last
                    // wins.
                    options.Launch = false;
                    break;
                case "--remove-first":
                    options.RemoveFirst = true;
                    break;
                case "--keep":
                    options.Keep = true;
                    break;
                case "--prepare":
                    options.Prepare = true;
                    break;
                case "--force-login":
                    options.ForceLogin = true;
                    break;
                case "--no-browser":
                    options.NoBrowser = true;
                    break;
                case "--login-timeout":
                    // TryParse fails on a null value, so a missing, non-numeric, zero or negative
                    // value all give the same error.
                    if (!int.TryParse(Take(arg), out var seconds) || seconds <= 0) return Fail("--login-timeout needs a number of seconds");
                    options.LoginTimeoutSeconds = seconds;
                    break;
                case "--duids":
                    // A missing value leaves this empty, which CliServices treats as "use the
                    // saved setting".
                    options.ManualDuids = Take(arg) ?? string.Empty;
                    break;
                case "--export":
                    if ((options.ExportPath = Take(arg)) == null) return Fail("--export needs a file to write");
                    break;
                case "--import":
                    if ((options.ImportPath = Take(arg)) == null) return Fail("--import needs a file to read");
                    break;
                case "--output" or "-o":
                    // The message names -o for both spellings.
                    if ((options.OutputPath = Take(arg)) == null) return Fail("-o needs the file to write");
                    break;
                case "--clear":
                    options.Clear = true;
                    break;
                case "--delete":
                    if ((options.DeleteFile = Take(arg)) == null) return Fail("--delete needs the file's name as `leftovers` lists it");
                    break;
                case "--via":
                {
                    var via = Take(arg)?.ToLowerInvariant();
                    if (via is "tvstore" or "tv-store") options.ViaTvStore = true;
                    else if (via is not "sdb") return Fail("--via needs sdb or tvstore");
                    break;
                }
                default:
                    // Parsing stops at the first unknown option, and the message names it.
                    return Fail($"unknown option {arg}");
            }

            // Every option but help, version and the TV is kept in order,
            // together with its value, so that commands can read their own flags.
            if (arg is not ("-h" or "--help" or "-V" or "--version" or "--tv"))
            {
                // The slice covers the option and any value it consumed. For "--set k=v" at
                // indexes 3 and 4, both are added. Because arg is tested, a release tag given with
                // --version after a command is left out as well.
                options.Passthrough.AddRange(args[first..(i + 1)]);
            }
        }

        return (options, null);

        // Take returns the next argument and moves i past it, or returns null when none remains.
        // It does not check for a leading dash, so "--tv --json" takes "--json" as the address.
        string? Take(string name) => i + 1 < args.Length ? args[++i] : null;
        (CliOptions, string?) Fail(string problem) => (options, problem);
    }
}

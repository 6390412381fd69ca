/*
 * Runs the leftovers command: it checks the options, confirms the TV answers an app listing,
 * attaches to (or installs) the debug agent, then takes one of three branches: delete one named
 * staged file, clear every package, or list the folder. AttachAsync turns a failed app listing
 * into TvUnreachableException so that RunAsync can word the error for this command. Its install
 * callback picks Tizen or other certificates before installing the agent package. ListAsync,
 * Summary and ToRow feed both the plain-text lines and the structured result objects, and the
 * agent is disposed asynchronously when whichever branch runs returns.
 */
using System.Text;
using Apps2Samsung.Agent;
using Apps2Samsung.Certificate;
using Apps2Samsung.Install;
using Apps2Samsung.Localization;
using Apps2Samsung.Models;
using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Commands;

/// <summary>
/// <c>leftovers</c>: look in a TV's staging folder and delete whatever failed installs left there.
///
/// Lists by default; <c>--clear</c> takes every package, <c>--delete &lt;file&gt;</c>
/// takes one by name. A TV with no staging packages gets no clear request at all.
///
/// Needs the debug agent, at <see cref="DebugAgentClient.StagingSince"/> or later for the listing.
/// </summary>
public static class LeftoversCommand
{
    public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
    {
        // --tv wins over the first positional argument, so `leftovers --tv A B` targets A and
        // `leftovers B` targets B.
        var ip = s.Options.Tv ?? s.Options.Arguments.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(ip))
            return s.Out.Fail(
                "usage: apps2samsung-cli leftovers --tv <ip> [--clear | --delete <file>]   " +
                "(`leftovers --help` for the details)", CliServices.ExitUsage);
        // Both options set is a usage error, caught before any connection to the TV is made.
        if (s.Options.Clear && s.Options.DeleteFile is not null)
            return s.Out.Fail(
                "--clear and --delete are one or the other: --clear takes every package, " +
                "--delete one file by name", CliServices.ExitUsage);

        // Declared outside the try so it can be used after the catches; each catch returns, so
        // past them the variable is always assigned.
        DebugAgentClient? agent;
        // DebugAgentInstallException must not escape as an unhandled error: the user-facing text
        // is the Key entry.
        try { agent = await AttachAsync(s, ip, ct); }
        catch (DebugAgentInstallException ex)
        {
            // The localized text comes from the exception's Key, and the raw message follows in
            // parentheses for detail.
            return s.Out.Fail(s.Strings.GetString(ex.Key) + " (" + ex.Message + ")", CliServices.ExitFailure);
        }
        catch (TvUnreachableException ex)
        {
            // Listing the TV's apps failed before the attach; word it for this command.
            return s.Out.Fail(
                $"{ip} did not list its apps ({ex.Message}), so the staging folder can't be read. " +
                "On the TV, Developer Mode must be on and Host PC IP must be this machine's current " +
                "address (or 127.0.0.1 with TV-Store's relay turned on); restart the TV after changing " +
                "either.", CliServices.ExitFailure);
        }
        // Disposes the agent on every return path inside the block, including the early failures.
        await using (agent)
        {
            // Reaching here with no staging support means the attach kept an older agent in place
            // instead of replacing it.
            if (!agent.SupportsStaging)
                return s.Out.Fail($"The debug agent on the TV is v{agent.AgentVersion}; reading the staging folder " +
                    $"needs v{DebugAgentClient.StagingSince} or later, and this build could not replace it. " +
                    "Run the command again; if the same answer comes back, remove the Apps2Samsung Debug agent " +
                    "on the TV and retry.", CliServices.ExitFailure);

            var deleteFile = s.Options.DeleteFile;
            if (deleteFile is not null)
            {
                // The file is matched against a fresh listing, so an unknown name is reported with
                // what is actually there, even before the delete-capability check.
                var listing = await ListAsync(s, agent, ct);
                // The name is tried first and the path only as a fallback, both ignoring case; a
                // file's bare name and its full path therefore both select it.
                var match = listing.Files.FirstOrDefault(f =>
                    string.Equals(f.Name, deleteFile, StringComparison.OrdinalIgnoreCase))
                    ?? listing.Files.FirstOrDefault(f =>
                        string.Equals(f.Path, deleteFile, StringComparison.OrdinalIgnoreCase));
                // An empty folder and a wrong name get different messages; the second lists every
                // file name present.
                if (match is null)
                    return s.Out.Fail(listing.Files.Count == 0
                        ? $"The staging folder on {ip} is empty; nothing called {deleteFile} to delete."
                        : $"No file called {deleteFile} in the staging folder on {ip}. There: " +
                          $"{string.Join(", ", listing.Files.Select(f => f.Name))}", CliServices.ExitFailure);
                // Checked only after a match exists, so a mistyped name is never blamed on the
                // agent version.
                if (!agent.SupportsStagedDelete)
                    return s.Out.Fail($"The debug agent on the TV is v{agent.AgentVersion}; deleting one file " +
                        $"needs v{DebugAgentClient.StagedDeleteSince} or later. Run the command again so " +
                        "the agent gets replaced; --clear takes every package on any agent that lists " +
                        "the folder.", CliServices.ExitFailure);

                s.Out.Progress(string.Format(S(s, "lblToolboxStagingDeleting"), match.Name));
                await agent.DeleteStagedFileAsync(match, ct);
                var deletedOne = string.Format(S(s, "lblToolboxStagingDeleted"), match.Name,
                    InstalledApp.FormatSize(match.Size));
                // The folder is listed again after the delete so that `left` reports the count
                // that actually remains.
                var after = await ListAsync(s, agent, ct);
                return s.Out.Result(new
                {
                    ok = true, tv = ip, deleted = new[] { ToRow(match) }, freed_bytes = match.Size,
                    left = after.Files.Count
                }, [deletedOne], CliServices.ExitOk, Views.Done([deletedOne], s.Out.Unicode));
            }

            if (s.Options.Clear)
            {
                var listing = await ListAsync(s, agent, ct);
                // Packages is a subset of Files, and only packages are cleared; with none present,
                // the clear request is skipped entirely.
                if (!listing.Packages.Any())
                {
                    // Nothing to clear, and no request: a clean TV shouldn't see a delete fired at it.
                    var none = S(s, "lblToolboxStagingEmpty");
                    // With no packages this equals Files.Count: for example, 2 non-package files
                    // give "2 other files there", and 1 gives "1 other file".
                    var extra = listing.Files.Count - listing.Packages.Count();
                    string[] plain = extra is 0
                        ? [none]
                        : [none, $"{extra} other file{(extra is 1 ? "" : "s")} there; --delete <file> takes one by name."];
                    return s.Out.Result(new { ok = true, tv = ip, deleted = Array.Empty<Row>(), failed = Array.Empty<string>(),
                        freed_bytes = 0L, left = listing.Files.Count }, plain, CliServices.ExitOk,
                        Views.Done(plain, s.Out.Unicode));
                }

                s.Out.Progress(S(s, "lblToolboxStagingClearing"));
                // The agent does the clearing itself and reports what it deleted, what failed and
                // the bytes freed; the earlier listing only gates the call.
                var result = await agent.ClearStagingAsync(ct);
                // The partial format takes the deleted count, the failed count and the failure
                // messages joined with "; ".
                var line = result.Failed.Count is 0
                    ? string.Format(S(s, "lblToolboxStagingCleared"), result.Deleted.Count,
                        InstalledApp.FormatSize(result.FreedBytes))
                    : string.Format(S(s, "lblToolboxStagingPartial"), result.Deleted.Count,
                        result.Failed.Count, string.Join("; ", result.Failed));
                // Each failure is also warned individually, besides being joined into the summary
                // line.
                foreach (var error in result.Failed) s.Out.Warn(error);
                return s.Out.Result(new
                {
                    ok = result.Failed.Count is 0, tv = ip,
                    deleted = result.Deleted.Select(ToRow), failed = result.Failed,
                    freed_bytes = result.FreedBytes
                }, [line], result.Failed.Count is 0 ? CliServices.ExitOk : CliServices.ExitFailure,
                    Views.Done([line], s.Out.Unicode));
            }

            // Default branch, with neither --clear nor --delete: list the folder without changing
            // it.
            var staging = await ListAsync(s, agent, ct);
            // Rows carry Modified as a local-time string, so the plain lines and the json both
            // show the same rendering.
            var rows = staging.Files.Select(ToRow).ToList();
            var plainRows = new List<string>();
            foreach (var f in rows)
                plainRows.Add(
                    $"{f.Name}  {InstalledApp.FormatSize(f.Size)}  {f.Modified ?? ""}  {(f.IsPackage ? "package" : S(s, "lblToolboxStagingKept"))}");
            // The summary line is the plain-text record of the totals; json carries the same numbers
            // structured.
            plainRows.Add(Summary(s, staging));
            // Listing errors are warned about but do not change the exit code, which stays ExitOk.
            foreach (var error in staging.Errors) s.Out.Warn(error);

            return s.Out.Result(new
            {
                ok = true, tv = ip, tv_agent_version = agent.AgentVersion,
                count = rows.Count, packages = staging.Packages.Count(),
                bytes = staging.PackageBytes, files = rows, errors = staging.Errors
            }, plainRows, CliServices.ExitOk,
                Views.Leftovers(rows, Summary(s, staging), ip, s.Out.Width, s.Out.Unicode));
        }
    }

    /// <summary>The agent's staging listing, with the command's progress line.</summary>
    public static async Task<DebugAgentStaging> ListAsync(CliServices s, DebugAgentClient agent, CancellationToken ct)
    {
        s.Out.Progress(s.Strings.GetString("lblToolboxStagingListing"));
        return await agent.ListStagingAsync(ct);
    }

    /// <summary>
    /// Attaches to the debug agent on the TV, installing it when needed
    /// (<see cref="DebugAgentClient.AttachCurrentAsync"/>).
    /// </summary>
    /// <exception cref="TvUnreachableException">the TV's apps could not be listed.</exception>
    public static async Task<DebugAgentClient> AttachAsync(CliServices s, string ip, CancellationToken ct)
    {
        // Shown before the app listing, which can take a while on a slow or unreachable TV.
        s.Out.Progress($"Looking for the debug agent on {ip}…");
        // List the TV's apps first, so an unreachable TV surfaces as TvUnreachableException.
        try { TizenInstalledApps.ParseOrThrow(await s.Sdb.AppsAsync(ip)); }
        catch (InvalidOperationException ex) { throw new TvUnreachableException(ex.Message, ex); }
        // The agent reports progress as string keys, and each key is localized before being
        // printed.
        var progress = new Progress<string>(key => s.Out.Progress(s.Strings.GetString(key)));
        // The lambda is the install step used when the agent must be put on the TV; it gets a
        // certificate profile, installs the package, and reports success with true.
        return await DebugAgentClient.AttachCurrentAsync(s.Sdb, ip,
            async (wgtPath, report) =>
            {
                SigningProfile certs;
                // Tizen certificates take their own path; otherwise the level is resolved from the
                // stored preference and certificates are ensured for this TV's address.
                if (Certificates.UseTizen(s))
                    certs = (await Certificates.EnsureTizenAsync(s, Certificates.TizenLevel(s, false))).Item1;
                else
                {
                    var level = CertificatePreference.ResolveLevel(Certificates.Preference(s), false);
                    certs = (await Certificates.EnsureAsync(s, ip, level, ct)).Item1;
                }
                // Installer progress lines are localized before being handed back through the
                // agent's report callback.
                await s.Installer.InstallAsync(ip, wgtPath, certs,
                    line => report(ProgressText.Localize(line, s.Strings.GetString)), null, ct,
                    () => Task.FromResult(true));
                return true;
            },
            message => s.Out.Progress(message),
            progress, ct);
    }

    /// <summary>"1 package kept, 2 MB"/empty line. One pass's record, not a running total.</summary>
    public static string Summary(CliServices s, DebugAgentStaging listing)
    {
        // Only packages count toward the summary; with none, the text is the same one the clear
        // branch shows for an empty folder.
        var kept = listing.Packages.Count();
        return kept != 0
            ? string.Format(S(s, "lblToolboxStagingSummary"), kept,
                InstalledApp.FormatSize(listing.PackageBytes))
            : S(s, "lblToolboxStagingEmpty");
    }

    /// <summary>
    /// A missing Modified time stays null, and a present one becomes local time formatted as
    /// "yyyy-MM-dd HH:mm".
    /// </summary>
    public static Row ToRow(DebugAgentStagedFile f) => new(
        f.Name, f.Path, f.Size, f.Modified?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), f.IsPackage);

    /// <summary>
    /// Shorthand for the localized string lookups used throughout this class.
    /// </summary>
    private static string S(CliServices s, string key) => s.Strings.GetString(key);

    /// <summary>
    /// One row shape serves the json output, the plain lines and the table view.
    /// </summary>
    public sealed record Row(string Name, string Path, long Size, string? Modified, bool IsPackage);

    /// <summary>Listing the TV's apps failed, so the debug agent can't be reached.</summary>
    public sealed class TvUnreachableException : Exception
    {
        /// <summary>
        /// Keeps the original exception as inner, so the cause of the listing failure is preserved.
        /// </summary>
        public TvUnreachableException(string message, Exception inner) : base(message, inner) { }
    }

}

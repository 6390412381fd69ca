using Apps2Samsung.Catalog;

using Apps2Samsung.Models;

using Apps2Samsung.Sdb;

namespace Apps2Samsung.Cli.Commands;

/// <summary>installed --tv &lt;ip&gt;: the user's apps, checked against the catalog.</summary>
public static class InstalledCommand
{
  /// <summary>One app the TV reports, as written to the JSON body and the rendered screen.</summary>
  /// <param name="VariantRemembered">CatalogVariant was read back from the installed-variants file the TV's menu writes, not re-guessed from its file name.</param>
  public sealed record Row(
    string Title, string AppId, string? Version, string? InstallDate, bool Removable,
    string? CatalogApp, string? CatalogFile, string? CatalogVersion, string? State,
    string? CatalogVariant = null, bool VariantRemembered = false);

  /// <summary>
  /// The install request that puts this row back on the TV.
  /// </summary>
  public static List<string> InstallArgs(Row r, string ip)
  {
    // A row with no catalog match still yields "install" with an empty app name, so callers should
    // only use this for matched rows.
    var a = new List<string> { "install", r.CatalogApp ?? string.Empty, "--tv", ip };
    if (r.CatalogVariant is not null)
    {
      // Only set when the release had more than one asset, so a single-asset install leaves the
      // file choice to the catalog.
      a.AddRange(["--file", r.CatalogVariant]);
    }

    return a;
  }

  /// <summary>Runs the command.</summary>
  public static async Task<int> RunAsync(CliServices s, CancellationToken ct)
  {
    // The TV may also be given as the first argument.
    var ip = s.Options.Tv ?? s.Options.Arguments.FirstOrDefault();
    if (string.IsNullOrWhiteSpace(ip))
    {
      // Exit code 2 marks a usage error, as opposed to 1 for a failed launch.
      return s.Out.Fail("usage: apps2samsung-cli installed --tv <ip>", Output.Usage);
    }

    var rows = await ReadAsync(s, ip, ct);

    var notes = new List<string>();
    // Exit code stays 0 for an empty TV; the note is the only sign.
    if (rows.Count == 0)
    {
      notes.Add("The TV lists no apps.");
    }

    foreach (var row in rows)
    {
      var version = row.Version is null ? string.Empty : " v" + row.Version;
      var variant = row.CatalogVariant is null ? string.Empty : " " + row.CatalogVariant;
      var catalog = row.CatalogApp is null
        ? string.Empty
        : $"  catalog: {row.CatalogApp}{variant}{(row.CatalogVersion is null ? string.Empty : " v" + row.CatalogVersion)} ({row.State})";
      notes.Add($"{row.Title}{version}  [{row.AppId}]{catalog}");
    }

    var result = new { Ok = true, Tv = ip, Count = rows.Count, Items = rows };
    return s.Out.Result(result, notes, Output.Ok, Views.InstalledApps(rows, ip, s.Out.Width, s.Out.Unicode));
  }

  /// <summary>
  /// The TV's apps against the catalog's tags.
  /// </summary>
  public static async Task<List<Row>> ReadAsync(CliServices s, string ip, CancellationToken ct)
  {
    s.Out.Progress($"Reading the apps on {ip}…");
    var apps = TizenInstalledApps.ParseOrThrow(await s.Sdb.AppsAsync(ip));

    IReadOnlyList<GitHubRelease> catalog = [];
    try
    {
      s.Out.Progress("Comparing with the catalog…");
      var loaded = await s.Catalog.LoadAsync(false, ct);
      catalog = loaded.Entries;
    }
    catch (Exception e) when (e is not OperationCanceledException)
    {
      // A catalog failure is not fatal: the list still prints, just without versions. Cancellation
      // is let through so Ctrl+C still stops the command.
      s.Out.Warn("catalog not available, versions not compared: " + e.Message);
    }

    // The variant the TV's own menu installed each app as, so a tag whose default variant is a
    // different platform than the one on the TV shows and reinstalls the right one; the version
    // guess remains the fallback for anything the TV didn't install through apps2samsung.
    string? variants = null;
    try { variants = s.Desktop.InstalledVariantsJson; }
    catch (Exception e) when (e is System.IO.IOException or InvalidOperationException or UnauthorizedAccessException)
    {
      // Only file-access errors are tolerated here; variants stays null and Find falls back to
      // guessing from each app's default file.
      s.Out.Warn("the installed variants could not be read, comparing with each app's default file: " + e.Message);
    }

    return [.. apps.Select(a =>
    {
      // With no catalog loaded, every row keeps its TV data and all catalog fields stay null, so
      // State is null rather than "unknown".
      var m = catalog.Count == 0
        ? null
        : InstalledAppUpdates.Find(a, catalog, s.Config.PackageIdRenamesJson, variants, ip);
      return new Row(
        a.DisplayName, a.TizenId,
        string.IsNullOrWhiteSpace(a.Version) ? null : a.Version,
        a.InstallDate, a.IsRemovable,
        m?.Release.Name, m?.Asset.FileName, m?.CatalogVersion,
        m is null ? null : m.State switch
        {
          CatalogVersionState.UpToDate => "up-to-date",
          CatalogVersionState.UpdateAvailable => "update-available",
          CatalogVersionState.Different => "different",
          _ => "unknown",
        },
        // Only worth carrying out when there was a choice.
        (m?.Release is { Assets.Count: > 1 })
          ? m.Asset.VariantLabel
          : null,
        m?.VariantRemembered ?? false);
    })];
  }
}

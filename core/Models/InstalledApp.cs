/*
 * Holds one app as the TV lists it, and turns a byte count into short text by dividing by 1024
 * until the value is under 1024.
 */
using System.Globalization;

namespace Apps2Samsung.Models;

/// <summary>One app the TV lists.</summary>
public sealed class InstalledApp
{
    public string DisplayName { get; set; } = string.Empty;
    public string TizenId { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? InstallDate { get; set; }
    public bool IsRemovable { get; set; }

    /// <summary>"512 B", "1.5 KB", "12.3 MB", "1.2 GB".</summary>
    public static string FormatSize(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double size = bytes;
        var unit = 0;
        // Stops at TB, so 1536 bytes becomes "1.5 KB" but 2048 TB stays "2048 TB".
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        // Under 100, one decimal shows with a trailing zero dropped; from 100 up, none does, so
        // 150000 bytes gives "146 KB".
        return unit == 0
            ? $"{bytes} B"
            : size.ToString(size >= 100 ? "0" : "0.#", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}

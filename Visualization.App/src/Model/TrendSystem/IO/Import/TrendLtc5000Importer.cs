using System.IO;
using System.Linq;
using Visualization.App.Model.SystemConfiguration.IO.IBNZ;

namespace Visualization.App.Model.TrendSystem.IO.Import;

/// <summary>
/// An importer that handles archives or extracted archives including trend data.
/// </summary>
internal class TrendLtc5000Importer : IbnZipArchiveImporter
{
    /// <summary>
    /// Constructs a new Trend LTC5000 importer.
    /// </summary>
    /// <param name="path">The path of the archive to extract.</param>
    public TrendLtc5000Importer(string path) : base(path)
    {
        // The base constructor runs first, so this check fires only after it has already received
        // the null path.
        if (path == null)
            throw new System.ArgumentNullException(nameof(path));
    }

    /// <summary>
    /// Checks whether or not the given directory contains trend data files.
    /// </summary>
    /// <param name="directory">The directory to check.</param>
    /// <returns>Whether or not the directory contains trend data files.</returns>
    public static new bool ContainsTrendData(DirectoryInfo directory)
    {
        // Data may sit directly in the folder or one level down in a subfolder whose name matches
        // the trend directory pattern; deeper levels are never searched.
        return ContainsTrendDataFiles(directory) || directory
                .GetDirectories("*", SearchOption.TopDirectoryOnly)
                .Where(x => GetTrendDirectoryNamingPattern().IsMatch(x.Name))
                .ToArray()
                .Any(ContainsTrendDataFiles);
    }

    /// <summary>
    /// Only the trend data patterns are required; the signal file sets are switched off, so a
    /// folder without signal files still counts as trend data.
    /// </summary>
    private static bool ContainsTrendDataFiles(DirectoryInfo directory)
    {
        // Check if all files relevant for import are present
        return GetRequiredFileNamingPatterns(ltc6000Signals: false, legacySignals: false, trendData: true).All(pattern => ContainsFile(pattern, directory));
    }
}

using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Util;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.TrendSystem.IO.Import;

/// <summary>
/// Imports a trend recording (file or folder) into a trend database.
/// </summary>
internal interface ITrendImporter
{
    event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

    Task<TrendImportResult> ImportAsync(LiteDbConnectionString importDbConnectionString, CancellationToken cancellationToken);
}

/*
 * Imports a system configuration file into MultiImportResults with cancellation and progress
 * events; isJustForTransfer defaults to false.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;

namespace Visualization.App.Model.SystemConfiguration.IO.Shared;

interface ISystemConfigurationImporter {
    event EventHandler<ProgressChangedEventArgs> OnProgressChanged;

    Task<MultiImportResults> ImportAsync(string filePath, CancellationToken cancellationToken, bool isJustForTransfer = false);
}

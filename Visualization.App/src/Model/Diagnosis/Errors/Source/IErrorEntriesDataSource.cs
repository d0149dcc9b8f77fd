/*
 * Extends a data source with an error-entry event and a cancellable fetch that returns its error
 * entries as a read-only list.
 */
using Common.BoilerErrors;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;

namespace Visualization.App.Model.Diagnosis.Errors.Source;

interface IErrorEntriesDataSource : IDataSource {
    event EventHandler<ErrorEntryEventArgs> OnNewErrorEntryReceived;

    Task<IReadOnlyList<ErrorEntry>> GetErrorLogEntriesAsync(CancellationToken cancellationToken);
}

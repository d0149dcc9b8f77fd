/*
 * Extends a data source with a cancellable component listing, in which two flags select ordinary
 * and hardware components, and with access to its value data service.
 */
using Communication.Common.Api.Requests.Components;
using Communication.Common.Values.Service;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Visualization.App.Model.Common.DataSources;

namespace Visualization.App.Model.Components.Source;

interface IComponentsDataSource : IDataSource {
    Task<IReadOnlyCollection<Component>> GetComponentsAsync(bool doIncludeComponents,
        bool doIncludeHardwareComponents, CancellationToken cancellationToken);

    IValueDataService GetValueDataService();
}

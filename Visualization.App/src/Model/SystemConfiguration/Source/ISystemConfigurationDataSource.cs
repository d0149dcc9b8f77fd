/*
 * Fetches a data source's system configuration, which may be null, with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;
using Communication.Common.Data.Configuration;

namespace Visualization.App.Model.SystemConfiguration.Source;

interface ISystemConfigurationDataSource {
    Task<ISystemConfiguration?> GetSystemConfigurationAsync(CancellationToken cancellationToken);
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using Visualization.App.Model.Common.DataSources;
using Visualization.App.Model.Components;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.Source
{
    /// <summary>
    /// The system schema of one live connection together with the values that can be placed on it.
    /// </summary>
    internal interface ISystemSchemaSource : ILiveDataSource, IDisposable
    {
        /// <summary>Raised when the values the connection offers changed (user or configuration).</summary>
        event Action OnAvailableValuesChanged;

        CacheKey CacheKey { get; }

        BoilerControllerType ControllerType { get; }

        IValueVisibilityEvaluator GetVisibilityEvaluator();

        Task<IReadOnlyList<Component>> GetAvailableComponentsAsync();

        Task<IReadOnlyDictionary<ConnectionAndValueKey, IValueDescriptor>> GetAvailableValuesAsync();

        /// <summary>Keeps the copy of a page an editor works on.</summary>
        void SaveWorkingCopy(string pageId, Guid ownerId, ISchemaPage workingCopy);

        bool TryGetWorkingCopy(string pageId, out Guid ownerId, out ISchemaPage workingCopy);

        void DiscardWorkingCopy(string pageId);

        Task LoadSchemaAsync();

        /// <summary>The schema, or null before it is loaded.</summary>
        ISystemSchema GetSchema();

        Task SaveSchemaToFileAsync();
    }
}

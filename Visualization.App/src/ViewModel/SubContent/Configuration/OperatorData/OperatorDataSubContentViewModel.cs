/*
 * Places the operator data editor in a configuration tab. The constructor resolves the live
 * connection from the tab's source ID, looks up the metadata model for that connection's cache key
 * and has OperatorDataViewModel.Create build the editor from the two. Imported sources throw
 * InvalidOperationException, and a missing connection throws ArgumentException. Resume and suspend
 * are passed on to the editor.
 */
using Communication.Common.Caching.MetaData;
using Communication.Connection;

namespace Visualization.App.ViewModel.SubContent.Configuration.OperatorData
{
    internal class OperatorDataSubContentViewModel : TabSubContentViewModel
    {
        public OperatorDataViewModel OperatorData { get; }

        public OperatorDataSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle, INavigationController navigationController, IBusyController busyController) : base(tabSourceInfo, savedInstanceBundle, navigationController, busyController)
        {
            var connection = GetConnection(tabSourceInfo);
            var model = GetOperatorDataModel(connection);
            OperatorData = OperatorDataViewModel.Create(connection, model);
        }

        protected override Task OnResumeAsync(IReadOnlyBundle savedInstance)
        {
            // The editor's resume runs on the thread pool and is not awaited, so this method
            // returns at once while loading continues.
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(() =>
            {
                return OperatorData.OnResumeAsync();
            }), this);
            
            return Task.CompletedTask;
        }

        protected override Task OnSuspendAsync(Bundle saveInstance)
        {
            // Unlike resume, the suspend is awaited, so it finishes before this tab's suspend
            // completes.
            return OperatorData.OnSuspendAsync();
        }

        public override SubContentNavigationStateEnum NavigationState => SubContentNavigationStateEnum.Configuration;

        private static IBoilerConnection GetConnection(AbstractDataSourceInfo tabSourceInfo)
        {
            if (tabSourceInfo.SourceType == DataSourceType.ActiveSource)
            {
                // A connection that is gone fails here with a clear error, as the editor cannot be
                // built without one.
                return SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>().GetConnection(tabSourceInfo.SourceId)
                    ?? throw new ArgumentException("Could not resolve connection for the given ID!", nameof(tabSourceInfo));
            }
            else
            {
                throw new InvalidOperationException("Cannot use the operator data sub content view for imported data sources!");
            }
        }

        private static IProtocolMetaData GetOperatorDataModel(IBoilerConnection connection)
        {
            // The metadata is looked up by the connection's cache key, not by the tab's source ID.
            return SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>().GetMetaData(connection.CacheKey);
        }

    }
}

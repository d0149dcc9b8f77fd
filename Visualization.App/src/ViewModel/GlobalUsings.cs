// Names the view-model files use without a using of their own, or that two imported namespaces both carry
// (an ambiguous name). An alias here wins over the files' namespace imports.

// Communication's component, not System.ComponentModel.Component.
global using Component = Communication.Common.Api.Requests.Components.Component;
// The app's progress notification, not System.Reactive.Notification.
global using Notification = Visualization.App.Model.Common.Progress.Notification;

// FileTransferSubContentViewModel and OperatorDataSubContentViewModel come without the usings for these.
global using AbstractDataSourceInfo = Visualization.App.Model.Common.DataSources.Info.AbstractDataSourceInfo;
global using AsyncCommand = ZENROVEX.MVVM.Command.AsyncCommand;
global using Bundle = Visualization.App.ViewModel.ViewState.Data.Bundle;
global using DataSourceType = Common.DataSourceType;
global using GenericDialogViewModel = Visualization.App.ViewModel.Dialog.Generic.GenericDialogViewModel;
global using IAsyncCommand = ZENROVEX.MVVM.Command.IAsyncCommand;
global using IBoilerConnectionsManager = Communication.Manager.IBoilerConnectionsManager;
global using IBusyController = ZENROVEX.MVVM.Navigation.IBusyController;
global using INavigationController = ZENROVEX.MVVM.Navigation.INavigationController;
global using IProtocolMetaDataModel = Visualization.App.Model.ProtocolMetaData.IProtocolMetaDataModel;
global using IReadOnlyBundle = Visualization.App.ViewModel.ViewState.Data.IReadOnlyBundle;
global using SimpleIoc = GalaSoft.MvvmLight.Ioc.SimpleIoc;
global using TaskUtilities = ZENROVEX.MVVM.Command.TaskUtilities;
// (a namespace, not an alias: AutoTrendExportManager has a file alias of this name)
global using Visualization.App.Model.Common.Localization;

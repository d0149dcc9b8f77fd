/*
 * Wraps the operator-data editor for one connected boiler. The editor is seeded from the protocol
 * metadata stored under the connection's cache key. The dialog finishes with OK after a valid save
 * and with Cancel otherwise, and resume and suspend are passed on to the editor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Communication.Connection;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.ProtocolMetaData;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.SubContent.Configuration.OperatorData;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;

namespace Visualization.App.ViewModel.Dialog.ProtocolMetaData;

/// <summary>
/// The protocol metadata dialog (View ProtocolMetaDataDialog): edits the operator data of a
/// connected boiler in the editor of the operator data page and saves it (to the store and, where
/// it changed, to the controller).
/// </summary>
internal class ProtocolMetaDataDialogViewModel : AbstractDialogViewModel
{
    private IAsyncCommand? _backingFieldSaveCommand;
    private IAsyncCommand? _backingFieldCancelCommand;

    public ProtocolMetaDataDialogViewModel(IBoilerConnection connection)
        : base(connection?.ConnectionLogger)
    {
        // The base call uses a null-conditional, so a null connection reaches this check, which
        // throws.
        ArgumentNullException.ThrowIfNull(connection);

        var metaData = SimpleIoc.Default.GetInstance<IProtocolMetaDataModel>().GetMetaData(connection.CacheKey);
        OperatorData = OperatorDataViewModel.Create(connection, metaData);
    }

    public OperatorDataViewModel OperatorData { get; }

    public override string WindowTitle => ViewLocalizationManager.Instance.TXT_PROTMETA_TITLE;

    public IAsyncCommand SaveCommand => _backingFieldSaveCommand ??= new AsyncCommand(async () =>
    {
        // Invalid input leaves Completion unset, so the dialog stays open for correction.
        if (!OperatorData.IsAllInputValid)
        {
            return;
        }

        await OperatorData.SaveInputAsync(CancellationToken.None, WindowTitle).ConfigureAwait(false);
        // The result is set only after the save has finished. TrySetResult ignores a second
        // completion, for example a cancel arriving later.
        Completion?.TrySetResult(DialogResult.OK);
    }, this);

    public IAsyncCommand CancelCommand => _backingFieldCancelCommand ??= new AsyncCommand(() =>
    {
        // The operator data is not saved on cancel.
        Completion?.TrySetResult(DialogResult.Cancel);
    }, this);

    public override Task OnResumeAsync()
    {
        return OperatorData.OnResumeAsync();
    }

    public override Task OnSuspendAsync()
    {
        return OperatorData.OnSuspendAsync();
    }
}

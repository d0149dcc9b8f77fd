/*
 * Backs the dialog for setting the scaling of one trend line, the values shown at 0 and at 100.
 * Both properties read and write straight through to the configuration object passed in, so that
 * object holds every edit as soon as it is made, whether the dialog later ends with OK or Cancel.
 * Each setter also announces the other value and AreAllFieldsValid, because validation compares
 * the pair. Apply completes with OK only when the value at 100 is strictly greater.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.TrendSystem;
using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.View.Dialog;

namespace Visualization.App.ViewModel.Dialog.TrendSystem
{
    internal class TrendlineConfigurationDialogViewModel : AbstractDialogViewModel, IDataErrorInfo
    {
        private ZENROVEX.MVVM.Command.IAsyncCommand? _applyCommand;
        private ZENROVEX.MVVM.Command.IAsyncCommand? _cancelCommand;

        public TrendlineConfigurationDialogViewModel(ITrendLine trendline, TrendLineConfiguration configuration)
        {
            if (trendline == null)
            {
                throw new ArgumentNullException(nameof(trendline));
            }

            // Only the caption and the IsBinary flag are taken from the trend line; the trend line
            // itself is not kept.
            TrendLineName = trendline.ResolveCaption();
            IsAffectedByAutoScale = trendline.IsBinary;
            TrendLineConfiguration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public override Task OnResumeAsync()
        {
            LogOnResume();
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            LogOnSuspend();
            return Task.CompletedTask;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_CONFIGURE_TRENDLINE;

        public string TrendLineName { get; }

        public bool IsAffectedByAutoScale { get; }

        public TrendLineConfiguration TrendLineConfiguration { get; }

        public double ValueAt100
        {
            get => TrendLineConfiguration.ValueAt100;
            set
            {
                // double.Equals is used instead of ==, so assigning NaN while NaN is already
                // stored counts as no change.
                if (TrendLineConfiguration.ValueAt100.Equals(value))
                { return; }
                TrendLineConfiguration.ValueAt100 = value;
                RaisePropertyChanged();
                // The ValueAt0 error text depends on this value, so bindings must query it again
                // too.
                RaisePropertyChanged(nameof(ValueAt0));
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }
        public double ValueAt0
        {
            get => TrendLineConfiguration.ValueAt0;
            set
            {
                if (TrendLineConfiguration.ValueAt0.Equals(value))
                { return; }
                TrendLineConfiguration.ValueAt0 = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ValueAt100));
                RaisePropertyChanged(nameof(AreAllFieldsValid));
            }
        }

        public bool AreAllFieldsValid => CheckAllFieldsValid();

        public ZENROVEX.MVVM.Command.IAsyncCommand ApplyCommand
        {
            get
            {
                return _applyCommand ??
                        (_applyCommand =
                        new ZENROVEX.MVVM.Command.AsyncCommand(
                            () =>
                            {
                                // When the values are not strictly ascending, the command returns
                                // without setting any result.
                                if (AreAllFieldsValid) { Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.OK); }
                            },
                            this));
            }
        }

        public ZENROVEX.MVVM.Command.IAsyncCommand CancelCommand
        {
            get
            {
                return _cancelCommand ??
                        (_cancelCommand =
                        new ZENROVEX.MVVM.Command.AsyncCommand(
                            () =>
                            {
                                Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.Cancel);
                            },
                            this));
            }
        }

        public string? Error => null;

        public string? this[string? columnName] => Validate(columnName);

        private string? Validate(string? propertyName)
        {
            string msg = string.Empty;

            // Each field passes on equal values, but CheckAllFieldsValid needs ValueAt100 >
            // ValueAt0. With both at 50, no field shows an error yet Apply does nothing. With
            // ValueAt0 at 10 and ValueAt100 at 5, both fields show the scaling message.
            switch (propertyName)
            {
                case nameof(ValueAt100):
                    if (TrendLineConfiguration.ValueAt100 < TrendLineConfiguration.ValueAt0)
                    { msg = ViewLocalizationManager.Instance.VALIDATION_TREND_SCALING_INVALID; }
                    break;
                case nameof(ValueAt0):
                    if (TrendLineConfiguration.ValueAt0 > TrendLineConfiguration.ValueAt100)
                    { msg = ViewLocalizationManager.Instance.VALIDATION_TREND_SCALING_INVALID; }
                    break;
                default:
                    // Property names other than the two values are logged as a warning and
                    // answered with the general error text.
                    Logger.Warn($"Validation not implemented for property: {propertyName}");
                    msg = ViewLocalizationManager.Instance.VALIDATION_GENERAL_ERROR;
                    break;
            }

            return msg;
        }

        private bool CheckAllFieldsValid()
        {
            return TrendLineConfiguration.ValueAt100 > TrendLineConfiguration.ValueAt0;
        }
    }
}

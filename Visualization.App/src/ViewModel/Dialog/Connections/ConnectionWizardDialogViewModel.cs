using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using log4net;
using Visualization.App.Model.Common.Initializing;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Model.Common.Splitting;
using Visualization.App.Model.Connections.Dao;
using Visualization.App.Model.Connections.Dao.Status;
using Visualization.App.Model.Connections.Dao.Types;
using Visualization.App.View.Dialog;
using Visualization.App.ViewModel.Split;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    /// <summary>
    /// Main dialog of boiler connections. The menu to add, edit, remove connections.
    /// </summary>
    internal class ConnectionWizardDialogViewModel : AbstractDialogViewModel, IConnectionDialogWizard
    {
        /// <summary>
        /// Stack of open wizard stages; the top entry is always the stage being shown, and stages
        /// below it are suspended until popped back to.
        /// </summary>
        private readonly Stack<IDialog> _dialogWizardNavigationStack;
        private readonly ISplitPanel _tabHostTarget;
        private readonly CommandLineArguments _commandLineArguments;

        /// <summary>
        /// Constructor for ConnectionWizardDialogViewModel
        /// </summary>
        public ConnectionWizardDialogViewModel(ISplitPanel tabHostTarget, CommandLineArguments arguments = null)
            : base(null)           // dialogManager == null !!! The connection wizard's Dialog Viewmodel is a special object that does not have dialogManager. As Dialogmanager is globally organized, stages in this wizard cannot have/use their own dialog manager. This wizard was introduced a long time ago to make the UI more strict and user friendly. After some time the dialog navigation was globally restructured, but the wizard was left to its own home-made navigation.
        {
            AllowMinimize = true;
            DoDarkenBackground = false;
            this._tabHostTarget = tabHostTarget ?? throw new ArgumentNullException(nameof(tabHostTarget));
            // Initial capacity only; the stack grows if the wizard goes deeper than three stages.
            this._dialogWizardNavigationStack = new Stack<IDialog>(3);
            this._commandLineArguments = arguments;
        }

        private IDialog _backingFieldCurrentWizardStageViewModel = null;

        public IDialog CurrentWizardStageViewModel
        {
            get
            {
                return this._backingFieldCurrentWizardStageViewModel;
            }
            private set
            {
                // Reference comparison, so setting the same stage again raises no change
                // notification.
                if (this._backingFieldCurrentWizardStageViewModel == value)
                    return;

                this._backingFieldCurrentWizardStageViewModel = value;
                RaisePropertyChanged(nameof(CurrentWizardStageViewModel));
            }
        }

        /// <summary>
        /// Starts asynchronous call to starts/shows the user interface and wizard.
        /// Must be overridden from derived classes. The method is called asynchronous
        /// so derived classes can add initialization code to load data and connect ui
        /// elements there.
        /// </summary>
        public override Task OnResumeAsync()
        {
            LogOnResume();

            // The main connections menu is the root stage; every further stage is pushed on top of
            // it.
            var vm = new ConnectionsMainDialogViewModel(this, this._tabHostTarget, this._commandLineArguments);

            // Runs the whole root stage in the background so this method returns at once; the
            // wizard's own completion is set after the root stage completes and has been
            // popped, or with the exception if a stage fails.
            TaskUtilities.FireAndForgetSafeAsync(Task.Run(async () => 
                            {
                                try
                                {
                                    var result = await PushNextStageAsync(vm).ConfigureAwait(true);

                                    this.Completion.TrySetResult(result);
                                }
                                catch (Exception exc)
                                {
                                    this.Completion.TrySetException(exc);
                                }
                            }));

            return Task.CompletedTask;
        }

        /// <summary>
        /// Shutdown the user interface of the dialog.
        /// </summary>
        public override async Task OnSuspendAsync()
        {
            LogOnSuspend();

            // Only the stage on top is suspended and disposed here; stages lower in the stack are
            // left as they are.
            if (this.CurrentWizardStageViewModel is BaseViewModel viewModel)
                await viewModel.OnSuspendAsync().ConfigureAwait(true);

            (this.CurrentWizardStageViewModel as IDisposable)?.Dispose();
            this.CurrentWizardStageViewModel = null;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_ESTABLISH_CONNECTION;

        /// <summary>
        /// Push the current stage on the stack and prepare it for state
        /// restoration later in the PopStage method. Also it sets the given
        /// nextDialog available in the connection wizard.
        /// </summary>
        /// <param name="nextDialog">The next dialog stage to push on the stack.</param>
        /// <returns>Result of navigation.</returns>
        public async Task<DialogResult> PushNextStageAsync(IDialog nextDialog)
        {
            this.Logger.Debug($"[{nameof(ConnectionWizardDialogViewModel)}.{nameof(PushNextStageAsync)}] nextDialog={nextDialog?.GetType().Name}");

            if (nextDialog == null)
                throw new ArgumentNullException(nameof(nextDialog));

            // Stages that need a window share the wizard's window, since they are shown inside it
            // rather than in their own.
            if (nextDialog is IWindowDialog windowDialog)
                windowDialog.ActualWindow = this.ActualWindow;

            var result = DialogResult.Empty;
            var completion = new TaskCompletionSource<DialogResult>();
            try
            {
                // The stage being covered is suspended before the next one becomes current, so at
                // most one stage is resumed at a time.
                if (this._dialogWizardNavigationStack.TryPeek(out IDialog currentDialogStage))
                {
                    if (currentDialogStage is BaseViewModel currentViewModel)
                    {
                        await this.ExecuteOnUiThreadAsync(async () => await currentViewModel.OnSuspendAsync().ConfigureAwait(true)).ConfigureAwait(true);
                    }
                }
                else if (this._dialogWizardNavigationStack.Count > 0)
                    throw new StackOverflowException("Cannot peek the navigation stack in the connection wizard");

                // Each stage gets a fresh completion source; this method waits on it below, so a
                // stage ends its step by setting a result.
                nextDialog.Completion = completion;
                this.CurrentWizardStageViewModel = nextDialog;
                this._dialogWizardNavigationStack.Push(nextDialog);

                if (nextDialog is BaseViewModel viewModel)
                {
                    await this.ExecuteOnUiThreadAsync(async () => await viewModel.OnResumeAsync().ConfigureAwait(true)).ConfigureAwait(true);
                }

                // Waits until the pushed stage completes, then removes it and resumes the stage
                // beneath, so nested pushes unwind in reverse order.
                result = await completion.Task.ConfigureAwait(true);
                await this.PopCurrentStageAsync().ConfigureAwait(true);
            }
            catch (Exception exc)
            {
                this.Logger.Error($"[{nameof(PushNextStageAsync)}] Failed to show connection wizard stage.", exc);
                // TrySetException wins, so the following TrySetResult has no effect when the
                // exception was set; the exception is then rethrown to the caller.
                completion.TrySetException(exc);
                completion.TrySetResult(result);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Pops the current stage before and make the parent stage current. So
        /// you can simple go back in the wizard by navigating to the parent stage.
        /// </summary>
        /// <returns>True if successfull.</returns>
        public async Task<bool> PopCurrentStageAsync()
        {
            this.Logger.Debug($"[{nameof(ConnectionWizardDialogViewModel)}.{nameof(PopCurrentStageAsync)}]");

            // TryPop fails only on an empty stack; popping with nothing left falls through and
            // returns false below.
            if (this._dialogWizardNavigationStack.TryPop(out IDialog poppedDialogStage))
            {
                if (poppedDialogStage is BaseViewModel viewModel)
                {
                    await this.ExecuteOnUiThreadAsync(async () => await viewModel.OnSuspendAsync().ConfigureAwait(true)).ConfigureAwait(true);
                }

                (poppedDialogStage as IDisposable)?.Dispose();
            }
            else if (this._dialogWizardNavigationStack.Count > 0)
            {
                this.Logger.Error("Cannot pop the navigation stack in the connection wizard");
                return false;
            }

            // After the pop, the parent stage, if any, is resumed and made current again; with an
            // empty stack the current stage keeps its last value.
            if (this._dialogWizardNavigationStack.TryPeek(out IDialog currentDialogStage))
            {
                if (currentDialogStage is BaseViewModel viewModel)
                {
                    await this.ExecuteOnUiThreadAsync(async () => await viewModel.OnResumeAsync().ConfigureAwait(true)).ConfigureAwait(true);
                }

                this.CurrentWizardStageViewModel = currentDialogStage;
                return true;
            }
            else if (this._dialogWizardNavigationStack.Count > 0)
            {
                this.Logger.Error("Cannot peek the navigation stack in the connection wizard");
            }

            return false;
        }
    }
}

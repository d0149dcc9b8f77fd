/*
 * Base class for view models shown inside a data-source tab. It binds one data source and one
 * view-state bundle at construction and hands that same bundle to the subclass on every resume and
 * suspend, so state saved on suspend can be restored later. Navigation is accepted only toward
 * other tab sub-content view models, and outside changes to the bundle are accepted only as
 * set-value commands.
 */
using System;
using System.Threading.Tasks;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.ViewModel.ViewState;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent;

#region TabSubContentViewModel

internal abstract class TabSubContentViewModel : BaseViewModel,
    INavigationState,
    IViewStateSavingViewModel
{
    /// <summary>
    /// Never replaced after construction; suspend writes into it and resume reads from it.
    /// </summary>
    protected readonly Bundle _savedInstance;

    protected abstract Task OnResumeAsync(IReadOnlyBundle savedInstance);

    protected abstract Task OnSuspendAsync(Bundle saveInstance);

    public abstract SubContentNavigationStateEnum NavigationState { get; }

    /// <summary>
    /// Both the bundle and the data source are required; a null for either throws
    /// ArgumentNullException, and the logger is taken from the data source.
    /// </summary>
    protected TabSubContentViewModel(AbstractDataSourceInfo tabSourceInfo, Bundle savedInstanceBundle,
        INavigationController navigationController, IBusyController busyController) :
        base(
            dialogController: SimpleIoc.Default.GetInstance<IDialogController>(),
            navigationController: navigationController,
            busyController: busyController
        )
    {
        _savedInstance = savedInstanceBundle ?? throw new ArgumentNullException(nameof(savedInstanceBundle),
            "Did not provide a bundle for the views to save and restore their states!");

        TabSourceInfo = tabSourceInfo ?? throw new ArgumentNullException(nameof(tabSourceInfo),
            "Tab sub-content view model instances require a data source to be assigned!");

        Logger = tabSourceInfo.GetLogger();
    }

    #region INavigationState

    /// <summary>
    /// The cast gives the subclass read-only access during restore; the instance is the same one
    /// that receives writes on suspend.
    /// </summary>
    public override Task OnResumeAsync()
    {
        // Call OnResume, which needs a saved instance!
        return OnResumeAsync((IReadOnlyBundle)_savedInstance);
    }

    public override Task OnSuspendAsync()
    {
        // Call OnSuspend, which needs a saved instance, too
        return OnSuspendAsync(_savedInstance);
    }

    #endregion

    #region INavigationState Implementation

    public virtual Task<bool> HandleNavigateAsync(INavigationState destination)
    {
        // A null destination also fails this check, so it is logged and rejected.
        if (destination is not TabSubContentViewModel)
        {
            // Not an instance of the same type - log the operation and reject the navigation to this target...
            Logger.Error(
                $"[{GetType().Name}.{nameof(HandleNavigateAsync)}] Tried to navigate to a target ({destination?.GetType().Name}) " +
                $"which does not inherit from {nameof(TabSubContentViewModel)}. Navigation request denied.");
            return Task.FromResult(false);
        }
        else if (Equals(destination))
        {
            // Navigating to the same instance is only warned about and still returns true.
            Logger.Warn(
                $"[{GetType().Name}.{nameof(HandleNavigateAsync)}] Navigation to the same state again.");
        }

        return Task.FromResult(true);
    }

    public AbstractDataSourceInfo TabSourceInfo { get; }

    #endregion

    #region IViewStateSavingViewModel

    public IBundle ViewStateBundle
    {
        get => _savedInstance;
        set
        {
            // Null is ignored; a SetBundleValueCommand is executed against the existing bundle,
            // and any other value is logged and discarded, so the bundle instance never changes.
            if (value == null)
                return;

            // Only support commands for this, and we care only for the Set command
            if (value is SetBundleValueCommand setCmd)
            {
                if (!setCmd.Execute(_savedInstance))
                {
                    Logger.Warn("Failed to apply SetBundleValueCommand to view state bundle.");
                }
            }
            else
            {
                Logger.Error("Attempted to replace the view state bundle!");
            }
        }
    }

    /// <summary>
    /// Returns the live bundle, not a copy.
    /// </summary>
    public IReadOnlyBundle GetRestoreBundle()
    {
        return _savedInstance;
    }

    #endregion
}

#endregion

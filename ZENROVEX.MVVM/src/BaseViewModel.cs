using System;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;

namespace ZENROVEX.MVVM
{
    /// <summary>
    /// Base of every view model: holds the dialog, navigation and busy controllers, takes part in
    /// the resume/suspend lifecycle and serves as the error handler of its commands.
    /// </summary>
    public abstract class BaseViewModel : ViewModelBase, IErrorHandler
    {
        /// <summary>
        /// Takes the controllers registered in <see cref="SimpleIoc.Default"/>.
        /// </summary>
        protected BaseViewModel()
            : this(SimpleIoc.Default.GetInstance<IDialogController>(),
                SimpleIoc.Default.GetInstance<INavigationController>(),
                SimpleIoc.Default.GetInstance<IBusyController>())
        {
        }

        protected BaseViewModel(IDialogController dialogController, INavigationController navigationController, IBusyController busyController)
        {
            DialogController = dialogController;
            NavigationController = navigationController;
            BusyController = busyController;
        }

        public IDialogController DialogController { get; }

        public INavigationController NavigationController { get; }

        public IBusyController BusyController { get; }

        /// <summary>
        /// Called when the view model becomes visible (navigated to, dialog shown).
        /// </summary>
        public virtual Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when the view model is left (navigated away from, dialog closed).
        /// </summary>
        public virtual Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Shows the exception through the dialog controller.
        /// </summary>
        public virtual Task HandleErrorAsync(Exception ex)
        {
            return DialogController.ShowExceptionAsync(ex);
        }
    }
}

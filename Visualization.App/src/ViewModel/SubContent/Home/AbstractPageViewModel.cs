using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.DataSources.Info;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.Home;

/// <summary>
/// Represents a page that can appear in the home page view area:
/// <list type="bullet">
/// <item><see cref="MainPageViewModel"/></item>
/// <item><see cref="SchemaPageViewModel"/></item>
/// </list>
/// </summary>
internal abstract class AbstractPageViewModel : BaseViewModel
{
	/// <summary>
	/// Occurs when the edit state changes.
	/// </summary>
	public abstract event Action OnEditStateChanged;

	/// <summary>
	/// Gets the identifier of this page.
	/// </summary>
	public abstract string PageId { get; }

	/// <summary>
	/// Gets the type of this page.
	/// </summary>
	public abstract PageType PageType { get; }

	/// <summary>
	/// Gets the saved instance state this page was created with, if any.
	/// </summary>
	public Bundle? SavedInstance { get; }

	private string _backingFieldPageName = string.Empty;

	/// <summary>
	/// Gets the name of the page.
	/// </summary>
	public string PageName
	{
		get => _backingFieldPageName;
		protected set
		{
			// The comparison happens before null is replaced by an empty string, so setting null
			// when the name is already empty still raises both change notifications.
			if (_backingFieldPageName == value)
			{
				return;
			}
			// A null value is stored as an empty string, so the getter never returns null.
			_backingFieldPageName = value ?? string.Empty;
			RaisePropertyChanged();
			// The event fires after PropertyChanged, so handlers can already read the new
			// PageName.
			OnPageNameChanged?.Invoke();
		}
	}

	/// <summary>
	/// Occurs when the page name changes.
	/// </summary>
	public event Action? OnPageNameChanged;

	public bool IsSchemaPage => PageType == PageType.SchemaPage;

	/// <summary>
	/// Raises both PropertyChanged and OnDoSuppressNavigationChanged, and only when the value
	/// actually changes.
	/// </summary>
	private bool _backingFieldDoSuppressPageNavigation;
	public event Action? OnDoSuppressNavigationChanged;
	public bool DoSuppressPageNavigation
	{
		get => _backingFieldDoSuppressPageNavigation;
		protected set
		{
			if (_backingFieldDoSuppressPageNavigation == value)
			{
				return;
			}
			_backingFieldDoSuppressPageNavigation = value;
			RaisePropertyChanged();
			OnDoSuppressNavigationChanged?.Invoke();
		}
	}

	/// <summary>
	/// This prevents SimpleIoc exceptions by declaring that 'IDialogController' is required to instantiate this ViewModel.
	/// </summary>
	protected AbstractPageViewModel(
		ZENROVEX.MVVM.Navigation.INavigationController navigationController,
		ZENROVEX.MVVM.Navigation.IBusyController busyController,
		Bundle? savedInstance)
		: base(
			  SimpleIoc.Default.GetInstance<ZENROVEX.MVVM.Navigation.IDialogController>(),
			  navigationController,
			  busyController)
	{
		// The saved state is only stored here; it is up to derived pages to restore from it.
		SavedInstance = savedInstance;
	}

	/// <summary>
	/// Gets a value indicating whether the page is in edit mode.
	/// </summary>
	public abstract bool IsInEditMode { get; protected set; }
}

using ZENROVEX.MVVM.Navigation;
using log4net;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Visualization.App.ViewModel
{
	public abstract class BaseViewModel : ZENROVEX.MVVM.BaseViewModel
	{
		protected ILog Logger { get; init; }

		protected BaseViewModel(ILog logger = null)
		{
			// A null logger falls back to the default, so Logger is never null after construction
			// through this path.
			Logger = logger ?? Logging.Logger.Default();
		}

		/// <summary>
		/// This constructor always uses the default logger. Only the other constructor accepts an
		/// injected one.
		/// </summary>
		protected BaseViewModel(IDialogController dialogController, INavigationController navigationController, IBusyController busyController) :
			base(dialogController, navigationController, busyController)
		{
			Logger = Logging.Logger.Default();
		}

		public override Task HandleErrorAsync(Exception ex)
		{
			// The error is logged before the base handling runs, so it is recorded even if the
			// base handler throws.
			Logger.Error($"[{GetType().Name}.{nameof(HandleErrorAsync)}] An exception occurred.", ex);

			return base.HandleErrorAsync(ex);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void LogOnResume(string additionalInfo = "")
		{
			// The tag always names OnResumeAsync, whatever method actually calls this.
			Logger.Debug($"[{GetType().Name}.{nameof(OnResumeAsync)}] {additionalInfo}");
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		protected void LogOnSuspend(string additionalInfo = "")
		{
			// The tag always names OnSuspendAsync, whatever method actually calls this.
			Logger.Debug($"[{GetType().Name}.{nameof(OnSuspendAsync)}] {additionalInfo}");
		}

		/// <summary>
		/// The property name is filled in by the compiler from the calling property, so call this
		/// from within the setter. The return value is false when the value is unchanged.
		/// </summary>
		protected bool SetBackingField<T>(ref T field, T value,
			[CallerMemberName] string propertyName = null)
		{
			// This uses the type's default equality. For reference types without value equality,
			// changing the same instance in place and setting it again raises nothing.
			if (EqualityComparer<T>.Default.Equals(field, value))
				return false;

			field = value;

			// The field is assigned first, so change handlers read the new value.
			RaisePropertyChanged(propertyName);

			// Returns true only when the value changed and a notification was raised, which lets
			// callers chain dependent updates.
			return true;
		}

		protected bool SetBackingField(ref byte field, byte value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref short field, short value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref ushort field, ushort value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref int field, int value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref uint field, uint value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref long field, long value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref ulong field, ulong value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref bool field, bool value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		/// <summary>
		/// The lifted operator treats null as equal to null, so null to null is a no-op, while null
		/// to false counts as a change.
		/// </summary>
		protected bool SetBackingField(ref bool? field, bool? value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		/// <summary>
		/// As with double, a NaN float compares unequal to itself, so assigning NaN twice still
		/// raises a notification.
		/// </summary>
		protected bool SetBackingField(ref float field, float value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		/// <summary>
		/// Double equality treats NaN as never equal to itself. Setting NaN over NaN therefore
		/// raises a notification on every call.
		/// </summary>
		protected bool SetBackingField(ref double field, double value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		/// <summary>
		/// String equality compares contents ordinally, so an equal string held in another instance
		/// raises no notification.
		/// </summary>
		protected bool SetBackingField(ref string field, string value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		protected bool SetBackingField(ref TimeSpan field, TimeSpan value,
			[CallerMemberName] string propertyName = null)
		{
			if (field == value)
				return false;

			field = value;

			RaisePropertyChanged(propertyName);

			return true;
		}

		#region [UI Thread Helpers] 
		/// <summary>
		/// Executes the given action on the Dispatcher Thread. This is the UI thread.
		/// </summary>
		/// <param name="action">The action to execute. Cannot be null.</param>
		/// <param name="priority">Optional. The Dispatcher Priority to use.</param>
		/// <exception cref="ArgumentNullException">If the action is null.</exception>
		/// <exception cref="Exception">If execution fails.</exception>
		protected void ExecuteOnUiThread(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (action == null)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThread)}] Passed null action as argument.");
				throw new ArgumentNullException(nameof(action), "Cannot execute a null action!");
			}

			try
			{
				// Work that is already on the UI thread runs inline, so priority only applies when
				// the call crosses threads. Invoke blocks the caller until the dispatcher has run
				// the delegate. If there is no current Application, the resulting exception is
				// logged and rethrown like any other failure.
				if (Application.Current.Dispatcher.CheckAccess())
					action();
				else
					Application.Current.Dispatcher.Invoke(action, priority);
			}
			catch (Exception ex)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThread)}] Execution on UI thread failed.", ex);
				// A bare throw keeps the original stack trace after logging, so callers still see
				// the exception that the delegate raised.
				throw;
			}
		}

		/// <summary>
		/// Executes the given function on the Dispatcher Thread. This is the UI thread.
		/// </summary>
		/// <typeparam name="T">The type of the return value.</typeparam>
		/// <param name="func">The function to execute. Cannot be null.</param>
		/// <param name="priority">Optional. The Dispatcher Priority to use.</param>
		/// <returns>The value the function returns when executed.</returns>
		/// <exception cref="ArgumentNullException">If the function is null.</exception>
		/// <exception cref="Exception">If execution fails.</exception>
		protected T ExecuteOnUiThread<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (func == null)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThread)}] Passed null function as argument.");
				throw new ArgumentNullException(nameof(func), "Cannot execute a null function!");
			}

			try
			{
				if (Application.Current.Dispatcher.CheckAccess())
					return func();
				else
					return Application.Current.Dispatcher.Invoke(func, priority);
			}
			catch (Exception ex)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThread)}] Execution on UI thread failed.", ex);
				throw;
			}
		}

		/// <summary>
		/// Executes the given action asynchronously on the Dispatcher Thread. This is the UI thread.
		/// </summary>
		/// <param name="action">The action to execute. Cannot be null.</param>
		/// <param name="priority">Optional. The Dispatcher Priority to use.</param>
		/// <returns>
		/// A task that encapsulates the entire asynchronous execution process.
		/// The task completes when the action has been executed.
		/// </returns>
		/// <exception cref="ArgumentNullException">If the action is null.</exception>
		/// <exception cref="Exception">If execution fails.</exception>
		protected async Task ExecuteOnUiThreadAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (action == null)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Passed null action as argument.");
				throw new ArgumentNullException(nameof(action), "Cannot execute a null action!");
			}

			try
			{
				// When already on the UI thread, the action runs synchronously before this method
				// returns its task. Because the method is async, any exception, including the
				// ArgumentNullException above, is stored in the returned task and only surfaces
				// when the caller awaits it.
				if (Application.Current.Dispatcher.CheckAccess())
					action();
				else
					await Application.Current.Dispatcher.InvokeAsync(action, priority);
			}
			catch (Exception ex)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Execution on UI thread failed.", ex);
				throw;
			}
		}

		/// <summary>
		/// Executes the given function asynchronously on the Dispatcher Thread. This is the UI thread.
		/// </summary>
		/// <typeparam name="T">The type of the value the function returns.</typeparam>
		/// <param name="func">The function to execute. Cannot be null.</param>
		/// <param name="priority">Optional. The Dispatcher Priority to use.</param>
		/// <returns>
		/// A task that encapsulates the entire asynchronous execution process.
		/// The task result is a value of type T produced by executing the function.
		/// </returns>
		/// <exception cref="ArgumentNullException">If the function is null.</exception>
		/// <exception cref="Exception">If execution fails.</exception>
		protected async Task<T> ExecuteOnUiThreadAsync<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (func == null)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Passed null function as argument.");
				throw new ArgumentNullException(nameof(func), "Cannot execute a null function!");
			}

			try
			{
				// As with the action overload, this runs inline on the UI thread. Its result or
				// exception reaches the caller through the task, not at the call itself.
				if (Application.Current.Dispatcher.CheckAccess())
					return func();
				else
					return await Application.Current.Dispatcher.InvokeAsync(func, priority);
			}
			catch (Exception ex)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Execution on UI thread failed.", ex);
				throw;
			}
		} 

		/// <summary>
		/// Executes the given asynchronous function on the Dispatcher Thread and waits for the task it
		/// returns. Without this overload an async lambda binds to <see cref="ExecuteOnUiThreadAsync{T}"/>
		/// with T = Task, whose task completes before the lambda's own work has finished.
		/// </summary>
		/// <param name="func">The function to execute. Cannot be null.</param>
		/// <param name="priority">Optional. The Dispatcher Priority to use.</param>
		/// <exception cref="ArgumentNullException">If the function is null.</exception>
		/// <exception cref="Exception">If execution fails.</exception>
		protected async Task ExecuteOnUiThreadAsync(Func<Task> func, DispatcherPriority priority = DispatcherPriority.Normal)
		{
			if (func == null)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Passed null function as argument.");
				throw new ArgumentNullException(nameof(func), "Cannot execute a null function!");
			}

			try
			{
				if (Application.Current.Dispatcher.CheckAccess())
					await func();
				else
					await await Application.Current.Dispatcher.InvokeAsync(func, priority);
			}
			catch (Exception ex)
			{
				Logger.Error($"[{GetType().Name}.{nameof(ExecuteOnUiThreadAsync)}] Execution on UI thread failed.", ex);
				throw;
			}
		}
		#endregion
	}
}

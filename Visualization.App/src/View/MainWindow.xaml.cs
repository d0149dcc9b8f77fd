/*
 * Hosts the main window. It keeps the view model passed in as its DataContext and turns the first
 * close request into a shutdown navigation, exiting the process after the real close. It also
 * swallows hit-test messages whose lParam does not fit 32 bits, forwards preview mouse and key
 * input to subscribers, and imports dropped files one at a time. App builds it with the
 * MainViewModel and registers it in SimpleIoc as IWindowInputEventSource.
 */
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Logging;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Visualization.App.View.Helper;
using Visualization.App.View.Helper.DragDrop;
using Visualization.App.ViewModel;
using Visualization.App.Utils;
using static Logging.Logger;

namespace Visualization.App.View
{
    /// <summary>
    /// This is the implementation of the window view interface. There should only be references
    /// to controls in the designer.
    /// </summary>
    public partial class MainWindow : IWindowInputEventSource, IFileDragDropTarget
    {
        public MainWindow(object dataContext)
        {
            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against the given view
            // model; closing and file drop read it back later.
            DataContext = dataContext;

            SetupWindowInputEventSource();
        }

        #region Window Event Handlers

        private void MainWindow_OnClosing(object sender, CancelEventArgs e)
        {
            INavigationController navigationController = SimpleIoc.Default.GetInstance<INavigationController>();

            Default().Debug($"[{nameof(MainWindow)}.{nameof(MainWindow_OnClosing)}] IsShuttingDown={navigationController.IsShuttingDown}");

            // A user close is cancelled and replaced by a shutdown navigation; only when the
            // controller reports IsShuttingDown does the window really close.
            if (!navigationController.IsShuttingDown)
            {
                e.Cancel = true;
                TaskUtilities.FireAndForgetSafeAsync(navigationController.NavigateAsync(new ShutdownNavigationState()));
            }
            else
            {
                // Disable global GC in destructor routines
                LiteDbMemoryHelper.Enable(false);

                // Cleanup dialog framework
                (DataContext as IDisposable)?.Dispose();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Default().Debug($"[{nameof(MainWindow)}.{nameof(OnClosed)}]");

            // The buffered log is flushed first because Environment.Exit ends the process right
            // away, using whatever Environment.ExitCode currently holds.
            Logger.FlushAndCloseBufferedFileAppender();

            Environment.Exit(Environment.ExitCode);
        }

        #region Kill Application when Window Drag Exceed Int32 Max

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The hook can only be attached here, because the HwndSource exists only once the
            // window handle has been created.
            base.OnSourceInitialized(e);
            (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(HookProc);
        }

        private const int WM_NCHITTEST = 0x0084;

        /// <summary>
        /// WndProc to catch overflows.
        /// </summary>
        public static IntPtr HookProc(IntPtr hwnd, int msg, IntPtr wParam,
          IntPtr lParam, ref bool handled)
        {
            // see https://docs.microsoft.com/en-us/windows/win32/winmsg/wm-nchittest

            if (msg == WM_NCHITTEST)
            {
                try
                {
                    // In a 64-bit process ToInt32 throws OverflowException when lParam does not
                    // fit in Int32; such messages are marked handled so WPF never processes them.
                    Int32 x = lParam.ToInt32();
                }
                catch (OverflowException)
                {
                    handled = true;
                }
            }

            // The return value only counts when handled is true; otherwise WPF goes on with its
            // own handling.
            return IntPtr.Zero;
        }

        #endregion

        #endregion

        #region IWindowInputEventSource

        /// <summary>
        /// Raised from the window's tunnelling preview events, so subscribers see input before any
        /// child control handles it.
        /// </summary>
        public event EventHandler<MouseButtonEventArgs> OnWindowPreviewMouseDown;
        public event EventHandler<KeyEventArgs> OnWindowPreviewKeyDown;

        private void SetupWindowInputEventSource()
        {
            PreviewKeyDown += OnPreviewKeyDown;
            PreviewMouseDown += OnPreviewMouseDown;
        }

        private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            OnWindowPreviewMouseDown?.Invoke(sender, e);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            OnWindowPreviewKeyDown?.Invoke(sender, e);
        }

        #endregion

        #region IFileDragDropTarget

        /// <summary>
        /// Files dropped on the window are imported one after another, each as the main view model opens a file.
        /// </summary>
        public void OnFileDrop(string[] filePaths)
        {
            // If the DataContext is not a MainViewModel, the drop is ignored.
            if (DataContext is MainViewModel mainViewModel)
            {
                TaskUtilities.FireAndForgetSafeAsync(ImportFilesAsync(mainViewModel, filePaths), mainViewModel);
            }
        }

        private static async Task ImportFilesAsync(MainViewModel mainViewModel, string[] filePaths)
        {
            foreach (string filePath in filePaths)
            {
                // Each import is awaited before the next starts, on the UI context; an empty array
                // does nothing.
                await mainViewModel.ImportFileAsync(filePath).ConfigureAwait(true);
            }
        }

        #endregion
    }
}

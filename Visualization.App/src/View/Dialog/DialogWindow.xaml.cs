/*
 * Hosts a dialog view model as the data context of a WPF window and sets the owner, startup
 * position and resize mode from the constructor arguments. When the view model is an
 * AbstractDialogViewModel, the window applies the window states it raises, tells it about the
 * first activation, and reads its size-change behavior to keep the window centered or anchored
 * while its rendered size changes. Closing is cancelled until SetDoAllowClose has been called. A
 * native message hook marks WM_NCHITTEST messages as handled when their lParam does not fit in 32
 * bits.
 */
using System.Windows;
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Interop;
using ZENROVEX.MVVM.Navigation;
namespace Visualization.App.View.Dialog
{
    /// <summary>
    /// Dialog window to show a dialog that can either have a user control as content, or no own content.
    /// </summary>
    public partial class DialogWindow : Window
    {
        public DialogWindow(IDialog dialogViewModel, Window? ownerWindow, bool doAllowMinimize)
        {
            // A null view model throws here, before any event subscription or window setup
            // happens.
            this.DataContext = dialogViewModel ?? throw new ArgumentNullException(nameof(dialogViewModel), $"You need to pass a dialog view model as data context!");

            if (dialogViewModel is AbstractDialogViewModel abstrDialogViewModel)
            {
                abstrDialogViewModel.OnWindowStateChanged += OnWindowStateChanged;
            }

            // Stored before Init subscribes to Activated, because OnWindowActivated reads it.
            _doRemoveOwnerAfterActivated = doAllowMinimize;
            Init(ownerWindow, doAllowMinimize);

            FixLayout(this);
            InitializeComponent();
        }

        private readonly bool _doRemoveOwnerAfterActivated;

        /// <summary>Forces the window to measure its content once its source is initialized.</summary>
        private static void FixLayout(Window window)
        {
            // The handler is declared as null first so the lambda can refer to itself and
            // unsubscribe after its single run.
            EventHandler? handler = null;
            handler = (sender, e) =>
            {
                // Force the window to measure its content
                window.InvalidateMeasure();
                window.SourceInitialized -= handler;
            };
            window.SourceInitialized += handler;
        }

        private void Init(Window? ownerWindow, bool doAllowMinimize)
        {
            if (ownerWindow != null)
            {
                // Needed to keep the Dialog always on top of the MainWindow.
                Owner = ownerWindow;
            }

            // If we are the main window, we should display us in the center of the screen.
            // Otherwise we mean another window we should center ourselves above.
            WindowStartupLocation = ownerWindow == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

            // CanMinimize allows minimizing but not resizing; NoResize allows neither.
            ResizeMode = doAllowMinimize ? ResizeMode.CanMinimize : ResizeMode.NoResize;

            Activated += OnWindowActivated;
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            // Unsubscribing at once means the owner removal and NotifyActivated happen only on the
            // first activation.
            Activated -= OnWindowActivated;

            if (_doRemoveOwnerAfterActivated)
            {
                // The owner is kept until the first activation so that CenterOwner can place the
                // window, and is then cleared so the dialog can be minimized.
                Owner = null; // For minimizing the window
            }

            if (DataContext is AbstractDialogViewModel abstractViewModel)
            {
                abstractViewModel.NotifyActivated();
            }
        }

        private void OnWindowStateChanged(WindowState windowState)
        {
            WindowState = windowState;
        }

        /// <summary>
        /// Starts false and can only be set to true; nothing resets it.
        /// </summary>
        public bool DoAllowClose { get; private set; }

        public void SetDoAllowClose() => DoAllowClose = true;

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is cancelled unless it has been allowed explicitly.
            if (!DoAllowClose)
            {
                // Without this, the user could close the dialog before the view model allows it.
                e.Cancel = true;
            }

            if(!e.Cancel && DataContext is AbstractDialogViewModel abstractDialogViewModel)
            {
                // Only a close that is not cancelled unsubscribes, so a dialog whose close was
                // refused still follows state requests from the view model.
                abstractDialogViewModel.OnWindowStateChanged -= OnWindowStateChanged;
            }

            // Runs even when the close is cancelled, so after any close attempt the first
            // activation no longer clears the owner or notifies the view model.
            Activated -= OnWindowActivated;
            base.OnClosing(e);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            try
            {
                // This default applies when the data context is not an AbstractDialogViewModel.
                var behavior = IWindowDialog.SizeChangeBehavior.VerticalCenter | IWindowDialog.SizeChangeBehavior.HorizontalCenter;

                if (DataContext is AbstractDialogViewModel vm)
                {
                    behavior = vm.WindowSizeChangeBehavior;
                }

                if (sizeInfo.HeightChanged)
                {
                    if (behavior.HasFlag(IWindowDialog.SizeChangeBehavior.VerticalCenter))
                    {
                        // Height shrinks from 400 to 300: Top moves down by 50, so the vertical
                        // center stays where it was. Vertical centering wins if both vertical
                        // flags are set.
                        Top += ((sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2);
                    }
                    else if (behavior.HasFlag(IWindowDialog.SizeChangeBehavior.VerticalAnchorBottom))
                    {
                        // Shifting Top by the whole difference keeps the bottom edge fixed:
                        // growing from 300 to 400 moves Top up by 100.
                        Top += ((sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height));
                    }
                }

                if (sizeInfo.WidthChanged)
                {
                    if (behavior.HasFlag(IWindowDialog.SizeChangeBehavior.HorizontalCenter))
                    {
                        Left += ((sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2);
                    }
                    else if (behavior.HasFlag(IWindowDialog.SizeChangeBehavior.HorizontalAnchorLeft))
                    {
                        // Shifting Left by the whole difference keeps the right edge fixed:
                        // growing from 500 to 600 wide moves Left by -100.
                        Left += ((sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width));
                    }
                }
            }
            catch (Exception error)
            {
                // Any error while repositioning is logged and swallowed, so a resize never throws.
                Logging.Logger.Default().Error($"Failed to automatically reposition a window!", error);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(HookProc);
        }

        public static IntPtr HookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            //0x0084 = WM_NCHITTEST - Mouse Capture Test
            if (msg == WM_NCHITTEST)
            {
                try
                {
                    // ToInt32 throws OverflowException when lParam does not fit in 32 bits. Such
                    // messages are marked handled with result zero, and all other messages pass on
                    // to default handling.
                    lParam.ToInt32();
                }
                catch (OverflowException)
                {
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        const int WM_NCHITTEST = 0x0084;

    }
}

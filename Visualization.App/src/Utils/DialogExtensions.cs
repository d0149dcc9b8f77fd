using System;
using System.Windows;
using System.Windows.Interop;
using ZENROVEX.MVVM.Navigation;
using JetBrains.Annotations;
using Microsoft.Win32;

namespace Visualization.App.Utils
{
    internal static class DialogExtensions
    {
        /// <summary>
        /// Shows <paramref name="dialog"/> as application modal dialog with the specified <paramref name="ownerWindow"/>. 
        /// </summary>
        /// <param name="dialog">The dialog that should be shown.</param> 
        /// <param name="ownerWindow">The owner window; the main window is used if none is given.</param>
        /// <returns>Returns the <see cref="DialogResult"/>.</returns>
        [UsedImplicitly]
        public static DialogResult ShowDialogCentered(this FileDialog dialog, Window ownerWindow = null)
        {
            if(dialog == null)
            {
                return DialogResult.Cancel;
            }

            // With no owner and no main window, the dialog is shown without an owner.
            var owner = ownerWindow ?? System.Windows.Application.Current.MainWindow;
            var res = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);

            // A nullable result: true maps to OK, false to Back, and null to Cancel.
            return res switch
            {
                true => DialogResult.OK,
                false => DialogResult.Back,
                _ => DialogResult.Cancel
            };
        }

        /// <summary>
        /// Shows <paramref name="dialog"/> as application modal dialog with the specified <paramref name="ownerWindow"/>.
        /// </summary>
        /// <remarks>Usage of Windows Forms dialogs should be avoided. At the moment there is no public Win32 alternative yet.</remarks>
        /// <param name="dialog">The dialog that should be shown.</param>
        /// <param name="ownerWindow">The owner window; the main window is used if none is given.</param>
        /// <returns>Returns the <see cref="DialogResult"/>.</returns>
        [UsedImplicitly]
        [Obsolete("Usage of Windows Forms dialogs should be avoided. At the moment there is no public Win32 alternative yet.")]
        public static DialogResult ShowDialogCentered([NotNull] this System.Windows.Forms.FolderBrowserDialog dialog, Window ownerWindow = null)
        {
            if(dialog == null)
            {
                return DialogResult.Cancel;
            }
            var owner = ownerWindow ?? System.Windows.Application.Current.MainWindow;
            // WinForms needs an IWin32Window, so the WPF window's handle is wrapped.
            var res = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(new WindowWrapper(owner));

            // Affirmative results (OK, Retry, Yes) map to OK, and Ignore and No map to Back.
            // Everything else maps to Cancel.
            return res switch
            {
                System.Windows.Forms.DialogResult.None => DialogResult.Cancel,
                System.Windows.Forms.DialogResult.OK => DialogResult.OK,
                System.Windows.Forms.DialogResult.Cancel => DialogResult.Cancel,
                System.Windows.Forms.DialogResult.Abort => DialogResult.Cancel,
                System.Windows.Forms.DialogResult.Retry => DialogResult.OK,
                System.Windows.Forms.DialogResult.Ignore => DialogResult.Back,
                System.Windows.Forms.DialogResult.Yes => DialogResult.OK,
                System.Windows.Forms.DialogResult.No => DialogResult.Back,
                _ => DialogResult.Cancel
            };
        }

        private class WindowWrapper : System.Windows.Forms.IWin32Window
        {
            public WindowWrapper(Window window)
            {
                // The handle is zero if the window's HWND has not been created yet.
                Handle = new WindowInteropHelper(window).Handle;
            }

            public IntPtr Handle { get; }
        }
    }
}

/*
 * Declares Windows interop for window regions and the taskbar button. Window.SetWindowRgn is a
 * source-generated P/Invoke into user32 that records the last Win32 error. Taskbar mirrors the
 * native ITaskbarList4 COM interface along with the struct and enums its methods take. Get checks
 * the OS, creates the COM object, casts it to the interface and calls HrInit before handing it
 * out. When the OS is too old or creation throws, Get returns null, so callers must check for
 * null.
 */
using System;
using System.Runtime.InteropServices;

using log4net;
using Logging;

namespace Visualization.App.View.Helper;

internal static partial class Win32
{
    internal static partial class Window
    {
        //https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-setwindowrgn
        [LibraryImport("user32.dll", SetLastError = true)]
        internal static partial int SetWindowRgn(
            IntPtr hWnd,
            IntPtr hRgn,
            [MarshalAs(UnmanagedType.Bool)] bool bRedraw);
    }

    internal static partial class Taskbar
    {
        /// <summary>
        /// Sequential layout keeps the fields in native order. CharSet.Auto makes Tip UTF-16 on
        /// Windows NT, and ByValTStr stores it inline as a fixed-size character array rather than a
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct ThumbButton
        {
            internal const int Clicked = 0x00001800;

            /// <summary>
            /// Mask and Flags are marshalled as 4-byte unsigned values; Mask says which of the
            /// other fields the native side reads.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)] internal ThumbButtonMask Mask;

            internal uint Id;

            internal uint Bitmap;

            internal IntPtr Icon;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 0x104)]
            internal string Tip;

            [MarshalAs(UnmanagedType.U4)] internal ThumbButtonOptions Flags;
        };

        /// <summary>
        /// Each value is its own bit, so values can be combined with |; for example, Icon | Tooltip
        /// gives 0x6.
        /// </summary>
        internal enum ThumbButtonMask
        {
            Bitmap = 0x00000001,
            Icon = 0x00000002,
            Tooltip = 0x00000004,
            THB_FLAGS = 0x00000008
        }

        /// <summary>
        /// Enabled is zero, so it just means no other bit is set; for example, Disabled | Hidden
        /// gives 0x9.
        /// </summary>
        [Flags]
        internal enum ThumbButtonOptions
        {
            Enabled = 0x00000000,

            Disabled = 0x00000001,

            DismissOnClick = 0x00000002,

            NoBackground = 0x00000004,

            Hidden = 0x00000008,

            NonInteractive = 0x00000010
        }

        /// <summary>
        /// Backed by uint so that values with the high bit set fit. Methods marked PreserveSig
        /// return these codes instead of throwing, and only S_OK is zero.
        /// </summary>
        internal enum HResult : uint
        {
            S_OK = 0x00000000,
            E_ABORT = 0x80004004,
            E_ACCESSDENIED = 0x80070005,
            E_FAIL = 0x80004005,
            E_HANDLE = 0x80070006,
            E_INVALIDARG = 0x80070057,
            E_NOINTERFACE = 0x80004002,
            E_NOTIMPL = 0x80004001,
            E_OUTOFMEMORY = 0x8007000E,
            E_POINTER = 0x80004003,
            E_UNEXPECTED = 0x8000FFFF
        }
        public enum TaskbarProgressBarStatus
        {
            NoProgress = 0x00,
            Indeterminate = 0x01,
            Normal = 0x02,
            Error = 0x04,
            Paused = 0x08
        }

        internal enum SetTabPropertiesOption
        {
            None = 0x00000000,      
            UseAppThumbnailAlways = 0x00000001,  
            UseAppThumbnailWhenActive = 0x00000002,
            UseAppPeekAlways = 0x00000004,    
            UseAppPeekWhenActive = 0x00000008
        }

        //See Shobjidl.h
        [ComImport]
        [Guid("c43dc798-95d1-4bea-9030-bb99e2983a1a")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface ITaskbarList4
        {
            /// <summary>
            /// Members must stay in the native vtable order, because an IUnknown-based interface is
            /// called by slot position; reordering or removing one shifts every later call. HrInit
            /// must run before any other call, and Get does this.
            /// </summary>
            [PreserveSig]
            void HrInit();

            [PreserveSig]
            HResult AddTab(IntPtr hwnd);

            [PreserveSig]
            HResult DeleteTab(IntPtr hwnd);

            [PreserveSig]
            HResult ActivateTab(IntPtr hwnd);

            [PreserveSig]
            HResult SetActiveAlt(IntPtr hwnd);

            [PreserveSig]
            HResult MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fFullscreen);

            /// <summary>
            /// The bar shows ullCompleted over ullTotal; for example, 50 of 200 fills a quarter.
            /// </summary>
            [PreserveSig]
            HResult SetProgressValue(IntPtr hwnd, ulong ullCompleted, ulong ullTotal);

            [PreserveSig]
            HResult SetProgressState(IntPtr hwnd, TaskbarProgressBarStatus tbpFlags);

            [PreserveSig]
            HResult RegisterTab(IntPtr hwndTab, IntPtr hwndMDI);

            [PreserveSig]
            HResult UnregisterTab(IntPtr hwndTab);

            [PreserveSig]
            HResult SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);

            [PreserveSig]
            HResult SetTabActive(IntPtr hwndTab, IntPtr hwndInsertBefore, uint dwReserved);

            [PreserveSig]
            HResult ThumbBarAddButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] ThumbButton[] pButtons);

            [PreserveSig]
            HResult ThumbBarUpdateButtons(IntPtr hwnd, uint cButtons, [MarshalAs(UnmanagedType.LPArray)] ThumbButton[] pButtons);

            [PreserveSig]
            HResult ThumbBarSetImageList(IntPtr hwnd, IntPtr himl);

            [PreserveSig]
            HResult SetOverlayIcon(IntPtr hwnd, IntPtr hIcon, [MarshalAs(UnmanagedType.LPWStr)] string pszDescription);

            [PreserveSig]
            HResult SetThumbnailTooltip(IntPtr hwnd, [MarshalAs(UnmanagedType.LPWStr)] string pszTip);

            [PreserveSig]
            HResult SetThumbnailClip(IntPtr hwnd, IntPtr prcClip);

            HResult SetTabProperties(IntPtr hwndTab, SetTabPropertiesOption stpFlags);
        }

        // https://learn.microsoft.com/en-us/windows/win32/api/shobjidl_core/nn-shobjidl_core-itaskbarlist4
        // https://stackoverflow.com/questions/572914/taskbar-item-progress-indicator
        internal static bool IsSupported()
        {
            // Non-NT platforms fail first. The version check uses CompareTo against 6.1, so 6.0
            // gives -1 and fails, while 10.0 gives 1 and passes.
            var os = Environment.OSVersion;
            return os.Platform == PlatformID.Win32NT && os.Version.CompareTo(new Version(6, 1)) >= 0;
        }

        internal static ITaskbarList4 Get()
        {
            try
            {
                if (!IsSupported())
                {
                    Logger.Default().Warn($"[{nameof(Win32)}.{nameof(Taskbar)}.{nameof(Taskbar.Get)}] Not supported. Platform={Environment.OSVersion.Platform}, Version: {Environment.OSVersion.Version}");
                    // default! returns null even though the return type is not nullable.
                    return default!;
                }

                var taskbar = (ITaskbarList4)new CTaskbarList();
                taskbar.HrInit();
                return taskbar;
            }
            catch(Exception e)
            {
                Logger.Default().Error($"[{nameof(Win32)}.{nameof(Taskbar)}.{nameof(Taskbar.Get)}] {e.Message}");
            }

            // Reached only after an exception, which is logged by message alone.
            return default!;
        }
    }
}

using System.Runtime.InteropServices;

namespace Visualization.App.View.Helper
{
    /// <summary>
    /// The shell's TaskbarList COM class (CLSID_TaskbarList, Shobjidl.h). Creating it with new
    /// makes the runtime call CoCreateInstance; the object is then cast to
    /// <see cref="Win32.Taskbar.ITaskbarList4"/>.
    /// </summary>
    [ComImport]
    [Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    [ClassInterface(ClassInterfaceType.None)]
    internal class CTaskbarList
    {
    }
}

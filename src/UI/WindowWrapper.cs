using System;
using System.Windows.Forms;

namespace OneNoteSearch.UI
{
    // Wraps a raw window handle so it can serve as the owner of standard WinForms dialogs.
    internal sealed class WindowWrapper : IWin32Window
    {
        /// <summary>
        /// The handle is stored as given. Nothing checks that it is a live window.
        /// </summary>
        public WindowWrapper(IntPtr handle) { Handle = handle; }
        public IntPtr Handle { get; private set; }
    }
}

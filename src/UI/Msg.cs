using System.Windows.Forms;

namespace OneNoteSearch.UI
{
    internal static class Msg
    {
        /// <summary>
        /// Owned by the newest visible window of the calling thread, such as the TopMost settings
        /// dialog, so the box is not hidden behind it; else by UiThread.Anchor.
        /// </summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            IWin32Window owner = UiThread.Anchor;
            for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                var form = Application.OpenForms[i];
                if (form.Visible && !form.InvokeRequired) { owner = form; break; }
            }
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}

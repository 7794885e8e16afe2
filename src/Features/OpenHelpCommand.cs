/*
 * Opens the help dialog modally over UiThread.Anchor. Any failure to build or show it is logged
 * and reported in a localized error box, whose {0} receives the exception message.
 */
using System;
using System.Windows.Forms;
using OneNoteSearch.Localization;
using OneNoteSearch.Logging;
using OneNoteSearch.UI;

namespace OneNoteSearch.Features
{
    internal static class OpenHelpCommand
    {
        public static void Execute()
        {
            try
            {
                using (var dlg = new HelpWindow())
                    dlg.ShowDialog(UiThread.Anchor);
            }
            catch (Exception ex)
            {
                Logger.Error("OpenHelpCommand failed", ex);
                Msg.Show(Loc.S("Help.OpenFailed", ex.Message),
                    Loc.S("Help.Title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

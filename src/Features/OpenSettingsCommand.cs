/*
 * Shows the settings dialog modally, owned by the UI thread's anchor window, disposes it
 * afterwards and logs any exception instead of propagating it.
 */
using OneNoteSearch.UI;
using OneNoteSearch.Logging;
using System;

namespace OneNoteSearch.Features
{
    internal static class OpenSettingsCommand
    {
        public static void Execute()
        {
            try
            {
                using (var dialog = new SettingsDialog())
                {
                    dialog.ShowDialog(UiThread.Anchor);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OpenSettingsCommand failed", ex);
            }
        }
    }
}

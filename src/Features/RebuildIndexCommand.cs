/*
 * Asks the user to confirm a full reindex, then calls Indexer.RebuildAll and reports that the
 * rebuild started; any exception is logged rather than thrown to the caller.
 */
using OneNoteSearch.Localization;
using OneNoteSearch.Search;
using OneNoteSearch.UI;
using OneNoteSearch.Logging;
using System;
using System.Windows.Forms;

namespace OneNoteSearch.Features
{
    internal static class RebuildIndexCommand
    {
        public static void Execute()
        {
            try
            {
                if (Msg.Show(Loc.S("Rebuild.Confirm"), Loc.S("Settings.Title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    // Any answer other than Yes, including closing the box, cancels without
                    // touching the index.
                    return;
                }
                Indexer.Instance.RebuildAll();
                Msg.Show(Loc.S("Rebuild.Started"), Loc.S("Settings.Title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.Error("RebuildIndexCommand failed", ex);
            }
        }
    }
}

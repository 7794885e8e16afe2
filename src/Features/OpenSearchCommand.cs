/*
 * Shows the search window, logging instead of rethrowing any exception it raises.
 */
using System;
using OneNoteSearch.Logging;
using OneNoteSearch.UI;

namespace OneNoteSearch.Features
{
    internal static class OpenSearchCommand
    {
        public static void Execute()
        {
            try { SearchWindow.ShowSearch(); }
            catch (Exception ex) { Logger.Error("OpenSearchCommand failed", ex); }
        }
    }
}

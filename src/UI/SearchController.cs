using System;
using System.Threading;
using System.Threading.Tasks;
using OneNoteSearch.Logging;
using OneNoteSearch.OneNote;
using OneNoteSearch.Search;

namespace OneNoteSearch.UI
{
    internal static class SearchController
    {
        private static readonly ManualResetEventSlim NeverStop = new ManualResetEventSlim(false);

        /// <summary>
        /// Opens the result's page in the host. The call runs on the COM dispatcher and a pool
        /// thread waits for it, so the UI thread never blocks; failures are only logged.
        /// </summary>
        public static void NavigateResult(SearchResult result)
        {
            if (result == null || result.Page == null) return;
            string pageId = result.Page.PageId;
            Task.Run(() =>
            {
                try
                {
                    if (!ComDispatcher.Run(() => new OneNoteProvider().NavigateTo(pageId, null), NeverStop, 10000))
                        Logger.Warn("NavigateResult timed out: " + pageId);
                }
                catch (Exception ex) { Logger.Error("NavigateResult failed", ex); }
            });
        }
    }
}

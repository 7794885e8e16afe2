/*
 * Supplies hierarchy and page text, each call receiving a stop event.
 */
using System.Threading;

namespace OneNoteSearch.Search
{
    internal interface IIndexSource
    {
        string GetHierarchy(ManualResetEventSlim stop);
        string GetPage(string pageId, ManualResetEventSlim stop);
    }
}

/*
 * Enumerates the states the indexer uses, from Stopped through Paused.
 */
namespace OneNoteSearch.Search
{
    internal enum IndexerState
    {
        Stopped,
        Loading,
        Syncing,
        Crawling,
        Idle,
        Paused
    }
}

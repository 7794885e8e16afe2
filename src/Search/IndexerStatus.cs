/*
 * Mutable field bag holding an IndexerState, six integer counters, three flags, a DateTime, an
 * error text and a PageEntry array that starts empty instead of null.
 */
using System;
using OneNoteSearch.Logging;
using OneNoteSearch.OneNote;
using OneNoteSearch.Settings;

namespace OneNoteSearch.Search
{
    internal sealed class IndexerStatus
    {
        public IndexerState State;
        public int Done, Total, Pending, Failed, Stale, Truncated;
        public bool FullTextEnabled;
        public bool RecoveryPaused;
        public bool ReconnectRequired;
        public DateTime LastSyncUtc;
        public string LastError;
        public PageEntry[] Problems = new PageEntry[0];
    }
}

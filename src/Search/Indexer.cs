/*
 * Runs one background worker thread that loads the saved page list, then reads the notebook
 * hierarchy from an IIndexSource when asked or when AutoSync is due, merges it into a working
 * dictionary of PageEntry records keyed by page id, and fetches text for pages that need it.
 * Public methods only set request flags under _gate and signal _wake. The worker alone changes
 * _working, _source and _settings. After changes it publishes a new SearchIndex through Current
 * and IndexUpdated, and saves through Checkpoint when _dirty is set. Requests are ignored until
 * Start clears _stopping, and LastStop completes when the thread has exited.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using OneNoteSearch.Logging;
using OneNoteSearch.OneNote;
using OneNoteSearch.Settings;

namespace OneNoteSearch.Search {
    /// <summary>Sole owner of the OneNote COM session. All reads are serial and bounded.</summary>
    internal sealed class Indexer {
        /// <summary>
        /// Process-wide instance built with the OneNote source and the settings loader; the
        /// internal constructor lets other factories be supplied.
        /// </summary>
        private static readonly Indexer _instance = new Indexer(
            () => new OneNoteIndexSource(), SearchSettings.Load);

        /// <summary>
        /// _gate guards the three request flags and _lastStop; the worker copies and clears the
        /// flags under it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Requests and Stop set _wake to cut short the worker's one-second idle wait and the
        /// per-page crawl delay.
        /// </summary>
        private readonly ManualResetEventSlim _wake = new ManualResetEventSlim(false);
        /// <summary>
        /// _stop starts set while nothing runs, is reset by Start, and is handed to every source
        /// read.
        /// </summary>
        private readonly ManualResetEventSlim _stop = new ManualResetEventSlim(true);
        private readonly Func<IIndexSource> _sourceFactory;
        private readonly Func<SearchSettings> _loadSettings;
        private Task _lastStop = Task.CompletedTask;
        /// <summary>
        /// These fields are volatile so other threads see the latest reference without locking;
        /// each value is replaced whole.
        /// </summary>
        private volatile SearchIndex _current;
        private volatile IndexerStatus _status = new IndexerStatus { State = IndexerState.Stopped };
        /// <summary>
        /// Starts true so Request does nothing before Start.
        /// </summary>
        private volatile bool _stopping = true;
        private volatile bool _paused;
        private bool _refreshRequested, _reloadRequested, _retryRequested;
        private bool _recoveryPaused;
        private bool _reconnectRequired;
        private bool _dirty;
        /// <summary>
        /// Counts consecutive refreshes that saw a sharp drop in page count; see RefreshHierarchy.
        /// </summary>
        private int _suspiciousShrinkRepeats;
        private string _lastError;
        private DateTime _lastSyncUtc, _nextSyncUtc;
        private IIndexSource _source;
        private SearchSettings _settings;
        /// <summary>
        /// Null until ThreadMain has loaded the store; touched only by the worker thread.
        /// </summary>
        private Dictionary<string, PageEntry> _working;

        internal Indexer(Func<IIndexSource> sourceFactory, Func<SearchSettings> loadSettings) {
            _sourceFactory = sourceFactory; _loadSettings = loadSettings;
        }

        public static Indexer Instance { get { return _instance; } }
        public SearchIndex Current { get { return _current; } }
        public Task LastStop { get { lock (_gate) return _lastStop; } }
        public IndexerStatus Status { get { return _status; } }
        public event Action IndexUpdated;

        public void Start() {
            lock (_gate) {
                // While a previous thread is still running, Start returns without effect, so a
                // restart must wait for LastStop to complete.
                if (!_lastStop.IsCompleted) return;
                _stopping = false; _paused = false;
                _refreshRequested = _reloadRequested = _retryRequested = false;
                _stop.Reset(); _wake.Reset();
                // RunContinuationsAsynchronously keeps awaiters of LastStop from running on the
                // indexer thread inside its finally block.
                var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _lastStop = exited.Task;
                new Thread(() => ThreadMain(exited)) { IsBackground = true, Name = "OneNoteSearch.Indexer" }.Start();
            }
        }

        // A new connection to the host ends the wait for a reconnect.
        public void NotifyReconnected() { lock (_gate) _reconnectRequired = false; }

        public void RebuildAll() {
            Request(refresh: true, retry: true, reload: false);
        }

        // On-demand indexing: reload settings, refresh hierarchy and crawl
        // pending pages regardless of the AutoSync interval.
        public void RequestSync() {
            Request(refresh: false, retry: false, reload: true);
        }

        public void RetryFailed() {
            Request(refresh: true, retry: true, reload: false);
        }

        /// <summary>
        /// Flags are OR-ed, so several requests made before the worker wakes merge into one pass;
        /// for example, RequestSync then RetryFailed leaves refresh, retry and reload all true.
        /// </summary>
        private void Request(bool refresh, bool retry, bool reload) {
            lock (_gate) {
                if (_stopping) return;
                _refreshRequested |= refresh; _retryRequested |= retry; _reloadRequested |= reload;
                _wake.Set();
            }
        }

        /// <summary>
        /// Unpausing queues a refresh so work resumes at once instead of waiting for the AutoSync
        /// due time.
        /// </summary>
        public void SetPaused(bool paused) {
            _paused = paused;
            if (!paused) Request(refresh:true, retry:false, reload:false);
            _wake.Set();
        }

        /// <summary>
        /// Stop returns at once; await LastStop to know that the thread has saved and exited.
        /// </summary>
        public void Stop() {
            lock (_gate) { _stopping = true; _stop.Set(); _wake.Set(); }
        }

        private void ThreadMain(TaskCompletionSource<bool> exited) {
            try {
                // Settings and source are created on the worker thread, so the source is built and
                // used from that thread only.
                _settings = _loadSettings();
                _source = _sourceFactory();
                _reconnectRequired = false;
                // A leftover interrupted-read marker starts the indexer paused, with
                // RecoveryPaused reported, until SetPaused(false) is called.
                _recoveryPaused = File.Exists(OneNoteIndexSource.InterruptedReadPath);
                _paused = _recoveryPaused;
                _suspiciousShrinkRepeats = 0;
                _lastSyncUtc = DateTime.MinValue;
                _lastError = _recoveryPaused ? "Previous page read was interrupted; indexing paused." : null;
                _dirty = false; _working = null;
                PublishStatus(IndexerState.Loading);
                var loaded = IndexStore.Load();
                _working = new Dictionary<string, PageEntry>(StringComparer.Ordinal);
                if (loaded != null) foreach (var p in loaded) _working[p.PageId] = p;
                // Stopping during the load still runs the finally block, which checkpoints and
                // reports Stopped.
                if (_stopping) return;
                PublishSnapshot();
                // The first automatic sync comes 15 seconds after start.
                _nextSyncUtc = DateTime.UtcNow.AddSeconds(15);

                while (!_stopping) {
                    bool refresh, retry, reload;
                    // Flags are taken and _wake is reset in one locked step, so a request made
                    // after this point sets _wake again and is not lost.
                    lock (_gate) { refresh = _refreshRequested; retry = _retryRequested; reload = _reloadRequested;
                        _refreshRequested = false; _retryRequested = false; _reloadRequested = false; _wake.Reset(); }
                    // A reload always forces a refresh, so changed settings such as excluded
                    // notebooks apply in this same pass.
                    if (reload) { _settings = _loadSettings(); refresh = true; }
                    if (!_paused) _recoveryPaused = false;
                    var due = _settings.AutoSyncEnabled && DateTime.UtcNow >= _nextSyncUtc;
                    // Crawling runs only after a successful refresh. _nextSyncUtc advances even
                    // after a failed refresh, so a failing source is retried at the sync interval,
                    // not every second; with SyncIntervalMin 10 the next automatic pass is ten
                    // minutes later.
                    if (!_paused && !_reconnectRequired && (refresh || due)) {
                            if (RefreshHierarchy() && _settings.FullTextEnabled) CrawlPending(retry);
                        _nextSyncUtc = DateTime.UtcNow.AddMinutes(_settings.SyncIntervalMin);
                    }
                    Checkpoint();
                    PublishStatus(_paused || _reconnectRequired ? IndexerState.Paused : IndexerState.Idle);
                    // The wait is bounded to one second, so pause changes and due times are
                    // noticed within about a second even without a signal.
                    _wake.Wait(1000);
                }
            } catch (OperationCanceledException) when (_stopping) {
            } catch (Exception ex) {
                // Any other exception ends the thread, and its message stays in LastError of the
                // final Stopped status.
                _lastError = ex.Message; Logging.Logger.Error("Indexer failed", ex);
            } finally {
                // Runs on every exit path, cancellation included, so unsaved work is written.
                Checkpoint(); PublishStatus(IndexerState.Stopped);
                Logging.Logger.Info("Indexer exited"); exited.TrySetResult(true);
            }
        }

        private bool RefreshHierarchy() {
            PublishStatus(IndexerState.Syncing);
            try {
                var xml = _source.GetHierarchy(_stop);
                if (_stopping) return false;
                var root = System.Xml.Linq.XDocument.Parse(xml).Root;
                // The root must be Notebooks in the OneNote namespace; otherwise the error is
                // recorded and the current index is kept.
                if (root == null || root.Name != System.Xml.Linq.XName.Get("Notebooks", OneNote.HierarchyReader.OneNs))
                    throw new InvalidDataException("Incomplete notebook hierarchy.");
                var metas = OneNote.HierarchyReader.GetPages(xml);
                // An empty result while pages are known is treated as a bad read, not as every
                // page being deleted.
                if (metas.Count == 0 && _working.Count > 0)
                    throw new InvalidDataException("Empty hierarchy; keeping last usable index.");
                // With at least 200 known pages, a result under a tenth of them is rejected twice
                // and accepted on the third such refresh; for example, 1000 known and 50 returned
                // throws at counts 1 and 2, then passes at 3 and the counter resets.
                if (_working.Count >= 200 && metas.Count < _working.Count / 10 && ++_suspiciousShrinkRepeats < 3)
                    throw new InvalidDataException("Unexpected hierarchy shrink; refresh again to confirm.");
                _suspiciousShrinkRepeats = 0;
                // Pausing during the read discards the result and skips crawling.
                if (_stopping || _paused) return false;
                // The result is a new dictionary, so pages missing from the hierarchy or in
                // excluded notebooks drop out.
                _working = MergeHierarchy(_working, metas, _settings.ExcludedNotebookList);
                _lastSyncUtc = DateTime.UtcNow; _lastError = null; _dirty = true;
                PublishSnapshot(); Checkpoint();
                return true;
            } catch (OperationCanceledException) when (_stopping) { throw; }
            catch (Exception ex) {
                RecordError(ex); return false;
            }
        }

        /// <summary>
        /// Lets a crawl stop as soon as a new request arrives, so the main loop handles it next.
        /// </summary>
        private bool WorkRequested() { lock (_gate) return _reloadRequested || _refreshRequested || _retryRequested; }

        private void CrawlPending(bool retry) {
            // Newest pages come first, so recently edited pages become searchable soonest.
            var pending = _working.Values.Where(p => NeedsContent(p, _settings.MaxPageTextKb))
                .OrderByDescending(p => p.LastModified).ToList();
            int batch = 0, streak = 0;
            PublishStatus(IndexerState.Crawling);
            foreach (var page in pending) {
                if (_stopping || _paused || _reconnectRequired || WorkRequested()) break;
                // Without retry, pages still inside their back-off window are skipped; RebuildAll
                // and RetryFailed pass retry and ignore the window.
                if (!retry && page.RetryAfterUtc > DateTime.UtcNow) continue;
                try {
                    var xml = _source.GetPage(page.PageId, _stop);
                    if (_stopping) break;
                    DateTime fileModified; bool truncated;
                    var text = TextExtractor.ExtractContent(xml, page.PageId,
                        _settings.MaxPageTextKb, out fileModified, out truncated);
                    page.Text = text; page.IndexedModified = fileModified;
                    page.IndexedAtUtc = DateTime.UtcNow; page.TextLimitKb = _settings.MaxPageTextKb;
                    page.Truncated = truncated; page.LastError = null;
                    // If the read page is older than the hierarchy's modified time, a five-minute
                    // back-off is set; a current read clears the back-off.
                    page.RetryAfterUtc = fileModified >= page.LastModified ? DateTime.MinValue
                        : DateTime.UtcNow.AddMinutes(5); streak = 0;
                } catch (OperationCanceledException) when (_stopping) { break; }
                catch (Exception ex) {
                    page.LastError = ex.GetType().Name + ": " + ex.Message;
                    page.RetryAfterUtc = DateTime.UtcNow.AddMinutes(5);
                    RecordError(ex); streak++;
                }
                _dirty = true;
                // Every 50 pages the snapshot is republished and saved, which bounds the work lost
                // on a crash.
                if (++batch >= 50) { PublishSnapshot(); Checkpoint(); batch = 0; }
                // Status is refreshed every 10 pages; after the reset above, batch is 0, so this
                // also fires at each 50-page save.
                if (batch % 10 == 0) PublishStatus(IndexerState.Crawling);
                // Five failures in a row end the crawl; each success resets the streak.
                if (streak >= 5) { _lastError = "Five consecutive reads failed; indexing deferred to next refresh."; break; }
                // Waits at least 50 ms between reads, and a request or Stop cuts the wait short
                // through _wake.
                _wake.Wait(Math.Max(50, _settings.CrawlDelayMs));
            }
            // Publishes and saves the last partial batch.
            if (_dirty) { PublishSnapshot(); Checkpoint(); }
        }

        /// <summary>
        /// A page needs text when its content is not current, when it was truncated under a
        /// different size limit, or when its last read failed; for example, a page truncated at 256
        /// KB needs a new read after the limit changes to 512 KB.
        /// </summary>
        internal static bool NeedsContent(PageEntry page, int limitKb) {
            return !page.ContentCurrent
                || (page.Truncated && page.TextLimitKb != limitKb)
                || !string.IsNullOrEmpty(page.LastError);
        }

        private void RecordError(Exception ex) {
            _lastError = ex.GetType().Name + ": " + ex.Message;
            // HResult is reinterpreted as unsigned so it can be compared with the hex codes.
            var code = unchecked((uint)ex.HResult);
            // Timeouts and the listed RPC and COM disconnection codes set _reconnectRequired,
            // which blocks sync and crawling until NotifyReconnected clears it.
            if (ex is TimeoutException || (ex is COMException &&
                (code == 0x800706BAu      // RPC_S_SERVER_UNAVAILABLE
                    || code == 0x800706BEu // RPC_S_CALL_FAILED
                    || code == 0x800706BFu // RPC_S_CALL_FAILED_DNE
                    || code == 0x80010108u // RPC_E_DISCONNECTED
                    || code == 0x80010007u // RPC_E_SERVER_DIED
                    || code == 0x80010012u // RPC_E_SERVER_DIED_DNE
                    || code == 0x800401FDu))) // CO_E_OBJNOTCONNECTED
                _reconnectRequired = true;
            Logging.Logger.Error("Indexer read failed", ex);
        }

        /// <summary>Merge a fresh hierarchy into prior records: metadata refreshed,
        /// text retained (stale text still matchable), ids new/vanished tracked.</summary>
        internal static Dictionary<string, PageEntry> MergeHierarchy(
            IDictionary<string, PageEntry> previous, IEnumerable<PageMeta> metas,
            IEnumerable<string> excluded) {
            // Ordinal comparison, so a notebook name must match its excluded name exactly, case
            // included.
            var skip = new HashSet<string>(excluded, StringComparer.Ordinal);
            var next = new Dictionary<string, PageEntry>(StringComparer.Ordinal);
            foreach (var m in metas) {
                if (skip.Contains(m.Notebook)) continue;
                PageEntry prior; previous.TryGetValue(m.PageId, out prior);
                // Existing records are copied, so entries in previous are left unchanged.
                var entry = prior == null
                    ? new PageEntry { PageId = m.PageId } : prior.Copy();
                // A changed modified time clears the error and the back-off so the page is read
                // again; IndexedAtUtc is reset only when the indexed text is from a different
                // version.
                if (prior != null && prior.LastModified != m.LastModified) {
                    entry.LastError = null; entry.RetryAfterUtc = DateTime.MinValue;
                    if (prior.IndexedModified != m.LastModified) entry.IndexedAtUtc = DateTime.MinValue;
                }
                // Text is left as it was, so stale text stays searchable until the page is read
                // again.
                entry.Title = m.Title; entry.Notebook = m.Notebook;
                entry.SectionPath = m.SectionPath; entry.LastModified = m.LastModified;
                next[m.PageId] = entry;
            }
            return next;
        }

        private void Checkpoint() {
            // A failed save keeps _dirty set, so the next checkpoint tries again.
            if (!_dirty || _working == null) return;
            if (IndexStore.Save(_working.Values)) _dirty = false;
            else _lastError = "Index could not be saved; check log and disk space.";
        }

        private void PublishSnapshot() {
            // Builds from a copied list, so pages later added to or removed from _working do not
            // change the published index.
            _current = SearchIndex.Build(new List<PageEntry>(_working.Values));
            // Handler exceptions are logged and swallowed, so a subscriber cannot end the worker.
            try { var handler = IndexUpdated; if (handler != null) handler(); }
            catch (Exception ex) { Logging.Logger.Error("IndexUpdated handler failed", ex); }
        }

        private void PublishStatus(IndexerState state) {
            // Before the store loads, all counts are zero; 256 KB is the limit used while settings
            // are not yet loaded.
            var all = _working == null ? new PageEntry[0] : _working.Values.ToArray();
            var maxK = _settings == null ? 256 : _settings.MaxPageTextKb;
            // Problems holds at most 200 records, each copied, so readers get detached records.
            _status = new IndexerStatus {
                State = state, Total = all.Length,
                Done = all.Count(p => p.ContentCurrent && string.IsNullOrEmpty(p.LastError) && !p.Truncated),
                Pending = all.Count(p => NeedsContent(p, maxK)),
                Failed = all.Count(p => !string.IsNullOrEmpty(p.LastError)),
                Stale = all.Count(p => p.Text != null && !p.ContentCurrent),
                Truncated = all.Count(p => p.Truncated),
                LastSyncUtc = _lastSyncUtc,
                FullTextEnabled = _settings == null ? false : _settings.FullTextEnabled,
                RecoveryPaused = _recoveryPaused,
                ReconnectRequired = _reconnectRequired,
                LastError = _lastError,
                Problems = all.Where(p => !string.IsNullOrEmpty(p.LastError) || p.Truncated || !p.ContentCurrent)
                    .Take(200).Select(p => p.Copy()).ToArray(),
            };
        }
    }
}

/*
 * Reads either the hierarchy or one page's XML from OneNote through ComDispatcher, with a 30,000
 * ms limit per call. Each call creates a provider on the dispatcher, checks that the host process
 * is the one seen first, and stores the XML in a captured variable. A timeout sets a flag that
 * makes every later call on the same instance fail at once.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Office.Interop.OneNote;
using OneNoteSearch.OneNote;
using OneNoteSearch.UI;

namespace OneNoteSearch.Search {
    /// <summary>
    /// Production index source. Every call goes through the COM dispatcher and blocks up to 30s; a
    /// timeout suspends COM use until reconnect.
    /// </summary>
    internal sealed class OneNoteIndexSource : IIndexSource {
        /// <summary>
        /// Zero until the first successful lookup; after that, a different host pid fails the call,
        /// so the instance stays tied to one OneNote process.
        /// </summary>
        private int _hostPid;
        /// <summary>
        /// Set only on timeout and never cleared by any member of this class.
        /// </summary>
        private bool _unavailable;

        public string GetHierarchy(ManualResetEventSlim stop) => Execute(null, stop);
        public string GetPage(string pageId, ManualResetEventSlim stop) => Execute(pageId, stop);

        private string Execute(string pageId, ManualResetEventSlim stop) {
            if (_unavailable) {
                throw new TimeoutException("COM session suspended until reconnect.");
            }

            string xml = null;
            bool done = ComDispatcher.Run(() => {
                // Stop is checked before and after the host lookup, so a cancel skips the slower
                // XML read.
                if (stop.IsSet) throw new OperationCanceledException();
                OneNoteProvider p = new OneNoteProvider();
                int pid = p.GetHostProcessId();
                if (pid == 0 || (_hostPid != 0 && _hostPid != pid)) {
                    throw new InvalidOperationException("Connected OneNote window unavailable.");
                }
                _hostPid = pid;
                if (stop.IsSet) throw new OperationCanceledException();
                // A null page id selects the hierarchy read, starting from an empty id down to
                // page level.
                if (pageId == null) {
                    xml = p.GetHierarchyXml(string.Empty, HierarchyScope.hsPages);
                } else {
                    // Leaves a breadcrumb so a crash mid-call identifies its page; cleared in finally.
                    Directory.CreateDirectory(IndexStore.IndexDirectory);
                    File.WriteAllText(InterruptedReadPath, pageId);
                    try {
                        xml = p.GetPageXml(pageId);
                    } finally {
                        try { File.Delete(InterruptedReadPath); } catch { }
                    }
                }
            }, stop, 30000);

            // Cancellation is checked before the timeout result, so a stopped call throws
            // OperationCanceledException and does not suspend the session.
            if (stop.IsSet) throw new OperationCanceledException();
            if (!done) {
                _unavailable = true;
                throw new TimeoutException("OneNote read timed out; reconnect required.");
            }
            return xml;
        }

        /// <summary>
        /// Holds the id of the page being read; a leftover file names the page whose read never
        /// finished.
        /// </summary>
        internal static string InterruptedReadPath => Path.Combine(IndexStore.IndexDirectory, "content-read.inflight");
    }
}

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Extensibility;
using OneNoteHost;
using OneNoteSearch.AddIn;
using OneNoteSearch.Logging;
using OneNoteSearch.Search;
using OneNoteSearch.Settings;
using OneNoteSearch.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OneNoteSearch.Tests
{
    /// <summary>
    /// The add-in loaded as the stand-in host loads it, on the sample notebooks, with no host window.
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        public static readonly string Samples = FindSamples();

        public readonly Connect Connect = new Connect();
        public readonly FolderApplication Application;
        public volatile string ShownTitle;

        public HostSession(Action<SearchSettings> configure = null, bool keepCorpus = false)
        {
            // The previous session's teardown must finish before its index and log are deleted.
            Settle();
            IndexStore.IndexDirectoryOverride = null;
            if (!keepCorpus) IndexStore.Delete();
            // Deleted so that the "HotkeyRouter: registered" wait below can only match this
            // session's line.
            if (File.Exists(Logger.LogPath)) File.Delete(Logger.LogPath);
            var settings = SearchSettings.Load();
            settings.FullTextEnabled = true; settings.MaxPageTextKb = 4; settings.CrawlDelayMs = 0;
            settings.ExcludedNotebooks = ""; settings.Language = "en"; settings.Hotkey = "Ctrl+Alt+F";
            configure?.Invoke(settings);
            settings.Save();
            // The handle is a fixed 1 because there is no host window.
            Application = new FolderApplication(Samples, () => 1UL, (title, text) => ShownTitle = title);
            Array custom = new object[0];
            Connect.OnConnection(Application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            WaitFor(() => UiThread.Anchor != null && Indexer.Instance.Status.State == IndexerState.Idle && Log().Contains("HotkeyRouter: registered"));
        }

        public void Dispose()
        {
            Array custom = new object[0];
            Connect.OnBeginShutdown(ref custom);
            Connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Settle();
        }

        /// <summary>Rebuilds as the ribbon's Yes does and waits for the indexer to finish.</summary>
        public void Rebuild()
        {
            // Taken before RebuildAll: the idle state alone may still be the one from before the
            // rebuild starts.
            var requested = DateTime.UtcNow;
            Indexer.Instance.RebuildAll();
            WaitFor(() => Indexer.Instance.Status.State == IndexerState.Idle && Indexer.Instance.Status.LastSyncUtc >= requested);
        }

        public static T OnUi<T>(Func<T> work)
        {
            var done = new TaskCompletionSource<T>();
            // An exception from work is handed to the waiting thread; Result rethrows it inside an
            // AggregateException.
            UiThread.Post(() => { try { done.SetResult(work()); } catch (Exception ex) { done.SetException(ex); } });
            Assert.True(done.Task.Wait(10000), "UI thread did not run the work");
            return done.Task.Result;
        }

        public static void WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting");
                Thread.Sleep(25);
            }
        }

        public static string Log()
        {
            // A missing or locked log reads as empty, so WaitFor keeps polling.
            try { return File.ReadAllText(Logger.LogPath); } catch (IOException) { return ""; }
        }

        public static T Find<T>(Control root) where T : Control
        {
            // Depth-first search that returns the first match in Controls order.
            return root.Controls.Cast<Control>().Select(c => c as T ?? Find<T>(c)).FirstOrDefault(c => c != null);
        }

        private static void Settle()
        {
            // All three teardown tasks must end, or the next session would overlap the last one.
            Assert.True(Task.WaitAll(new[] { UiThread.LastShutdown, ComDispatcher.LastShutdown, Indexer.Instance.LastStop }, 15000), "Teardown did not finish");
        }

        private static string FindSamples()
        {
            var dir = Path.GetDirectoryName(typeof(HostSession).Assembly.Location);
            while (!Directory.Exists(Path.Combine(dir, "stubs", "Host", "notebooks"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs", "Host", "notebooks");
        }
    }
}

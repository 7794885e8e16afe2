using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using OneNoteSearch.OneNote;
using OneNoteSearch.Search;
using OneNoteSearch.Settings;
using Xunit;

namespace OneNoteSearch.Tests
{
    /// <summary>The rules background indexing rests on: corpus format, merge, backoff, guards.</summary>
    public class IndexerRulesTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own index directory, because xUnit builds a new class
        /// instance per test and IndexStore keeps its override in static state.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "onenotesearch-tests-" + Guid.NewGuid().ToString("N"));

        public IndexerRulesTests() { IndexStore.IndexDirectoryOverride = _directory; }

        public void Dispose()
        {
            // Clear the static override before deleting, so later tests do not write into a
            // directory that no longer exists.
            IndexStore.IndexDirectoryOverride = null;
            // An IOException is swallowed, so a file still held open leaves the directory behind
            // instead of failing the test.
            try { Directory.Delete(_directory, true); } catch (IOException) { }
        }

        [Fact]
        public void CorpusRoundTripsAndReadsTheOlderFormatAndDiscardsDamage()
        {
            var at = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
            // The first entry sets every field and has empty text; the second has null text. The
            // round trip must keep those two states apart.
            Assert.True(IndexStore.Save(new[]
            {
                new PageEntry { PageId = "1", Title = "T", Notebook = "N", SectionPath = "N/S", LastModified = at, Text = "", IndexedModified = at, IndexedAtUtc = at, RetryAfterUtc = at, LastError = "E", Truncated = true, TextLimitKb = 8 },
                new PageEntry { PageId = "2", Title = "U", LastModified = at },
            }));
            var loaded = IndexStore.Load();
            Assert.Equal("", loaded[0].Text);
            Assert.Null(loaded[1].Text);
            Assert.Equal(new object[] { at, at, "E", true, 8 }, new object[] { loaded[0].IndexedAtUtc, loaded[0].RetryAfterUtc, loaded[0].LastError, loaded[0].Truncated, loaded[0].TextLimitKb });

            // Older format: four strings, the modified ticks, a flag, then the text. Fields that
            // this format lacks load as defaults (MinValue, false).
            WriteCorpus("ONSIDX1", 1, bw => { foreach (var s in new[] { "7", "Old", "N", "N/S" }) bw.Write(s); bw.Write(at.Ticks); bw.Write(true); bw.Write("old text"); });
            var older = IndexStore.Load().Single();
            Assert.Equal(new object[] { "7", "old text", DateTime.MinValue, false }, new object[] { older.PageId, older.Text, older.IndexedAtUtc, older.Truncated });

            // A count of two million with no page data after it. Load returns null and deletes the
            // file, so the next start begins without it.
            WriteCorpus("ONSIDX2", 2000000, bw => { });
            Assert.Null(IndexStore.Load());
            Assert.False(IndexStore.CorpusFileExists);
            // A file that is not gzip gets the same treatment as one with a bad count.
            File.WriteAllText(Path.Combine(_directory, "corpus.bin"), "not gzip");
            Assert.Null(IndexStore.Load());
            Assert.False(IndexStore.CorpusFileExists);
        }

        [Fact]
        public void MergeDropsExcludedNotebooksAndClearsErrorsOfChangedPages()
        {
            var before = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var after = before.AddDays(1);
            var previous = new Dictionary<string, PageEntry>
            {
                ["changed"] = new PageEntry { PageId = "changed", LastModified = before, Text = "kept", IndexedModified = before, IndexedAtUtc = before, LastError = "E", RetryAfterUtc = after },
                ["same"] = new PageEntry { PageId = "same", LastModified = before, LastError = "E", RetryAfterUtc = after },
            };
            // Pages in the excluded notebook "Home" are dropped even though they changed.
            var merged = Indexer.MergeHierarchy(previous, new[]
            {
                new PageMeta { PageId = "changed", Title = "New title", Notebook = "Work", SectionPath = "Work/S", LastModified = after },
                new PageMeta { PageId = "same", Title = "Same", Notebook = "Work", LastModified = before },
                new PageMeta { PageId = "private", Title = "Diary", Notebook = "Home", LastModified = after },
            }, new[] { "Home" });
            Assert.Equal(new[] { "changed", "same" }, merged.Keys);
            var changed = merged["changed"];
            // A changed page takes the new title but keeps its old text. Its error, retry time and
            // IndexedAtUtc are cleared so it is read again.
            Assert.Equal(new object[] { "New title", "kept", null, DateTime.MinValue, DateTime.MinValue }, new object[] { changed.Title, changed.Text, changed.LastError, changed.RetryAfterUtc, changed.IndexedAtUtc });
            // A page whose LastModified did not change keeps its error and backoff.
            Assert.Equal("E", merged["same"].LastError);
            // Merge builds new entries; the previous dictionary's entries stay untouched.
            Assert.Equal("E", previous["changed"].LastError);

            // Text cut at a 4 KB limit is enough for that same limit, but a larger limit needs a
            // fresh read.
            var cut = new PageEntry { Text = "t", IndexedAtUtc = after, IndexedModified = after, LastModified = after, Truncated = true, TextLimitKb = 4 };
            Assert.False(Indexer.NeedsContent(cut, 4));
            Assert.True(Indexer.NeedsContent(cut, 8));
        }

        [Fact]
        public void FiveFailedReadsEndTheBatchAndBackOffFiveMinutes()
        {
            var source = new FakeSource(60) { FailPages = true };
            RunIndexer(source, indexer =>
            {
                indexer.RebuildAll();
                // Sixty pages that all fail: the batch stops after exactly five consecutive
                // failures, so only five reads happen.
                HostSession.WaitFor(() => indexer.Status.State == IndexerState.Idle && indexer.Status.Failed == 5);
                Assert.Equal(5, source.PageReads);
                Assert.StartsWith("Five consecutive reads failed", indexer.Status.LastError);
                // Each failed page backs off about five minutes. The lower bound allows for the
                // time between the failure and this check.
                Assert.All(indexer.Status.Problems.Where(p => p.LastError != null), p => Assert.InRange(p.RetryAfterUtc, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5)));
                source.FailPages = false;
                // RetryFailed ignores the backoff, and with reads working again all 60 pages get
                // indexed.
                indexer.RetryFailed();
                HostSession.WaitFor(() => indexer.Status.State == IndexerState.Idle && indexer.Status.Done == 60);
            });
        }

        [Fact]
        public void ReadTimeoutPausesUntilReconnect()
        {
            var source = new FakeSource(3) { Timeout = true };
            RunIndexer(source, indexer =>
            {
                indexer.RebuildAll();
                // A read timeout pauses the indexer and flags that a reconnect is needed.
                HostSession.WaitFor(() => indexer.Status.ReconnectRequired && indexer.Status.State == IndexerState.Paused);
                int reads = source.HierarchyReads;
                // While paused this way, a rebuild must not touch the host. The sleep gives the
                // worker time to read if it wrongly would.
                indexer.RebuildAll();
                Thread.Sleep(300);
                Assert.Equal(reads, source.HierarchyReads);
            });
        }

        [Fact]
        public void LeftoverInterruptedReadMarkerStartsPausedUntilResumed()
        {
            Directory.CreateDirectory(_directory);
            // A marker left by an interrupted page read makes the next start pause for recovery,
            // before any hierarchy read.
            File.WriteAllText(OneNoteIndexSource.InterruptedReadPath, "page");
            var source = new FakeSource(3);
            RunIndexer(source, indexer =>
            {
                HostSession.WaitFor(() => indexer.Status.State == IndexerState.Paused && indexer.Status.RecoveryPaused);
                indexer.RebuildAll();
                Thread.Sleep(300);
                Assert.Equal(0, source.HierarchyReads);
                // Only an explicit resume clears the recovery pause and lets indexing run.
                indexer.SetPaused(false);
                HostSession.WaitFor(() => indexer.Status.State == IndexerState.Idle && indexer.Status.Done == 3 && !indexer.Status.RecoveryPaused);
            });
        }

        [Fact]
        public void SuddenHierarchyShrinkIsRefusedTwiceThenAccepted()
        {
            var source = new FakeSource(250);
            RunIndexer(source, indexer =>
            {
                indexer.RebuildAll();
                HostSession.WaitFor(() => indexer.Status.State == IndexerState.Idle && indexer.Current.PageCount == 250);
                // A drop from 250 to 10 pages is refused on the first two reads and accepted on
                // the third. The reads count from 2 because the first build used read 1.
                source.Pages = 10;
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    indexer.RebuildAll();
                    HostSession.WaitFor(() => source.HierarchyReads == attempt + 1 && indexer.Status.State == IndexerState.Idle);
                    Assert.Equal(attempt < 3 ? 250 : 10, indexer.Current.PageCount);
                }
                // An empty hierarchy is refused and reported, and the last accepted 10 pages stay.
                source.Pages = 0;
                indexer.RebuildAll();
                HostSession.WaitFor(() => source.HierarchyReads == 5 && indexer.Status.State == IndexerState.Idle);
                Assert.Equal(10, indexer.Current.PageCount);
                Assert.Contains("Empty hierarchy", indexer.Status.LastError);
            }, fullText: false);
        }

        private void RunIndexer(FakeSource source, Action<Indexer> body, bool fullText = true)
        {
            var settings = SearchSettings.Defaults();
            // A crawl delay of zero keeps page reads from slowing the tests.
            settings.FullTextEnabled = fullText; settings.CrawlDelayMs = 0;
            var indexer = new Indexer(() => source, () => settings);
            indexer.Start();
            // Stop, then wait up to 10 s for the worker to exit, so it is gone before Dispose
            // deletes the directory.
            try { body(indexer); }
            finally { indexer.Stop(); Assert.True(indexer.LastStop.Wait(10000)); }
        }

        private void WriteCorpus(string magic, int count, Action<BinaryWriter> pages)
        {
            Directory.CreateDirectory(_directory);
            // Written gzip-compressed under the same name Load reads: the magic string, the count,
            // then the pages.
            using (var gz = new GZipStream(File.Create(Path.Combine(_directory, "corpus.bin")), CompressionLevel.Optimal))
            using (var bw = new BinaryWriter(gz)) { bw.Write(magic); bw.Write(count); pages(bw); }
        }

        /// <summary>A host of n pages in one section, all modified at the same time.</summary>
        private sealed class FakeSource : IIndexSource
        {
            private static readonly XNamespace One = HierarchyReader.OneNs;
            /// <summary>
            /// Volatile because the test thread changes these while the indexer thread reads them.
            /// </summary>
            public volatile int Pages;
            public volatile bool FailPages, Timeout;
            /// <summary>
            /// Incremented with Interlocked on the indexer thread and read by the test thread.
            /// </summary>
            public int HierarchyReads, PageReads;

            public FakeSource(int pages) { Pages = pages; }

            public string GetHierarchy(ManualResetEventSlim stop)
            {
                Interlocked.Increment(ref HierarchyReads);
                if (Timeout) throw new TimeoutException("OneNote read timed out; reconnect required.");
                var section = new XElement(One + "Section", new XAttribute("name", "S"),
                    Enumerable.Range(0, Pages).Select(i => new XElement(One + "Page", new XAttribute("ID", "p" + i), new XAttribute("name", "Page " + i), new XAttribute("lastModifiedTime", "2026-01-01T00:00:00Z"))));
                return new XElement(One + "Notebooks", new XElement(One + "Notebook", new XAttribute("name", "N"), section)).ToString();
            }

            public string GetPage(string pageId, ManualResetEventSlim stop)
            {
                Interlocked.Increment(ref PageReads);
                if (FailPages) throw new InvalidOperationException("Connected OneNote window unavailable.");
                return new XElement(One + "Page", new XAttribute("ID", pageId), new XAttribute("lastModifiedTime", "2026-01-01T00:00:00Z"),
                    new XElement(One + "OE", new XElement(One + "T", "text of " + pageId))).ToString();
            }
        }
    }
}

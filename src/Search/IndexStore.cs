/*
 * Persists the page entries as one gzip-compressed binary file and reads them back. Save writes
 * every entry to a temp file named for the current process and thread, then swaps it over the
 * corpus file. Load reads the fields in the same order and returns null when the file is absent or
 * unreadable, and in the unreadable case first removes it through Delete. Load also accepts an
 * older layout whose entries end after the optional text. OneNoteIndexSource places its breadcrumb
 * file in the same IndexDirectory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using OneNoteSearch.Logging;

namespace OneNoteSearch.Search {
    /// <summary>
    /// Single compressed corpus file. Atomic via temp+replace, so a crash mid-write leaves the previous
    /// corpus intact. Format corruption, an unknown magic, or an implausible count all discard the file.
    /// </summary>
    internal static class IndexStore {
        /// <summary>
        /// Written first in every saved file; Load also accepts this value with its "2" replaced by
        /// "1" as the older layout.
        /// </summary>
        private const string Magic = "ONSIDX2";

        /// <summary>
        /// When non-empty, it replaces the default application-data folder for the corpus, the temp
        /// files and anything else kept in IndexDirectory.
        /// </summary>
        internal static string IndexDirectoryOverride;
        public static string IndexDirectory => !string.IsNullOrEmpty(IndexDirectoryOverride) ? IndexDirectoryOverride : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OneNoteSearch", "index");
        private static string CorpusPath => Path.Combine(IndexDirectory, "corpus.bin");
        /// <summary>
        /// The process id and managed thread id in the name keep concurrent writers off one temp
        /// file, e.g. corpus.bin.4120.7.tmp; Delete removes leftovers matching corpus.bin.*.tmp.
        /// </summary>
        private static string NewTempPath =>
            Path.Combine(IndexDirectory, "corpus.bin." + Process.GetCurrentProcess().Id + "." + Thread.CurrentThread.ManagedThreadId + ".tmp");

        /// <summary>
        /// Any exception from the check reports false rather than propagating.
        /// </summary>
        public static bool CorpusFileExists { get { try { return File.Exists(CorpusPath); } catch { return false; } } }

        public static List<PageEntry> Load() {
            try {
                // A missing file returns null without logging or deleting anything, the same
                // result a failed load gives.
                if (!File.Exists(CorpusPath)) {
                    return null;
                }
                using (FileStream fs = File.OpenRead(CorpusPath))
                using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
                using (BinaryReader br = new BinaryReader(gz)) {
                    string magic = br.ReadString();
                    // Older files start with ONSIDX1; they share the leading fields, and their
                    // per-entry indexing metadata keeps its default values.
                    bool v1 = magic == Magic.Replace("2", "1");
                    if (magic != Magic && !v1) {
                        throw new InvalidDataException("Incompatible index format: " + magic);
                    }
                    int count = br.ReadInt32();
                    // The count is bounded before it becomes the list capacity, so a corrupt
                    // header cannot request a huge allocation; any value outside 0 to 1,000,000
                    // discards the file.
                    if (count < 0 || count > 1000000) {
                        throw new InvalidDataException("Implausible page count: " + count);
                    }
                    List<PageEntry> pages = new List<PageEntry>(count);
                    for (int i = 0; i < count; i++) {
                        PageEntry e = new PageEntry {
                            PageId = br.ReadString(),
                            Title = br.ReadString(),
                            Notebook = br.ReadString(),
                            SectionPath = br.ReadString(),
                            LastModified = new DateTime(br.ReadInt64(), DateTimeKind.Utc)
                        };
                        // A flag precedes the text, so a null Text comes back as null and stays
                        // distinct from an empty one.
                        if (br.ReadBoolean()) {
                            e.Text = br.ReadString();
                        }
                        // These six fields must be read in exactly the order Save writes them
                        // after the text.
                        if (!v1) {
                            e.IndexedModified = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
                            e.IndexedAtUtc = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
                            e.RetryAfterUtc = new DateTime(br.ReadInt64(), DateTimeKind.Utc);
                            e.LastError = br.ReadString();
                            e.Truncated = br.ReadBoolean();
                            e.TextLimitKb = br.ReadInt32();
                        }
                        pages.Add(e);
                    }
                    return pages;
                }
            } catch (Exception ex) {
                // Any failure, including a truncated stream or bad gzip data, deletes the corpus
                // and orphaned temps and returns null, so callers see the same result as a missing
                // index.
                Logger.Error("IndexStore: load failed, rebuilding", ex);
                Delete();
                return null;
            }
        }

        public static bool Save(IEnumerable<PageEntry> pages) {
            string tmp = NewTempPath;
            try {
                Directory.CreateDirectory(IndexDirectory);
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (GZipStream gz = new GZipStream(fs, CompressionLevel.Optimal))
                using (BinaryWriter bw = new BinaryWriter(gz)) {
                    bw.Write(Magic);
                    // The sequence is materialized once so its count can be written ahead of the
                    // entries.
                    List<PageEntry> list = new List<PageEntry>(pages);
                    bw.Write(list.Count);
                    for (int i = 0; i < list.Count; i++) {
                        PageEntry e = list[i];
                        // Null strings are written as empty and load back as empty strings, not
                        // null.
                        bw.Write(e.PageId ?? string.Empty);
                        bw.Write(e.Title ?? string.Empty);
                        bw.Write(e.Notebook ?? string.Empty);
                        bw.Write(e.SectionPath ?? string.Empty);
                        bw.Write(e.LastModified.ToUniversalTime().Ticks);
                        bool hasText = e.Text != null;
                        bw.Write(hasText);
                        if (hasText) {
                            bw.Write(e.Text);
                        }
                        // These fields are always written, so every saved file uses the newer
                        // layout even if it was loaded from the older one.
                        bw.Write(e.IndexedModified.Ticks);
                        bw.Write(e.IndexedAtUtc.Ticks);
                        bw.Write(e.RetryAfterUtc.Ticks);
                        bw.Write(e.LastError ?? string.Empty);
                        bw.Write(e.Truncated);
                        bw.Write(e.TextLimitKb);
                    }
                    // Pushes buffered data through to the compressor before the streams close and
                    // the temp file is swapped in.
                    bw.Flush();
                    gz.Flush();
                }
                if (File.Exists(CorpusPath)) {
                    // A null backup name makes Replace overwrite the corpus without keeping a copy
                    // of the old one.
                    File.Replace(tmp, CorpusPath, null);
                } else {
                    try {
                        File.Move(tmp, CorpusPath);
                    } catch (IOException) {
                        // Another process created it between the Exists check and the move. Replace keeps
                        // atomicity without reintroducing the delete-first race.
                        File.Replace(tmp, CorpusPath, null);
                    }
                }
                return true;
            } catch (Exception ex) {
                Logger.Error("IndexStore: save failed", ex);
                try {
                    if (File.Exists(tmp)) {
                        File.Delete(tmp);
                    }
                } catch {
                }
                return false;
            }
        }

        public static void Delete() {
            try {
                if (File.Exists(CorpusPath)) {
                    File.Delete(CorpusPath);
                }
                // This also clears temp files left by any process or thread. If the directory does
                // not exist, GetFiles throws and the error is only logged.
                foreach (string orphan in Directory.GetFiles(IndexDirectory, "corpus.bin.*.tmp")) {
                    try { File.Delete(orphan); } catch { }
                }
            } catch (Exception ex) {
                Logger.Error("IndexStore: delete failed", ex);
            }
        }

        public static long DiskUsageBytes() {
            try {
                FileInfo fi = new FileInfo(CorpusPath);
                // Counts only the corpus file, not temp files, and returns 0 when the file is
                // missing or cannot be inspected.
                return fi.Exists ? fi.Length : 0L;
            } catch {
                return 0L;
            }
        }
    }
}

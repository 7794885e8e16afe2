/*
 * Reads and writes the add-in's settings as key=value lines in one INI file under the user's
 * application data folder. Load first has EnsureDefaultFile write a template when the file is
 * missing, then gathers the lines into a case-insensitive map and copies recognised keys onto an
 * instance already holding the constructor defaults. Integers are clamped to fixed ranges and
 * booleans are true only for the text "true". A failed read falls back to defaults, and a failed
 * write is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OneNoteSearch.Settings
{
    internal sealed class SearchSettings
    {
        /// <summary>
        /// Resolved once when the type initialises, so a change to the environment afterwards does
        /// not move the file.
        /// </summary>
        private static readonly string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OneNoteSearch", "settings");
        private static readonly string SettingsPath = Path.Combine(SettingsDir, "search.ini");

        public string Language { get; set; }
        public string Hotkey { get; set; }
        public int MaxResults { get; set; }
        public int CrawlDelayMs { get; set; }
        public int MaxPageTextKb { get; set; }
        public int SyncIntervalMin { get; set; }
        public string ExcludedNotebooks { get; set; }
        public bool FullTextEnabled { get; set; }
        public bool AutoSyncEnabled { get; set; }

        /// <summary>
        /// Private, so instances come only from Load or Defaults; the two boolean settings stay
        /// false unless the file turns them on.
        /// </summary>
        private SearchSettings()
        {
            Language = "auto";
            Hotkey = "Ctrl+Alt+F";
            MaxResults = 50;
            CrawlDelayMs = 150;
            MaxPageTextKb = 256;
            SyncIntervalMin = 5;
            ExcludedNotebooks = string.Empty;
        }

        public static SearchSettings Load()
        {
            var s = new SearchSettings();
            // Failures inside EnsureDefaultFile are only logged, so the existence check that
            // follows still guards the read.
            EnsureDefaultFile();
            if (!File.Exists(SettingsPath)) return s;

            string[] lines;
            try { lines = File.ReadAllLines(SettingsPath); }
            catch { return s; }

            // Unknown or missing keys keep their defaults. Partial updates remain safe.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawLine in lines)
            {
                var line = (rawLine ?? "").Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                // Splits at the first '=' only, so a value may itself contain '=', as in
                // "hotkey=a=b" giving key "hotkey" and value "a=b".
                var idx = line.IndexOf('=');
                // Skips lines with no '=' and lines that begin with '='.
                if (idx <= 0) continue;
                var k = line.Substring(0, idx).Trim();
                var v = line.Substring(idx + 1).Trim();
                // A repeated key keeps the value from its last line.
                if (k.Length > 0) map[k] = v;
            }

            string tmp;
            // A blank language or hotkey keeps the default instead of clearing it.
            if (map.TryGetValue("language", out tmp) && !string.IsNullOrWhiteSpace(tmp))
                s.Language = tmp.Trim().ToLowerInvariant();
            if (map.TryGetValue("hotkey", out tmp) && !string.IsNullOrWhiteSpace(tmp))
                s.Hotkey = tmp.Trim();
            // For example, "max_results=1000" becomes 500, "max_results=3" becomes 10 and
            // "max_results=abc" keeps 50.
            if (map.TryGetValue("max_results", out tmp)) s.MaxResults = ParseInt(tmp, s.MaxResults, 10, 500);
            if (map.TryGetValue("crawl_delay_ms", out tmp)) s.CrawlDelayMs = ParseInt(tmp, s.CrawlDelayMs, 0, 5000);
            if (map.TryGetValue("max_page_text_kb", out tmp)) s.MaxPageTextKb = ParseInt(tmp, s.MaxPageTextKb, 4, 4096);
            if (map.TryGetValue("sync_interval_min", out tmp)) s.SyncIntervalMin = ParseInt(tmp, s.SyncIntervalMin, 1, 1440);
            if (map.TryGetValue("excluded_notebooks", out tmp)) s.ExcludedNotebooks = tmp.Trim();
            // Any value other than "true" in any letter case, including "1" or "yes", gives false.
            if (map.TryGetValue("full_text_enabled", out tmp)) s.FullTextEnabled = tmp.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (map.TryGetValue("auto_sync_enabled", out tmp)) s.AutoSyncEnabled = tmp.Equals("true", StringComparison.OrdinalIgnoreCase);
            return s;
        }

        /// <summary>
        /// Returns the constructor defaults without touching the file.
        /// </summary>
        internal static SearchSettings Defaults()
        {
            return new SearchSettings();
        }

        /// <summary>
        /// Returns the path whether or not the directory or file could be created; the template
        /// holds the same values as the constructor.
        /// </summary>
        public static string EnsureDefaultFile()
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                if (!File.Exists(SettingsPath))
                {
                    File.WriteAllText(SettingsPath,
                        "# OneNote Search settings\r\n" +
                        "language=auto\r\n" +
                        "hotkey=Ctrl+Alt+F\r\n" +
                        "max_results=50\r\n" +
                        "crawl_delay_ms=150\r\n" +
                        "max_page_text_kb=256\r\n" +
                        "full_text_enabled=false\r\n" +
                        "auto_sync_enabled=false\r\n" +
                        "sync_interval_min=5\r\n" +
                        "excluded_notebooks=\r\n");
                }
            }
            catch (Exception ex) { Logging.Logger.Error("SearchSettings: failed to create default file", ex); }
            return SettingsPath;
        }

        /// <summary>
        /// Rewrites the whole file, so comment lines and unknown keys written by hand are lost; key
        /// order differs from the template, which Load does not care about.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                // Booleans are lower-cased so Load reads them back as true; integers go out
                // unclamped and are clamped again on the next Load.
                File.WriteAllText(SettingsPath,
                    "# OneNote Search settings\r\n" +
                    "language=" + Language + "\r\n" +
                    "hotkey=" + Hotkey + "\r\n" +
                    "max_results=" + MaxResults + "\r\n" +
                    "full_text_enabled=" + FullTextEnabled.ToString().ToLowerInvariant() + "\r\n" +
                    "auto_sync_enabled=" + AutoSyncEnabled.ToString().ToLowerInvariant() + "\r\n" +
                    "crawl_delay_ms=" + CrawlDelayMs + "\r\n" +
                    "max_page_text_kb=" + MaxPageTextKb + "\r\n" +
                    "sync_interval_min=" + SyncIntervalMin + "\r\n" +
                    "excluded_notebooks=" + ExcludedNotebooks + "\r\n");
            }
            catch (Exception ex) { Logging.Logger.Error("SearchSettings: save failed", ex); }
        }

        /// <summary>
        /// Builds a new list on every read.
        /// </summary>
        public IReadOnlyList<string> ExcludedNotebookList
        {
            get
            {
                if (string.IsNullOrWhiteSpace(ExcludedNotebooks)) return new string[0];
                // Splits on both the ASCII and the full-width semicolon and drops blank pieces, so
                // "Work; Home；;Old" yields "Work", "Home" and "Old".
                return ExcludedNotebooks.Split(new[] { ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            }
        }

        /// <summary>
        /// Parses with the invariant culture and clamps into [min, max]; text that is not an
        /// integer or lies outside the int range returns fallback, so "99999999999" gives the
        /// fallback, not max.
        /// </summary>
        private static int ParseInt(string value, int fallback, int min, int max)
        {
            int v;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                return Math.Max(min, Math.Min(max, v));
            return fallback;
        }
    }
}

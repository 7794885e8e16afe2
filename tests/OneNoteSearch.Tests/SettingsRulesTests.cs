/*
 * Checks the lenient settings-file parser, the hotkey spec validator and the localized-string
 * fallback chain. The settings test writes to the real default settings path and deletes it
 * afterwards. The localization test mutates the shared English table and restores it in a finally
 * block.
 */
using System.IO;
using OneNoteSearch.Features;
using OneNoteSearch.Localization;
using OneNoteSearch.Settings;
using Xunit;

namespace OneNoteSearch.Tests
{
    /// <summary>The rules settings, hotkeys and strings rest on.</summary>
    public class SettingsRulesTests
    {
        [Fact]
        public void SettingsFileIsParsedLeniently()
        {
            var path = SearchSettings.EnsureDefaultFile();
            try
            {
                // Lines starting with ; or # are skipped. Keys match without regard to case and
                // values are trimmed. Bad numbers fall back to defaults and out-of-range ones are
                // clamped, so 1000 ends at 500. Only "true" enables a flag, so "yes" does not.
                // Exclusions split on ASCII and full-width semicolons and keep any later "=".
                // Lines without "=" are ignored.
                File.WriteAllText(path, "; comment\n# language=zh\nLANGUAGE = EN \nmax_results=1000\ncrawl_delay_ms=abc\nmax_page_text_kb=-3\n"
                    + "sync_interval_min=99999999999\nfull_text_enabled=TRUE\nauto_sync_enabled=yes\nexcluded_notebooks=Work; Home；;a=b\nhotkey=\nhotkey2\n");
                var s = SearchSettings.Load();
                Assert.Equal(new object[] { "en", "Ctrl+Alt+F", 500, 150, 4, 5, true, false },
                    new object[] { s.Language, s.Hotkey, s.MaxResults, s.CrawlDelayMs, s.MaxPageTextKb, s.SyncIntervalMin, s.FullTextEnabled, s.AutoSyncEnabled });
                Assert.Equal(new[] { "Work", "Home", "a=b" }, s.ExcludedNotebookList);

                s.MaxResults = 20; s.Save();
                Assert.Equal(20, SearchSettings.Load().MaxResults);
                // After deletion, Load returns defaults and writes a fresh file, which the next
                // line inspects.
                File.Delete(path);
                Assert.Equal(50, SearchSettings.Load().MaxResults);
                Assert.Contains("full_text_enabled=false", File.ReadAllText(path));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void HotkeySpecsNeedAModifierAndALetterDigitOrFunctionKey()
        {
            // Spaces and case are ignored, "Control" is accepted, F-keys may have leading zeros,
            // and repeated modifiers are allowed.
            foreach (var good in new[] { "Ctrl+Alt+F", "ctrl + alt + f", "Control+Shift+1", "Alt+F12", "Ctrl+F05", "Shift+Shift+z" })
                Assert.True(HotkeyRouter.IsValidSpec(good), good);
            // Function keys must be F1–F24, Win is not a modifier, and named keys such as Home are
            // rejected.
            foreach (var bad in new[] { "F", "Alt", "Ctrl+F25", "Ctrl+F0", "Win+F", "Ctrl+Alt+", "Ctrl+Home", "", null })
                Assert.False(HotkeyRouter.IsValidSpec(bad), bad);
        }

        [Fact]
        public void StringsFallBackToChineseThenToTheKey()
        {
            try
            {
                LocalizationManager.SetLanguage("en");
                Assert.Equal("5 results", Loc.S("Search.Results", 5));
                // Removing the English entry shows the fallback to Chinese.
                Loc.EnStrings.Remove("Search.Empty");
                Assert.Equal("无结果", Loc.S("Search.Empty"));
                Assert.Equal("No.Such.Key", Loc.S("No.Such.Key"));
                LocalizationManager.SetLanguage("auto");
                // The test expects "auto" to resolve to English here.
                Assert.Equal("en", LocalizationManager.CurrentLanguage);
                LocalizationManager.SetLanguage("zh");
                Assert.Equal("完整正文 1/2 · 待处理 3 · 失败 4 · 过期 5 · 截断 6", Loc.S("Search.Coverage", 1, 2, 3, 4, 5, 6));
            }
            finally { Loc.EnStrings["Search.Empty"] = "No results"; }
        }
    }
}

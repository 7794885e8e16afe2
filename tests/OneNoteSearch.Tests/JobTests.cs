using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using OneNoteHost;
using OneNoteSearch.Features;
using OneNoteSearch.Localization;
using OneNoteSearch.Search;
using OneNoteSearch.Settings;
using OneNoteSearch.UI;
using Xunit;

namespace OneNoteSearch.Tests
{
    /// <summary>One test a job of the add-in, run as the stand-in host runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void LoadAndUnloadLogsEveryPartStartingAndStopping()
        {
            using (var session = new HostSession())
            {
                // EnsureDefaultFile creates the settings file if needed and returns its path.
                Assert.True(File.Exists(SearchSettings.EnsureDefaultFile()));
                Assert.Contains("UI pump ready", HostSession.Log());
                session.Rebuild();
            }
            var log = HostSession.Log();
            // Each part must log its exit on shutdown. A part that hangs or skips cleanup leaves
            // its line out.
            foreach (var line in new[] { "OnBeginShutdown", "Indexer exited", "OneNote COM reference released", "COM dispatcher exited", "UI pump exited" })
                Assert.Contains(line, log);
            // Shutdown must clear the UI anchor; a stale anchor would outlive the UI pump.
            Assert.Null(UiThread.Anchor);
        }

        [Fact]
        public void RibbonMarkupBindsToConnectAndRelabelsOnLanguageChange()
        {
            using (var session = new HostSession())
            {
                var markup = XDocument.Parse(session.Connect.GetCustomUI("Microsoft.OneNote"));
                var buttons = markup.Descendants(markup.Root.Name.Namespace + "button").ToList();
                Assert.Equal(new[] { "btnOpenSearch", "btnRebuildIndex", "btnSearchSettings", "btnHelp" }, buttons.Select(b => (string)b.Attribute("id")));
                foreach (var callback in buttons.SelectMany(b => b.Attributes()).Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName.StartsWith("get")).Concat(new[] { markup.Root.Attribute("onLoad") }))
                    Assert.NotNull(typeof(AddIn.Connect).GetMethod(callback.Value));

                // Counts Invalidate calls; a language change must invalidate the ribbon exactly
                // once so its labels are fetched again.
                var ribbon = new CountingRibbon();
                session.Connect.OnRibbonLoad(ribbon);
                Assert.Equal("Search", session.Connect.GetLabel(new RibbonControl("btnOpenSearch")));
                LocalizationManager.SetLanguage("zh");
                Assert.Equal(1, ribbon.Invalidated);
                Assert.Equal("搜索", session.Connect.GetLabel(new RibbonControl("btnOpenSearch")));
                Assert.Equal("搜索设置", session.Connect.GetScreentip(new RibbonControl("btnSearchSettings")));
                // An id with no translation falls back to the id itself.
                Assert.Equal("btnOther", session.Connect.GetLabel(new RibbonControl("btnOther")));
            }
        }

        [Fact]
        public void RebuildReadsTitlesAndTextThroughTheHostAndAReconnectIndexesAgain()
        {
            using (var session = new HostSession())
            {
                session.Rebuild();
                var status = Indexer.Instance.Status;
                // The host session serves 12 pages. Eleven are fully indexed and one was cut at
                // the text limit.
                Assert.Equal(12, status.Total);
                Assert.Equal(11, status.Done);
                Assert.Equal(1, status.Truncated);
                Assert.True(IndexStore.CorpusFileExists);
            }
            // keepCorpus lets the next session load the saved corpus, so it has 12 pages without a
            // rebuild.
            using (var session = new HostSession(s => s.FullTextEnabled = false, keepCorpus: true))
            {
                Assert.Equal(12, Indexer.Instance.Current.PageCount);
                IndexStore.Delete();
            }
            using (var session = new HostSession(s => s.FullTextEnabled = false))
            {
                session.Rebuild();
                Assert.Equal(12, Indexer.Instance.Current.PageCount);
                // With full text off, a rebuild reads titles only and never fills Text.
                Assert.All(Indexer.Instance.Current.Pages, p => Assert.Null(p.Text));
            }
        }

        [Fact]
        public void SearchPanelListsRankedResultsAndEnterOpensThePage()
        {
            using (var session = new HostSession())
            {
                session.Rebuild();
                // The command is posted to the UI thread; OnUi runs the lambda there and returns
                // its result.
                UiThread.Post(OpenSearchCommand.Execute);
                var items = HostSession.OnUi(() =>
                {
                    var panel = Application.OpenForms.OfType<SearchWindow>().Single();
                    HostSession.Find<TextBox>(panel).Text = "budget";
                    return HostSession.Find<ListBox>(panel).Items.Cast<SearchResult>().ToList();
                });
                Assert.Equal(new[] { "Budget Review 2027", "Old Budget 2025", "Weekly Sync" }, items.Select(r => r.Page.Title).Take(3));
                // The highlight length 6 is the length of "budget".
                Assert.Contains((10, 6), items[0].Highlights);
                var status = HostSession.OnUi(() =>
                {
                    var panel = Application.OpenForms.OfType<SearchWindow>().Single();
                    HostSession.Find<TextBox>(panel).Text = "s:archive nothing-like-this";
                    return panel.Controls.OfType<Label>().Select(l => l.Text).First(t => t.Contains("No results"));
                });
                // Even with no results, the status line still reports the index size.
                Assert.Contains("Index ready (12 pages)", status);
                var visible = HostSession.OnUi(() =>
                {
                    var panel = Application.OpenForms.OfType<SearchWindow>().Single();
                    HostSession.Find<TextBox>(panel).Text = "t:report";
                    // OnKeyDown is non-public, so Enter is sent through reflection. Enter hides
                    // the panel and opens the page.
                    Method(panel, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    return panel.Visible;
                });
                Assert.False(visible);
                // Opening the page completes after the key handler returns, so the title is
                // awaited.
                HostSession.WaitFor(() => session.ShownTitle == "Annual Report Draft");
                LocalizationManager.SetLanguage("zh");
                var footer = HostSession.OnUi(() =>
                {
                    OpenSearchCommand.Execute();
                    return Application.OpenForms.OfType<SearchWindow>().Single().Controls.OfType<Label>().Select(l => l.Text).ToList();
                });
                Assert.Contains("↑↓ 选择  Enter 跳转  Ctrl+Enter 跳转并保留窗口  Esc 关闭", footer);
            }
        }

        [Fact]
        public void HotkeyOpensSearchPanelAndFallsBackWhenTheCombinationIsTaken()
        {
            using (new HostSession())
            {
                // Win32 modifiers: 1 Alt, 2 Ctrl, 4 Shift. So 3 is Ctrl+Alt, and 7 adds Shift.
                Assert.True(Hotkeys.FindHotKey(3, 'F', out IntPtr window, out int id));
                Hotkeys.PostHotkey(window, id, 3, 'F');
                HostSession.WaitFor(() => HostSession.OnUi(() => Application.OpenForms.OfType<SearchWindow>().Any(f => f.Visible)));
            }
            // Taking Ctrl+Alt+F first forces the add-in onto its fallback combination. The finally
            // releases it for later tests.
            Assert.True(RegisterHotKey(new IntPtr(77), 1, 3, 'F'));
            try
            {
                using (new HostSession())
                {
                    Assert.Contains("registered 'Ctrl+Alt+Shift+F'", HostSession.Log());
                    Assert.True(Hotkeys.FindHotKey(7, 'F', out IntPtr window, out int id));
                }
            }
            finally { UnregisterHotKey(new IntPtr(77), 1); }
        }

        [Fact]
        public void SettingsSaveAppliesLanguageAndHotkeyAndCancelChangesNothing()
        {
            using (new HostSession())
            {
                var before = File.ReadAllText(SearchSettings.EnsureDefaultFile());
                // Cancel must leave the settings file byte for byte unchanged.
                HostSession.OnUi(() => { var d = new SettingsDialog(); d.Show(); d.DialogResult = DialogResult.Cancel; d.Close(); return 0; });
                Assert.Equal(before, File.ReadAllText(SearchSettings.EnsureDefaultFile()));

                HostSession.OnUi(() =>
                {
                    var dialog = new SettingsDialog();
                    dialog.Show();
                    // Index 1 is Chinese, as the assertions below confirm.
                    Field<ComboBox>(dialog, "_languageBox").SelectedIndex = 1;
                    Field<TextBox>(dialog, "_hotkeyBox").Text = "Ctrl+Shift+F9";
                    Field<TextBox>(dialog, "_excludedBox").Text = "个人笔记";
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                    return 0;
                });
                var saved = SearchSettings.Load();
                Assert.Equal("zh", saved.Language);
                Assert.Equal("zh", LocalizationManager.CurrentLanguage);
                Assert.Equal(new[] { "个人笔记" }, saved.ExcludedNotebookList);
                // Ctrl+Shift+F9 is modifiers 6 with virtual key 0x78 (F9). It is re-registered
                // without a restart.
                HostSession.WaitFor(() => Hotkeys.FindHotKey(6, 0x78, out IntPtr window, out int id));
                // Excluding a notebook triggers a reindex that leaves 9 of the 12 pages.
                HostSession.WaitFor(() => Indexer.Instance.Current.PageCount == 9);
            }
        }

        [Fact]
        public void InvalidHotkeyWarnsAndKeepsTheDialogOpen()
        {
            using (new HostSession())
            {
                var open = HostSession.OnUi(() =>
                {
                    var dialog = new SettingsDialog();
                    dialog.Show();
                    Field<TextBox>(dialog, "_hotkeyBox").Text = "Alt";
                    // The warning box is modal; it is answered from inside its own loop.
                    dialog.BeginInvoke((Action)(() => Application.OpenForms.Cast<Form>().Last(f => f.Visible && f != dialog).Close()));
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                    // An invalid hotkey must keep the dialog open after OK.
                    bool stillOpen = !dialog.IsDisposed && dialog.Visible;
                    // Cancel is needed to actually close the dialog.
                    dialog.DialogResult = DialogResult.Cancel; dialog.Close();
                    return stillOpen;
                });
                Assert.True(open);
                // The rejected hotkey is never saved; the default stays.
                Assert.Equal("Ctrl+Alt+F", SearchSettings.Load().Hotkey);
            }
        }

        [Fact]
        public void IndexHealthShowsCoverageAndPausesAndResumes()
        {
            using (var session = new HostSession())
            {
                session.Rebuild();
                // Page 2 of the dialog is the one holding the coverage label and pause button.
                var dialog = HostSession.OnUi(() => { var d = new SettingsDialog(); d.Show(); Method(d, "SelectPage", 2); return d; });
                Assert.Equal("11 / 12  pages", HostSession.OnUi(() => Field<Label>(dialog, "_coverageLabel").Text));
                HostSession.OnUi(() => { Field<Button>(dialog, "_pauseButton").PerformClick(); return 0; });
                HostSession.WaitFor(() => Indexer.Instance.Status.State == IndexerState.Paused);
                // The button text follows the indexer state, which changes after the click
                // returns.
                HostSession.WaitFor(() => HostSession.OnUi(() => Field<Button>(dialog, "_pauseButton").Text) == "Resume indexing");
                HostSession.OnUi(() => { Field<Button>(dialog, "_pauseButton").PerformClick(); return 0; });
                HostSession.WaitFor(() => Indexer.Instance.Status.State == IndexerState.Idle);
                HostSession.OnUi(() => { dialog.Close(); return 0; });
            }
        }

        [Fact]
        public void HelpWindowShowsEachSectionInTheCurrentLanguage()
        {
            using (new HostSession())
            {
                var pages = HostSession.OnUi(() =>
                {
                    using (var help = new HelpWindow())
                    {
                        help.Show();
                        var contents = HostSession.Find<ListBox>(help);
                        var text = HostSession.Find<TextBox>(help);
                        return Enumerable.Range(0, contents.Items.Count).Select(i => { contents.SelectedIndex = i; return text.Lines[0]; }).ToList();
                    }
                });
                // Two consecutive entries share the "Search panel" heading.
                Assert.Equal(new[] { "OneNote Search 1.1", "Quick start", "Search panel", "Search panel", "Search syntax" }, pages.Take(5));
                Assert.Equal(9, pages.Count);
                LocalizationManager.SetLanguage("zh");
                var first = HostSession.OnUi(() => { using (var help = new HelpWindow()) { help.Show(); return help.Text + "|" + HostSession.Find<TextBox>(help).Lines[2]; } });
                Assert.Equal("OneNote Search - 帮助|本地中英文子串搜索，支持增量正文采集、覆盖率诊断和快捷键导航。", first);
            }
        }

        /// <summary>
        /// Reflection on non-public members: renaming a target breaks these tests only at run time,
        /// as a NullReferenceException.
        /// </summary>
        private static void Method(object owner, string name, params object[] arguments)
        {
            owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, arguments);
        }

        private static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr window, int id, int modifiers, int vk);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr window, int id);

        private sealed class CountingRibbon : IRibbonUI
        {
            public int Invalidated;
            public void Invalidate() { Invalidated++; }
        }
    }
}

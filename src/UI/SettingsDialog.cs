/*
 * A modal settings window: a left navigation column switches among three stacked pages
 * (preferences, index and sync, index health) inside one scrolling panel. The constructor loads
 * the saved settings once to fill the editors, builds each page with the Page, Field, Hint and
 * Number helpers, and starts a one-second timer that repaints the indexer status. Edited values
 * are written back only in OnFormClosing, and only when the dialog closes with OK while the add-in
 * is not shutting down. Buttons on the health page call the shared Indexer instance directly,
 * without saving the form first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OneNoteSearch.Features;
using OneNoteSearch.Localization;
using OneNoteSearch.Search;
using OneNoteSearch.Settings;

namespace OneNoteSearch.UI
{
    internal sealed class SettingsDialog : Form
    {
        private ComboBox _languageBox;
        private TextBox _hotkeyBox;
        private TextBox _excludedBox;
        private NumericUpDown _maxResultsBox;
        private NumericUpDown _crawlDelayBox;
        private NumericUpDown _maxPageKbBox;
        private NumericUpDown _syncIntervalBox;
        private CheckBox _fullTextBox;
        private CheckBox _autoSyncBox;
        private Label _statsLabel;
        private Label _coverageLabel;
        private Label _errorLabel;
        private ProgressBar _coverage;
        private Button _pauseButton;
        private readonly System.Windows.Forms.Timer _statsTimer;
        /// <summary>
        /// Host for all three pages; each page is placed at the same padded origin and only the
        /// selected one is visible, so AutoScroll scrolls whichever page is showing.
        /// </summary>
        private readonly Panel _content = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            AutoScroll = true
        };
        /// <summary>
        /// Parallel arrays: navigation button i selects page i. SelectPage walks _pages.Length and
        /// indexes _navigation with the same index, so both arrays must match the number of
        /// navigation labels.
        /// </summary>
        private readonly Panel[] _pages = new Panel[3];
        private readonly Button[] _navigation = new Button[3];

        public SettingsDialog()
        {
            Text = Loc.S("Settings.Title");
            Font = UiStyle.Font(10F);
            ForeColor = UiStyle.Ink;
            BackColor = UiStyle.Canvas;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(880, 640);
            MinimumSize = new Size(720, 520);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false; ShowIcon = false; MinimizeBox = false; TopMost = true;

            // Two columns: a fixed 190 px navigation strip and a content column filling the rest.
            // Two rows: the content area and a fixed 72 px action bar. The navigation panel spans
            // both rows.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            Controls.Add(root);

            var nav = new Panel { Dock = DockStyle.Fill, BackColor = UiStyle.Surface, Padding = new Padding(18, 24, 18, 18), Margin = Padding.Empty };
            root.Controls.Add(nav, 0, 0); root.SetRowSpan(nav, 2);
            var navStack = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            navStack.Controls.Add(UiStyle.Label("OneNote\nSearch", 21, true));
            var brand = UiStyle.Label(UiStyle.Text("让笔记触手可及", "Find your train of thought"), 9, false); brand.ForeColor = UiStyle.Muted; brand.Margin = new Padding(0, 0, 0, 34); navStack.Controls.Add(brand);
            string[] labels = { UiStyle.Text("搜索偏好", "Preferences"), UiStyle.Text("索引与同步", "Index & sync"), UiStyle.Text("索引状态", "Index health") };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copies the loop counter because a for-loop variable is shared by all iterations.
                // Without the copy, every lambda would see 3 when clicked and SelectPage would
                // index past the arrays.
                int page = i;
                var button = UiStyle.Button(labels[i], false);
                button.AutoSize = false; button.Size = new Size(150, 44); button.TextAlign = ContentAlignment.MiddleLeft; button.FlatAppearance.BorderSize = 0; button.Margin = new Padding(0, 0, 0, 6);
                button.Click += (s, e) => SelectPage(page);
                _navigation[i] = button; navStack.Controls.Add(button);
            }
            var help = UiStyle.Button(Loc.S("Ribbon.Help"), false);
            help.Margin = new Padding(0, 28, 0, 0);
            help.FlatAppearance.BorderSize = 0;
            help.Click += (s, e) =>
            {
                // The help window is disposed as soon as its modal loop returns.
                using (var dialog = new HelpWindow()) dialog.ShowDialog(this);
            };
            navStack.Controls.Add(help);
            nav.Controls.Add(navStack);
            root.Controls.Add(_content, 1, 0);

            // Right-to-left flow puts the first control added (Save) at the right edge, with
            // Cancel to its left.
            var actionLayer = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 16, 16, 8), BackColor = UiStyle.Surface, Margin = Padding.Empty };
            // Setting DialogResult closes the form with that result, and OnFormClosing checks it
            // to decide whether to save.
            var ok = UiStyle.Button(Loc.S("Settings.Save"), true); ok.DialogResult = DialogResult.OK;
            var cancel = UiStyle.Button(Loc.S("Settings.Cancel"), false); cancel.DialogResult = DialogResult.Cancel;
            actionLayer.Controls.Add(ok); actionLayer.Controls.Add(cancel);
            root.Controls.Add(actionLayer, 1, 1); AcceptButton = ok; CancelButton = cancel;

            // This copy only seeds the editors; OnFormClosing loads a fresh copy before writing.
            var settings = SearchSettings.Load();
            var search = Page(labels[0], UiStyle.Text("为你的工作习惯，留一点空间。", "A workspace that feels like yours."));
            _languageBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat }; _languageBox.Items.AddRange(new object[] { Loc.S("Settings.Language.Auto"), "简体中文", "English" });
            // Maps "zh" to 1 and "en" to 2. Any other stored value, including "auto" or an unknown
            // code, selects the Auto entry at 0.
            _languageBox.SelectedIndex = settings.Language == "zh" ? 1 : (settings.Language == "en" ? 2 : 0);
            Field(search, Loc.S("Settings.Language"), _languageBox);
            _hotkeyBox = new TextBox { Text = settings.Hotkey, BorderStyle = BorderStyle.FixedSingle }; Field(search, Loc.S("Settings.Hotkey"), _hotkeyBox, UiStyle.Text("例如 Ctrl+Alt+F，也支持 F1–F24。", "For example Ctrl+Alt+F; F1–F24 also supported."));
            // Number clamps the stored value into range, so a stored 1000 is shown and later saved
            // as 500.
            _maxResultsBox = Number(settings.MaxResults, 10, 500); Field(search, Loc.S("Settings.MaxResults"), _maxResultsBox, UiStyle.Text("更少的结果，让重要的内容更突出。", "Keep the list focused on the best matches."));
            var index = Page(labels[1], UiStyle.Text("只处理变化，让搜索保持新鲜。", "Keep your search up to date, one change at a time."));
            _fullTextBox = new CheckBox { Text = UiStyle.Text("采集页面正文", "Collect page text"), Checked = settings.FullTextEnabled, AutoSize = true, Margin = new Padding(0, 10, 0, 10) }; index.Controls.Add(_fullTextBox);
            Hint(index, UiStyle.Text("试用功能 · 默认关闭，可随时在索引状态中暂停。", "Preview · Off by default. Pause anytime in Index health."));
            _autoSyncBox = new CheckBox { Text = UiStyle.Text("自动增量刷新", "Refresh automatically"), Checked = settings.AutoSyncEnabled, AutoSize = true, Margin = new Padding(0, 12, 0, 12) }; index.Controls.Add(_autoSyncBox);
            _syncIntervalBox = Number(settings.SyncIntervalMin, 1, 1440); Field(index, Loc.S("Settings.SyncInterval"), _syncIntervalBox);
            _crawlDelayBox = Number(settings.CrawlDelayMs, 0, 5000); Field(index, Loc.S("Settings.CrawlDelay"), _crawlDelayBox);
            _maxPageKbBox = Number(settings.MaxPageTextKb, 4, 4096); Field(index, Loc.S("Settings.MaxPageKb"), _maxPageKbBox);
            _excludedBox = new TextBox { Text = settings.ExcludedNotebooks, Multiline = true, Height = 64, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle }; Field(index, UiStyle.Text("排除笔记本", "Exclude notebooks"), _excludedBox, UiStyle.Text("使用分号分隔笔记本名称。保存后生效。", "Separate notebook names with semicolons. Applied on save."));
            // Crawl delay and page size are only editable while page text collection is on, and
            // the interval only while auto refresh is on. Disabled editors still keep their values
            // and are saved. The immediate call makes the initial state match the loaded
            // checkboxes.
            Action updateEnabled = () => { _crawlDelayBox.Enabled = _maxPageKbBox.Enabled = _fullTextBox.Checked; _syncIntervalBox.Enabled = _autoSyncBox.Checked; };
            _fullTextBox.CheckedChanged += (s, e) => updateEnabled();
            _autoSyncBox.CheckedChanged += (s, e) => updateEnabled();
            updateEnabled();
            var health = Page(labels[2], UiStyle.Text("看见覆盖率，也看见还没完成的部分。", "Know what is searchable, and what still needs attention."));
            _coverageLabel = UiStyle.Label("", 23, true); health.Controls.Add(_coverageLabel);
            // Maximum is 100, so RefreshStats assigns a percentage.
            _coverage = new ProgressBar { Height = 8, MinimumSize = new Size(0, 8), Width = 480, Margin = new Padding(0, 0, 0, 18), Maximum = 100 }; health.Controls.Add(_coverage);
            _statsLabel = UiStyle.Label("", 10, false); _statsLabel.ForeColor = UiStyle.Muted; health.Controls.Add(_statsLabel);
            _errorLabel = UiStyle.Label("", 10, false); _errorLabel.ForeColor = Color.FromArgb(158, 91, 28); health.Controls.Add(_errorLabel);
            var actions = new FlowLayoutPanel { AutoSize = true, Width = 480, Margin = new Padding(0, 18, 0, 0) };
            var rebuild = UiStyle.Button(UiStyle.Text("刷新索引", "Refresh index"), true);
            rebuild.Click += OnRebuildClicked; actions.Controls.Add(rebuild);
            _pauseButton = UiStyle.Button(Loc.S("Settings.Pause"));
            // Toggles the pause state: any state other than Paused requests a pause, and Paused
            // requests a resume. The button caption follows on the next RefreshStats tick.
            _pauseButton.Click += (s, e) => Indexer.Instance.SetPaused(Indexer.Instance.Status.State != IndexerState.Paused); actions.Controls.Add(_pauseButton);
            var retry = UiStyle.Button(Loc.S("Settings.Retry"));
            retry.Click += (s, e) => Indexer.Instance.RetryFailed(); actions.Controls.Add(retry);
            var problems = UiStyle.Button(Loc.S("Settings.Problems"));
            problems.Click += (s, e) => ShowProblems(); actions.Controls.Add(problems);
            health.Controls.Add(actions);
            Hint(health, UiStyle.Text("失败和过期可能与待处理数量重叠。操作使用已保存的设置。", "Failed and stale counts may overlap pending. Actions use saved settings."));
            _pages[0] = search; _pages[1] = index; _pages[2] = health;
            // Every page starts hidden; SelectPage then shows exactly one.
            foreach (var page in _pages) { page.Visible = false; _content.Controls.Add(page); }
            _content.Resize += (s, e) => LayoutPages();
            SelectPage(0);
            // A WinForms timer raises Tick on the UI thread, so RefreshStats can touch controls
            // directly. It is disposed in Dispose.
            _statsTimer = new System.Windows.Forms.Timer { Interval = 1000 }; _statsTimer.Tick += (s, e) => RefreshStats(); _statsTimer.Start();
            // The direct call fills the status before the first tick. Layout is recomputed once
            // the window is shown, when the content panel has its final size.
            RefreshStats(); Shown += (s, e) => { UiStyle.RoundWindow(this); LayoutPages(); };
        }

        /// <summary>
        /// Builds a top-down, auto-sizing column holding a large title and a muted subtitle.
        /// Callers append fields to it, and the constructor adds it to _content.
        /// </summary>
        private FlowLayoutPanel Page(string title, string subtitle)
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = UiStyle.Canvas,
                Controls = { UiStyle.Label(title, 24, true) }
            };
            Hint(panel, subtitle);
            return panel;
        }

        private static void Hint(FlowLayoutPanel panel, string text)
        {
            var hint = UiStyle.Label(text, 9, false); hint.ForeColor = UiStyle.Muted; hint.Margin = new Padding(0, 0, 0, 20);
            panel.Controls.Add(hint);
        }

        /// <summary>
        /// Clamps before assigning because setting Value outside Minimum..Maximum throws
        /// ArgumentOutOfRangeException. For example, a stored crawl delay of -5 with range 0–5000
        /// becomes 0.
        /// </summary>
        private static NumericUpDown Number(int value, int min, int max)
        { return new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), BorderStyle = BorderStyle.FixedSingle }; }

        /// <summary>
        /// Wraps one editor in a fixed panel: a bold caption at y 0, the input at y 28, and an
        /// optional hint underneath. Height is 68 for single-line inputs and 100 for multiline
        /// ones, plus 38 with a hint. The excluded-notebooks field is therefore 100 + 38 = 138.
        /// </summary>
        private static void Field(FlowLayoutPanel page, string name, Control input, string hint = null)
        {
            bool editor = input is TextBox box && box.Multiline;
            var field = new Panel { Width = 480, Height = (editor ? 100 : 68) + (hint == null ? 0 : 38), Margin = new Padding(0, 6, 0, 12) };
            var label = UiStyle.Label(name, 10, true); label.Location = new Point(0, 0);
            input.Font = UiStyle.Font(11F);
            input.ForeColor = UiStyle.Ink; input.BackColor = UiStyle.Surface; input.SetBounds(0, 28, 480, editor ? 64 : 32);
            // Anchoring left and right lets the input stretch when LayoutPages widens the panel.
            input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            input.AccessibleName = name;
            field.Controls.Add(label); field.Controls.Add(input);
            if (hint != null)
            {
                // UseMnemonic is off so an ampersand in the hint is shown literally instead of
                // becoming an access-key underline.
                var help = new Label { Text = hint, ForeColor = UiStyle.Muted, Font = UiStyle.Font(9F), Location = new Point(0, editor ? 100 : 64), Size = new Size(480, 36), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, UseMnemonic = false };
                field.Controls.Add(help);
            }
            page.Controls.Add(field);
        }

        /// <summary>
        /// Width is the content width minus its horizontal padding and a scrollbar's width, with a
        /// floor of 240. For example, 690 − 48 − 17 gives 625. Reserving the scrollbar width every
        /// time keeps the page from overflowing sideways when a vertical scrollbar appears.
        /// </summary>
        private void LayoutPages()
        {
            int width = Math.Max(240, _content.ClientSize.Width - _content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            foreach (var page in _pages)
            {
                if (page == null) continue;
                page.SuspendLayout();
                // Equal minimum and maximum widths pin the auto-sizing page to exactly this width
                // while its height stays free.
                page.MinimumSize = new Size(width, 0); page.MaximumSize = new Size(width, 0);
                foreach (Control child in page.Controls)
                {
                    // Labels and checkboxes auto-size, so a maximum width makes long text wrap.
                    // Other children are given the full width directly.
                    if (child is Label || child is CheckBox) child.MaximumSize = new Size(width, 0);
                    else child.Width = width;
                }
                page.ResumeLayout(true);
            }
        }

        private void SelectPage(int selected)
        {
            _content.SuspendLayout();
            // Resets scrolling before placing pages at the padded origin, so a newly shown page
            // starts at its top rather than at the previous page's scroll offset.
            _content.AutoScrollPosition = Point.Empty;
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].Visible = i == selected;
                _pages[i].Location = new Point(_content.Padding.Left, _content.Padding.Top);
                // The selected navigation button gets the tint background and accent text; the
                // others use surface and muted colours.
                _navigation[i].BackColor = i == selected ? UiStyle.Tint : UiStyle.Surface;
                _navigation[i].ForeColor = i == selected ? UiStyle.Accent : UiStyle.Muted;
            }
            LayoutPages();
            _content.ResumeLayout(true);
        }

        private void RefreshStats()
        {
            // Skips the update once the labels have been disposed, so a late tick cannot touch
            // dead controls.
            if (_statsLabel.IsDisposed) return;
            IndexerStatus status = Indexer.Instance.Status;
            _coverageLabel.Text = status.Done.ToString("N0") + " / " + status.Total.ToString("N0") + "  " + UiStyle.Text("页", "pages");
            // Multiplies in long so large page counts cannot overflow. A Total of 0 gives 0, and
            // the result is capped at 100. For example, 1234 done of 5000 gives 123400 / 5000 =
            // 24.
            _coverage.Value = status.Total == 0 ? 0 : Math.Min(100, (int)(100L * status.Done / status.Total));
            // Byte counts are divided by 1048576 to show MiB. GC.GetTotalMemory(false) reports the
            // managed heap estimate without forcing a collection.
            _statsLabel.Text =
                Loc.S("Search.Coverage", status.Done, status.Total, status.Pending,
                                       status.Failed, status.Stale, status.Truncated) + "\n\n"
              + Loc.S("Settings.LastSync", status.LastSyncUtc == DateTime.MinValue ? "—" : status.LastSyncUtc.ToLocalTime().ToString("g")) + "\n"
              + Loc.S("Settings.IndexStatsDisk", (IndexStore.DiskUsageBytes() / 1048576.0).ToString("N1")) + "  ·  "
              + Loc.S("Settings.IndexStatsMemory", (GC.GetTotalMemory(false) / 1048576.0).ToString("N1"));
            // Picks one message by priority: reconnect required, then interrupted recovery, then
            // the last error. The label is hidden when the chosen text is empty.
            _errorLabel.Text = status.ReconnectRequired ? Loc.S("Settings.Reconnect") : status.RecoveryPaused ? Loc.S("Settings.Interrupted") : (status.LastError ?? string.Empty);
            _errorLabel.Visible = _errorLabel.Text.Length > 0;
            _pauseButton.Text = Loc.S(status.State == IndexerState.Paused ? "Settings.Resume" : "Settings.Pause");
            // Pausing is disabled while a reconnect is required.
            _pauseButton.Enabled = !status.ReconnectRequired;
        }

        /// <summary>
        /// Lists the pages the indexer reports as problems, once, from the status snapshot taken
        /// when the window opens. Double-clicking a row or pressing Enter navigates to that page
        /// while this list stays open.
        /// </summary>
        private void ShowProblems()
        {
            using (var dialog = new Form
            {
                Text = Loc.S("Settings.Problems"), Size = new Size(840, 520), MinimumSize = new Size(620, 380),
                StartPosition = FormStartPosition.CenterParent,
                Font = UiStyle.Font(10F), BackColor = UiStyle.Canvas, Padding = new Padding(18), ShowIcon = false
            })
            {
                var list = new ListView
                {
                    Dock = DockStyle.Fill, View = View.Details,
                    FullRowSelect = true, BorderStyle = BorderStyle.None, BackColor = UiStyle.Surface,
                    ForeColor = UiStyle.Ink, HideSelection = false
                };
                list.Columns.Add(Loc.S("Settings.Page"), 200);
                list.Columns.Add(Loc.S("Settings.Path"), 190);
                list.Columns.Add(Loc.S("Settings.Reason"), 370);
                foreach (var page in Indexer.Instance.Status.Problems)
                {
                    var item = new ListViewItem(page.Title);
                    item.SubItems.Add(page.SectionPath);
                    // The reason is the page's recorded error if it has one. Otherwise it is
                    // truncated, then title-only when the page has no text, else stale.
                    item.SubItems.Add(page.LastError ?? Loc.S(page.Truncated ? "Search.Truncated" : page.Text == null ? "Search.TitleOnly" : "Search.Stale"));
                    item.Tag = page;
                    list.Items.Add(item);
                }
                Action open = () =>
                {
                    // Builds a SearchResult that carries only the PageEntry stored in the row's
                    // Tag.
                    if (list.SelectedItems.Count > 0)
                        SearchController.NavigateResult(new SearchResult
                        {
                            Page = (PageEntry)list.SelectedItems[0].Tag
                        });
                };
                list.DoubleClick += (s, e) => open();
                // Marking Enter as handled stops the key from being processed further once
                // navigation has run.
                list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { open(); e.Handled = true; } };
                var close = UiStyle.Button(Loc.S("Common.Close"));
                close.Dock = DockStyle.Bottom;
                close.Click += (s, e) => dialog.Close();
                // Makes Esc close the problems window.
                dialog.CancelButton = close;
                dialog.Controls.Add(list);
                // Docking is resolved from the last-added control backwards, so the bottom button
                // is docked first and the list fills the space above it.
                dialog.Controls.Add(close);
                dialog.ShowDialog(this);
            }
        }

        private void OnRebuildClicked(object sender, EventArgs e)
        {
            var confirm = Msg.Show(Loc.S("Settings.RebuildConfirm"), Loc.S("Settings.Title"),
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // A rebuild starts only after an explicit Yes.
            if (confirm == DialogResult.Yes)
                Indexer.Instance.RebuildAll();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the timer stops further ticks before the controls are torn down.
            if (disposing) _statsTimer?.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancel, the close box, and closing during add-in shutdown all discard edits.
            if (DialogResult == DialogResult.OK && !AddIn.Connect.IsShuttingDown)
            {
                var hotkey = _hotkeyBox.Text.Trim();
                // An invalid hotkey cancels the close, returns to the preferences page and focuses
                // the box, so every other edit stays intact.
                if (!HotkeyRouter.IsValidSpec(hotkey))
                {
                    SelectPage(0); _hotkeyBox.Focus();
                    Msg.Show(Loc.S("Settings.InvalidHotkey"), Loc.S("Settings.Title"),
                             MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true; return;
                }
                // Loads a fresh copy and overwrites only the fields this dialog edits.
                var s = SearchSettings.Load();
                // The inverse of the constructor's mapping: index 0 is stored as "auto".
                s.Language = _languageBox.SelectedIndex == 1 ? "zh" : (_languageBox.SelectedIndex == 2 ? "en" : "auto");
                s.Hotkey = hotkey;
                s.MaxResults = (int)_maxResultsBox.Value;
                s.FullTextEnabled = _fullTextBox.Checked;
                s.AutoSyncEnabled = _autoSyncBox.Checked;
                s.CrawlDelayMs = (int)_crawlDelayBox.Value;
                s.MaxPageTextKb = (int)_maxPageKbBox.Value;
                s.SyncIntervalMin = (int)_syncIntervalBox.Value;
                // Stored as typed; no splitting or trimming happens here.
                s.ExcludedNotebooks = _excludedBox.Text;
                s.Save();
                // Language, hotkey registration and the sync request all run after the save has
                // completed.
                LocalizationManager.SetLanguage(s.Language);
                HotkeyRouter.ReRegister();
                Indexer.Instance.RequestSync();
            }
            base.OnFormClosing(e);
        }
    }
}

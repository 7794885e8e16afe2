/*
 * Keeps one static panel that ShowSearch creates or reuses. Each time it is shown, ShowSearch
 * rereads the maximum result count and the language strings, then runs the query again. Typing and
 * every IndexUpdated event rerun QueryEngine.Search over Indexer.Instance.Current. IndexUpdated is
 * posted to the UI thread, and the query keeps the selected row's position as far as the new list
 * allows. A one-second timer refreshes the status line while the panel is visible. Rows are drawn
 * by hand from _shown, and opening goes through SearchController. ShutdownOnUiThread disposes the
 * panel, which detaches it from the indexer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using OneNoteSearch.Localization;
using OneNoteSearch.Search;
using OneNoteSearch.Settings;

namespace OneNoteSearch.UI
{
    /// <summary>
    /// The instant search panel: a query box, ranked results with highlighted snippets, a status
    /// line and the key hint. One panel lives on the UI thread, owned by UiThread.Anchor, and is
    /// hidden rather than closed between searches.
    /// </summary>
    internal sealed class SearchWindow : Form
    {
        /// <summary>
        /// The panel is made again only when there is none or the old one was disposed.
        /// </summary>
        private static SearchWindow _instance;

        private readonly TextBox _query;
        private readonly Label _placeholder;
        private readonly ListBox _results;
        private readonly Label _status;
        private readonly Label _hint;
        private readonly System.Windows.Forms.Timer _statusTimer;
        /// <summary>
        /// The handler is kept in a field so that Dispose can remove the same delegate; a new
        /// lambda would not match it.
        /// </summary>
        private readonly Action _indexUpdated;
        /// <summary>
        /// DrawResult reads rows from this list, not from the list box items, so RunQuery replaces
        /// both together. It starts empty so that status and drawing work before the first query.
        /// </summary>
        private IReadOnlyList<SearchResult> _shown = new SearchResult[0];
        /// <summary>
        /// This default is replaced from the settings on every ShowSearch.
        /// </summary>
        private int _maxResults = 50;

        public static void ShowSearch()
        {
            if (_instance == null || _instance.IsDisposed) _instance = new SearchWindow();
            var window = _instance;
            window._maxResults = SearchSettings.Load().MaxResults;
            // The strings follow the language, which may have changed since the panel was made.
            window._placeholder.Text = Loc.S("Search.Placeholder");
            window._hint.Text = Loc.S("Search.Hint");
            if (!window.Visible)
            {
                // The owner is set once. An owned form stays above its owner and is hidden when
                // the owner is minimized.
                if (window.Owner == null && UiThread.Anchor is Form anchor) window.Owner = anchor;
                window.Show();
            }
            window.Activate();
            // Running the query here applies a changed maximum count to the results at once.
            window.RunQuery();
            window._query.Focus();
            // Selecting the previous query lets the next keystroke replace it.
            window._query.SelectAll();
        }

        /// <summary>
        /// Closes and disposes the panel; Dispose unhooks the indexer and the timer, so a new
        /// session starts clean.
        /// </summary>
        internal static void ShutdownOnUiThread()
        {
            var window = _instance;
            _instance = null;
            if (window == null || window.IsDisposed) return;
            window.Close();
            window.Dispose();
        }

        private SearchWindow()
        {
            Text = Loc.S("Ribbon.OpenSearch");
            Font = UiStyle.Font(10F);
            ForeColor = UiStyle.Ink;
            BackColor = UiStyle.Surface;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 520);
            ShowInTaskbar = false; TopMost = true; KeyPreview = true;
            // The one-pixel padding keeps docked children off the edge where OnPaint draws the
            // border.
            Padding = new Padding(1);

            // Each 72-pixel row holds three lines drawn at offsets 8, 30 and 49; the last ends at
            // 67. IntegralHeight is off so the list fills its space even when that is not a whole
            // number of rows.
            _results = new ListBox
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 72, BackColor = UiStyle.Surface,
            };
            _results.DrawItem += DrawResult;
            _results.MouseClick += (s, e) =>
            {
                // IndexFromPoint gives -1 for a click below the last row.
                int index = _results.IndexFromPoint(e.Location);
                if (index < 0) return;
                _results.SelectedIndex = index;
                Open((ModifierKeys & Keys.Control) != 0);
            };
            // Docking lays out controls from the last added back to the first, so the top panel
            // and the footers take their strips and the list, added first, fills the middle.
            Controls.Add(_results);

            var top = new Panel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(18, 16, 18, 8), BackColor = UiStyle.Surface };
            _query = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = UiStyle.Font(14F), ForeColor = UiStyle.Ink, BackColor = UiStyle.Surface };
            // With UseMnemonic off, an "&" in the placeholder text shows as it is.
            _placeholder = new Label { AutoSize = false, Dock = DockStyle.Fill, ForeColor = UiStyle.Muted, Font = UiStyle.Font(11F), UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
            _placeholder.Click += (s, e) => _query.Focus();
            _query.TextChanged += (s, e) => { _placeholder.Visible = _query.TextLength == 0; RunQuery(); };
            top.Controls.Add(_query);
            top.Controls.Add(_placeholder);
            // Both controls fill the same area; bringing the placeholder to the front keeps it
            // visible over the empty query box.
            _placeholder.BringToFront();
            Controls.Add(top);

            _status = Footer("", UiStyle.Accent, new Padding(18, 6, 18, 2));
            Controls.Add(_status);
            _hint = Footer("", UiStyle.Muted, new Padding(18, 4, 18, 4));
            // The hint, added last, is docked first, so it sits at the very bottom with the status
            // line above it.
            Controls.Add(_hint);

            // Raised on the indexer thread; the query runs again on the UI thread.
            _indexUpdated = () => UiThread.Post(() => { if (!IsDisposed) RunQuery(); });
            Indexer.Instance.IndexUpdated += _indexUpdated;
            _statusTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            // The timer keeps ticking while the panel is hidden, but it only refreshes the status
            // when the panel is visible.
            _statusTimer.Tick += (s, e) => { if (Visible) RefreshStatus(); };
            _statusTimer.Start();
            // Shown fires once, on first display, after the window handle exists.
            Shown += (s, e) => UiStyle.RoundWindow(this);
        }

        // A line of the bottom strip: the status line or the key hint.
        private static Label Footer(string text, Color color, Padding padding)
        {
            var label = UiStyle.Label(text, 9, false);
            label.AutoSize = false; label.Dock = DockStyle.Bottom; label.Height = 28; label.ForeColor = color;
            label.Padding = padding; label.Margin = Padding.Empty; label.BackColor = UiStyle.Canvas;
            return label;
        }

        private void RunQuery()
        {
            // The old selected index is clamped into the new list. For example, 7 with 5 new
            // results gives 4, and -1 (no selection) gives 0; an empty list leaves nothing
            // selected.
            var selected = _results.SelectedIndex;
            _shown = QueryEngine.Search(Indexer.Instance.Current, _query.Text, _maxResults);
            // BeginUpdate holds off repainting until the list has been refilled.
            _results.BeginUpdate();
            _results.Items.Clear();
            foreach (var result in _shown) _results.Items.Add(result);
            if (_shown.Count > 0) _results.SelectedIndex = Math.Max(0, Math.Min(selected, _shown.Count - 1));
            _results.EndUpdate();
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            IndexerStatus status = Indexer.Instance.Status;
            SearchIndex index = Indexer.Instance.Current;
            string state;
            switch (status.State)
            {
                case IndexerState.Loading: state = Loc.S("Search.Loading"); break;
                case IndexerState.Syncing: state = Loc.S("Search.Syncing"); break;
                case IndexerState.Crawling: state = Loc.S("Search.Indexing", status.Done, status.Total); break;
                default:
                    // When there is no index or it has no pages, the plain ready text is shown
                    // instead of a page count.
                    state = index == null || index.PageCount == 0 ? Loc.S("Search.Ready") : Loc.S("Search.ReadyPages", index.PageCount);
                    break;
            }
            // The result count is added only for a query that is not blank, so a query of only
            // spaces shows none.
            if (!string.IsNullOrWhiteSpace(_query.Text))
                state += "  ·  " + (_shown.Count > 0 ? Loc.S("Search.Results", _shown.Count) : Loc.S("Search.Empty"));
            _status.Text = state + "  ·  " + Loc.S(status.FullTextEnabled ? "Search.FullTextMode" : "Search.CacheMode");
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            int count = _results.Items.Count;
            // One page is the number of whole rows that fit, and never less than 1. For example,
            // 430 pixels divided by 72 gives 5.
            int page = Math.Max(1, _results.ClientSize.Height / _results.ItemHeight);
            int move = 0;
            switch (e.KeyCode)
            {
                case Keys.Up: move = -1; break;
                case Keys.Down: move = 1; break;
                case Keys.PageUp: move = -page; break;
                case Keys.PageDown: move = page; break;
                case Keys.Return: Open(e.Control); break;
                case Keys.Escape: Hide(); break;
                // With KeyPreview on, the form sees keys first; other keys pass on unhandled, so
                // typing still reaches the query box.
                default: base.OnKeyDown(e); return;
            }
            if (move != 0 && count > 0)
                _results.SelectedIndex = Math.Max(0, Math.Min(count - 1, _results.SelectedIndex + move));
            // Suppressing the key keeps the query box from moving its caret on Up and Down, or
            // from handling Enter and Esc itself.
            e.Handled = true; e.SuppressKeyPress = true;
        }

        /// <summary>
        /// Opens the selected result; the panel hides unless keep (Ctrl) is asked for.
        /// </summary>
        private void Open(bool keep)
        {
            var result = _results.SelectedItem as SearchResult;
            if (result == null) return;
            if (!keep) Hide();
            SearchController.NavigateResult(result);
        }

        // Clicking elsewhere hides the panel.
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            Hide();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel pen covers width plus one pixels, so the rectangle is shrunk by one to
            // stay inside the form.
            using (var pen = new Pen(UiStyle.Line)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        private void DrawResult(object sender, DrawItemEventArgs e)
        {
            // The index is -1 when the list draws with no items, and the guard also skips rows
            // beyond _shown.
            if (e.Index < 0 || e.Index >= _shown.Count) return;
            var result = _shown[e.Index];
            var page = result.Page;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            var g = e.Graphics;
            var bounds = e.Bounds;
            using (var back = new SolidBrush(selected ? UiStyle.Tint : UiStyle.Surface)) g.FillRectangle(back, bounds);
            int left = bounds.Left + 18, right = bounds.Right - 18;
            var flags = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
            using (var titleFont = UiStyle.Font(11F, FontStyle.Bold))
                TextRenderer.DrawText(g, page.Title, titleFont, new Rectangle(left, bounds.Top + 8, right - left, 22), selected ? UiStyle.Accent : UiStyle.Ink, flags | TextFormatFlags.EndEllipsis);
            // The first matching case wins: no text gives title-only, else content that is not
            // current gives stale, else truncated text gives truncated, else no label.
            string label = page.Text == null ? Loc.S("Search.TitleOnly")
                : !page.ContentCurrent ? Loc.S("Search.Stale")
                : page.Truncated ? Loc.S("Search.Truncated") : null;
            using (var small = UiStyle.Font(9F))
            {
                TextRenderer.DrawText(g, page.SectionPath + (label == null ? "" : "  ·  " + label), small,
                    new Rectangle(left, bounds.Top + 30, right - left, 18), UiStyle.Muted, flags | TextFormatFlags.EndEllipsis);
                DrawSnippet(g, result, small, new Rectangle(left, bounds.Top + 49, right - left, 18), selected);
            }
            using (var pen = new Pen(UiStyle.Line)) g.DrawLine(pen, left, bounds.Bottom - 1, right, bounds.Bottom - 1);
        }

        /// <summary>
        /// Draws the snippet on one line, run by run, with the highlighted ranges on the tint.
        /// </summary>
        private static void DrawSnippet(Graphics g, SearchResult result, Font font, Rectangle area, bool selected)
        {
            // Each line break is replaced by a single space, so the length and the highlight
            // offsets stay the same.
            string snippet = (result.Snippet ?? "").Replace('\n', ' ').Replace('\r', ' ');
            var marked = new bool[snippet.Length];
            // Highlight ranges are clipped to the snippet. For example, (5, 3) on a 6-character
            // snippet marks only index 5, and null highlights mark nothing.
            foreach (var (start, length) in result.Highlights ?? new (int, int)[0])
                for (int i = Math.Max(0, start); i < Math.Min(snippet.Length, start + length); i++) marked[i] = true;
            // Trailing spaces are measured, so runs join without losing the space between them; the
            // typographic format's NoClip is cleared, so the last run stops at the margin.
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                format.FormatFlags = (format.FormatFlags | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap) & ~StringFormatFlags.NoClip;
                float x = area.Left;
                // Drawing stops once x reaches the right edge, even if text remains.
                for (int runStart = 0; runStart < snippet.Length && x < area.Right;)
                {
                    int runEnd = runStart;
                    while (runEnd < snippet.Length && marked[runEnd] == marked[runStart]) runEnd++;
                    string run = snippet.Substring(runStart, runEnd - runStart);
                    float width = g.MeasureString(run, font, PointF.Empty, format).Width;
                    // The box is cut to the room left, so a highlight never paints past the
                    // margin.
                    var box = new RectangleF(x, area.Top, Math.Min(width, area.Right - x), area.Height);
                    if (marked[runStart])
                        using (var mark = new SolidBrush(selected ? UiStyle.Surface : UiStyle.Tint)) g.FillRectangle(mark, box);
                    using (var ink = new SolidBrush(marked[runStart] ? UiStyle.Accent : UiStyle.Ink)) g.DrawString(run, font, ink, box, format);
                    // x moves by the full measured width, so a cut-off run pushes x past the edge
                    // and ends the loop.
                    x += width;
                    runStart = runEnd;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removing the handler means the indexer no longer refers to this panel or posts
                // queries to it.
                Indexer.Instance.IndexUpdated -= _indexUpdated;
                _statusTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

/*
 * Lays out a two-column grid with a header, a contents list on the left, a read-only text page on
 * the right and a close button below. Each contents entry is tied by its row index to a
 * HelpContent section id. Changing the selection runs ShowSection, which fetches that section's
 * HTML, strips the tags and writes the plain text into the page. Selecting the first entry at the
 * end of the constructor fills the page on opening. Two entries can share a section id, so both
 * show the same page.
 */
using System.Drawing;
using System.Windows.Forms;
using OneNoteSearch.Localization;
using OneNoteSearch.Search;

namespace OneNoteSearch.UI
{
    /// <summary>
    /// The help screen: a contents list of HelpContent's sections beside the picked section's
    /// text. The pages are shown as plain text, since no HTML control renders under Mono.
    /// </summary>
    internal sealed class HelpWindow : Form
    {
        // Contents entries: the Loc key of the label and the HelpContent section id; null is the
        // intro page. Features opens its first topic.
        private static readonly string[,] Sections =
        {
            { "Help.About", null },
            { "Help.QuickStart", "quickstart" },
            { "Help.Features", "feat_search" },
            { "Help.FeatureSearch", "feat_search" },
            { "Help.FeatureSyntax", "feat_syntax" },
            { "Help.FeatureRebuild", "feat_rebuild" },
            { "Help.Settings", "settings" },
            { "Help.Shortcuts", "shortcuts" },
            { "Help.FAQ", "faq" },
        };

        private readonly ListBox _contents;
        private readonly TextBox _page;

        public HelpWindow()
        {
            Text = Loc.S("Help.Title");
            Font = UiStyle.Font(10F);
            ForeColor = UiStyle.Ink;
            BackColor = UiStyle.Canvas;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // Sizes below are written for 96 DPI and are scaled to the screen's DPI when the form
            // loads.
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(820, 560);
            MinimumSize = new Size(600, 420);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false; ShowIcon = false; MinimizeBox = false;

            // Columns are a fixed 210-pixel contents pane and the rest for the page; rows are the
            // header, a filling middle row and the button row.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(18) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            var header = UiStyle.Label(Loc.S("Help.Header"), 18, true);
            root.Controls.Add(header, 0, 0); root.SetColumnSpan(header, 2);

            var nav = new Panel { Dock = DockStyle.Fill, BackColor = UiStyle.Surface, Padding = new Padding(12), Margin = new Padding(0, 0, 12, 0) };
            _contents = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = UiStyle.Surface, ForeColor = UiStyle.Ink, ItemHeight = 24 };
            // Rows whose key starts with "Help.Feature" are indented by four spaces as sub-topics,
            // except "Help.Features" itself. For example, "Help.FeatureSyntax" is indented and
            // "Help.Features" is not.
            for (int i = 0; i < Sections.GetLength(0); i++)
                _contents.Items.Add((Sections[i, 0].StartsWith("Help.Feature") && Sections[i, 0] != "Help.Features" ? "    " : "") + Loc.S(Sections[i, 0]));
            // The selected index is also the row in Sections, because the list is filled in the
            // same order.
            _contents.SelectedIndexChanged += (s, e) => ShowSection(_contents.SelectedIndex);
            var contentsLabel = UiStyle.Label(Loc.S("Help.Contents"), 10, true);
            contentsLabel.Dock = DockStyle.Top; contentsLabel.ForeColor = UiStyle.Muted;
            // Docking lays out the last-added control first, so the label takes the top and the
            // list added before it fills what remains.
            nav.Controls.Add(_contents); nav.Controls.Add(contentsLabel);
            root.Controls.Add(nav, 0, 1);

            var surface = new SurfacePanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            _page = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, BackColor = UiStyle.Surface, ForeColor = UiStyle.Ink, Font = UiStyle.Font(11F),
            };
            surface.Controls.Add(_page);
            root.Controls.Add(surface, 1, 1);

            var close = UiStyle.Button(Loc.S("Common.Close"), true);
            close.DialogResult = DialogResult.Cancel; close.Anchor = AnchorStyles.Right; close.Margin = new Padding(0, 14, 0, 0);
            root.Controls.Add(close, 1, 2);
            // Esc triggers Close.
            CancelButton = close;

            // This must come after _page exists, because setting the index raises
            // SelectedIndexChanged and ShowSection writes to _page. Index 0 passes a null section
            // id, which gives the intro page.
            _contents.SelectedIndex = 0;
        }

        private void ShowSection(int index)
        {
            // SelectedIndex is -1 when nothing is selected, which has no row in Sections.
            if (index < 0) return;
            // A multiline TextBox breaks lines only on "\r\n", and doubling the break leaves a
            // blank line between paragraphs. For example, "a\nb" becomes "a\r\n\r\nb".
            _page.Text = TextExtractor.StripHtml(HelpContent.GetHtml(Sections[index, 1])).Replace("\n", "\r\n\r\n");
            // This puts the caret at the start of the text with nothing selected.
            _page.Select(0, 0);
        }
    }
}

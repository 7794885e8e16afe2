/*
 * Pins down the search rules by building small in-memory indexes from hand-made pages and checking
 * what QueryEngine.Search returns: page order, scores, snippets and highlight spans. The same file
 * covers the bigram candidate lookup that narrows the pages to scan, the text extraction from page
 * XML, and the flattening of the notebook hierarchy into page entries. Each test builds its own
 * index, so no state is shared between tests.
 */
using System;
using System.IO;
using System.Linq;
using OneNoteSearch.OneNote;
using OneNoteSearch.Search;
using Xunit;

namespace OneNoteSearch.Tests
{
    /// <summary>The rules the search panel rests on: parsing, ranking, snippets, candidates, extraction.</summary>
    public class SearchRulesTests
    {
        /// <summary>
        /// Default modification time for test pages, far enough in the past that the ranking test
        /// shows these pages scoring their bare occurrence counts.
        /// </summary>
        private static readonly DateTime Old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static PageEntry Page(string id, string title, string text = null, string notebook = "Work", string section = "Work/Projects", DateTime? modified = null)
        {
            return new PageEntry { PageId = id, Title = title, Text = text, Notebook = notebook, SectionPath = section, LastModified = modified ?? Old };
        }

        /// <summary>
        /// Returns page ids in ranked order, so assertions check ordering as well as membership.
        /// </summary>
        private static string[] Ids(SearchIndex index, string query, int max = 50)
        {
            return QueryEngine.Search(index, query, max).Select(r => r.Page.PageId).ToArray();
        }

        [Fact]
        public void QuerySyntaxCombinesTermsPhrasesAndFilters()
        {
            var index = SearchIndex.Build(new[]
            {
                Page("a", "Budget meeting", "project review in march"),
                Page("b", "Travel", "budget for the project review", "Home", "Home/Trips"),
                Page("c", "Notes", "review the project, budget later", "Home", "Home/Archive/Old"),
            });
            // Terms are ANDed and matched without regard to case, across title and body.
            Assert.Equal(new[] { "a", "b", "c" }, Ids(index, "budget review"));
            // A phrase must appear contiguously: page c has both words but only as "review the
            // project".
            Assert.Equal(new[] { "a", "b" }, Ids(index, "\"project review\""));
            // The title prefix is case-insensitive and checks only the title, so page b's body hit
            // does not count.
            Assert.Equal(new[] { "a" }, Ids(index, "T:budget"));
            Assert.Equal(new[] { "b", "c" }, Ids(index, "b:home budget"));
            // The section filter matches a case-insensitive substring of the path
            // "Home/Archive/Old".
            Assert.Equal(new[] { "c" }, Ids(index, "s:ARCHIVE"));
            // Two notebook filters must both hold, and no page is in two notebooks.
            Assert.Empty(Ids(index, "b:home b:work"));
            // An empty phrase and an empty filter give no results rather than matching everything.
            Assert.Empty(Ids(index, "\"\" t:"));
            Assert.Empty(Ids(index, "budget zebra"));
            // An unknown prefix is kept as a literal term including its colon.
            Assert.Equal(new[] { "x:y" }, QueryEngine.Search(SearchIndex.Build(new[] { Page("d", "x:y") }), "x:y").Single().MatchTerms);
            // Backslash-escaped quotes inside a phrase become literal quote characters in the
            // match term.
            Assert.Equal(new[] { "say \"hi\"" }, QueryEngine.Search(SearchIndex.Build(new[] { Page("e", "say \"hi\" now") }), "\"say \\\"hi\\\"\"").Single().MatchTerms);
        }

        [Fact]
        public void RankingPrefersTitlesThenOccurrencesThenRecencyThenPageId()
        {
            // Captured once so both recency ages are measured from the same instant.
            var now = DateTime.UtcNow;
            var index = SearchIndex.Build(new[]
            {
                Page("body5", "Other", "plan plan plan plan plan plan plan"),
                Page("title", "Plan"),
                Page("body2", "Other", "plan and plan"),
                Page("recent2", "Other", "plan plan", modified: now.AddDays(-3)),
                Page("month2", "Other", "plan plan", modified: now.AddDays(-20)),
                Page("tie-b", "Other", "plan"),
                Page("tie-a", "Other", "plan"),
            });
            var results = QueryEngine.Search(index, "plan");
            Assert.Equal(new[] { "title", "body5", "recent2", "month2", "body2", "tie-a", "tie-b" }, results.Select(r => r.Page.PageId));
            // A title hit gives 10. Body occurrences are capped, so 7 gives 5. Recent edits
            // multiply: 2×1.5=3 at 3 days old and 2×1.2=2.4 at 20 days. Ties at 1 fall back to
            // ascending page id.
            Assert.Equal(new[] { 10, 5, 3, 2.4, 2, 1, 1 }, results.Select(r => Math.Round(r.Score, 6)));
            Assert.True(results[0].TitleHit);
            // A title-only query for the same word scores 20, twice the title hit of a bare term.
            Assert.Equal(20, QueryEngine.Search(index, "t:\"plan\"").Single().Score);
            Assert.Equal(new[] { "title", "body5" }, Ids(index, "plan", 2));
            // A limit of zero yields nothing rather than being treated as unlimited.
            Assert.Empty(Ids(index, "plan", 0));
        }

        [Fact]
        public void SnippetWindowStartsBeforeTheFirstMatchAndHighlightsEveryOccurrence()
        {
            // The first "Alpha" starts at index 101 and "ALPHA" at 112.
            var text = new string('x', 100) + " Alpha beta ALPHA " + new string('y', 200);
            var index = SearchIndex.Build(new[] { Page("p", "Alpha title", text), Page("q", "Gamma alpha") });
            var result = QueryEngine.Search(index, "alpha t:title").Single();
            // The window starts 40 characters before the first match (101−40=61) and spans 120
            // characters.
            Assert.Equal(text.Substring(61, 120), result.Snippet);
            // Offsets are relative to the snippet: 101−61=40 and 112−61=51. The differently cased
            // second occurrence is highlighted too.
            Assert.Equal(new[] { (40, 5), (51, 5) }, result.Highlights);
            var titleOnly = QueryEngine.Search(index, "t:gamma alpha").Single();
            // With no body text the title serves as the snippet, and the title-filter term is
            // highlighted alongside the plain term.
            Assert.Equal("Gamma alpha", titleOnly.Snippet);
            Assert.Equal(new[] { (0, 5), (6, 5) }, titleOnly.Highlights);
        }

        [Fact]
        public void CandidatesNarrowByBigramsAndShortTermsScanEveryPage()
        {
            var index = SearchIndex.Build(new[] { Page("a", "abcd"), Page("b", "ab bc cd"), Page("c", "a c") });
            // A single character has no bigram, so null means no narrowing and every page is
            // scanned.
            Assert.Null(index.GetCandidates("A"));
            // Results are positions in build order. Both pages contain all the bigrams ab, bc and
            // cd, even though only page 0 contains "abcd".
            Assert.Equal(new[] { 0, 1 }, index.GetCandidates("ABCD"));
            Assert.Empty(index.GetCandidates("AX"));
            // The bigram candidate "ab bc cd" is dropped by the real substring check.
            Assert.Equal(new[] { "a" }, Ids(index, "abcd"));
            // A one-letter term scans every page and finds "c" in all three.
            Assert.Equal(new[] { "a", "b", "c" }, Ids(index, "c"));
        }

        [Fact]
        public void PageContentIsValidatedAndCutAtTheKbLimitWithoutSplittingCharacters()
        {
            string Xml(string id, string modified, string body) =>
                "<one:Page xmlns:one=\"" + HierarchyReader.OneNs + "\" ID=\"" + id + "\"" + (modified == null ? "" : " lastModifiedTime=\"" + modified + "\"") + ">"
                + "<one:Title><one:OE><one:T>Title</one:T></one:OE></one:Title>" + body + "</one:Page>";
            // The CDATA holds markup: <br/> must become a line break, &amp; must be decoded and
            // the span tags dropped, and an empty T must add no line.
            var body = "<one:Outline><one:OEChildren><one:OE><one:T><![CDATA[a<br/>b &amp; <span>c</span>]]></one:T></one:OE><one:OE><one:T></one:T></one:OE><one:OE><one:T>second</one:T></one:OE></one:OEChildren></one:Outline>";
            // The expected id is "p1" and the limit is 4 KB.
            var text = TextExtractor.ExtractContent(Xml("p1", "2026-01-02T03:04:05.000Z", body), "p1", 4, out DateTime modified, out bool truncated);
            // The page title is not part of the extracted content.
            Assert.Equal("a\nb & c\nsecond", text);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), modified);
            Assert.False(truncated);
            // A page whose ID differs from the requested one is rejected.
            Assert.Throws<InvalidDataException>(() => TextExtractor.ExtractContent(Xml("p2", "2026-01-02T03:04:05Z", body), "p1", 4, out modified, out truncated));
            // A missing lastModifiedTime is rejected rather than defaulted.
            Assert.Throws<InvalidDataException>(() => TextExtractor.ExtractContent(Xml("p1", null, body), "p1", 4, out modified, out truncated));

            // Each CJK character takes 3 bytes in UTF-8, so 4096/3 leaves 1365 whole characters
            // and the emoji is cut off.
            var chinese = string.Concat(Enumerable.Repeat("预算", 700)) + "😀";
            var big = "<one:OE><one:T>" + chinese + "</one:T></one:OE>";
            var cut = TextExtractor.ExtractContent(Xml("p1", "2026-01-02T03:04:05Z", big), "p1", 4, out modified, out truncated);
            Assert.True(truncated);
            Assert.Equal(1365, cut.Length);
            // 4095 bytes plus a 4-byte emoji would exceed 4096, so the whole surrogate pair is
            // dropped rather than half of it.
            var emoji = TextExtractor.ExtractContent(Xml("p1", "2026-01-02T03:04:05Z", "<one:OE><one:T>" + new string('a', 4095) + "😀</one:T></one:OE>"), "p1", 4, out modified, out truncated);
            Assert.Equal(4095, emoji.Length);
        }

        [Fact]
        public void HierarchyIsFlattenedWithGroupPathsAndWithoutTheRecycleBin()
        {
            // The notebook name is padded with spaces to check that it is trimmed.
            var xml = "<one:Notebooks xmlns:one=\"" + HierarchyReader.OneNs + "\"><one:Notebook name=\" Work \">"
                + "<one:Section name=\"Inbox\"><one:Page ID=\"1\" name=\"A\" lastModifiedTime=\"2026-05-01T10:00:00Z\"/><one:Page ID=\"2\" name=\"Gone\" isInRecycleBin=\"true\"/></one:Section>"
                + "<one:SectionGroup name=\"Archive\"><one:SectionGroup name=\"2025\"><one:Section name=\"Q1\"><one:Page ID=\"3\" name=\"B\" lastModifiedTime=\"bad\"/></one:Section></one:SectionGroup></one:SectionGroup>"
                + "<one:SectionGroup name=\"OneNote_RecycleBin\" isInRecycleBin=\"true\"><one:Section name=\"Deleted\"><one:Page ID=\"4\" name=\"C\"/></one:Section></one:SectionGroup>"
                + "</one:Notebook></one:Notebooks>";
            var pages = HierarchyReader.GetPages(xml);
            // Nested section groups join into the path. Pages and groups flagged isInRecycleBin
            // are skipped.
            Assert.Equal(new[] { "1|A|Work|Work/Inbox", "3|B|Work|Work/Archive/2025/Q1" }, pages.Select(p => p.PageId + "|" + p.Title + "|" + p.Notebook + "|" + p.SectionPath));
            Assert.Equal(new DateTime(2026, 5, 1, 10, 0, 0, DateTimeKind.Utc), pages[0].LastModified);
            // An unparsable timestamp becomes DateTime.MinValue instead of failing the page.
            Assert.Equal(DateTime.MinValue, pages[1].LastModified);
            // Malformed XML yields an empty list instead of throwing.
            Assert.Empty(HierarchyReader.GetPages("<not xml"));
        }
    }
}

/*
 * Runs a text query against a SearchIndex and returns up to maxResults ranked results with
 * snippets. Search parses the raw string into terms and b: or s: filters, then narrows the pages
 * by intersecting each term's bigram candidate list from the index. It scores those candidates or,
 * when no term yields a list, every page. ScorePage enforces the filters, requires every term to
 * match, adds title and body weights and a recency multiplier, and inserts the page into a list
 * kept sorted by binary search and capped at maxResults. BuildSnippet then cuts a window around
 * the earliest match and records highlight offsets. Cancellation is checked per term and per page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OneNoteSearch.Search
{
    internal static class QueryEngine
    {
        public static IReadOnlyList<SearchResult> Search(SearchIndex index, string rawQuery, int maxResults = 50, CancellationToken cancellation = default)
        {
            if (index == null || string.IsNullOrWhiteSpace(rawQuery) || maxResults <= 0)
            {
                // A null index, a blank query or a non-positive maxResults gives an empty result,
                // not an error.
                return new SearchResult[0];
            }

            ParsedQuery query = Parse(rawQuery);
            if (query.Terms.Count == 0 && query.NotebookFilters.Count == 0 && query.SectionFilters.Count == 0)
            {
                // A query made only of empty tokens, such as a bare "t:", has nothing to match.
                return new SearchResult[0];
            }

            int[] candidates = null;
            foreach (QueryTerm term in query.Terms)
            {
                if (term.Text.Length < 2)
                {
                    // One-character terms cannot narrow candidates because the index only stores
                    // two-character keys, but ScorePage still requires them to match.
                    continue;
                }

                cancellation.ThrowIfCancellationRequested();
                int[] termCandidates = index.GetCandidates(term.Folded);
                // Null means the index cannot narrow for this term, so the current candidate set
                // is kept unchanged.
                if (termCandidates == null)
                {
                    continue;
                }

                if (termCandidates.Length == 0)
                {
                    // An empty list means some character pair of the term occurs in no page, so no
                    // page can match and the search stops early.
                    return new SearchResult[0];
                }

                // Posting arrays hold page indices in ascending order, which the merge in
                // Intersect relies on.
                candidates = candidates == null ? termCandidates : Intersect(candidates, termCandidates);
                if (candidates.Length == 0)
                {
                    return new SearchResult[0];
                }
            }

            List<ScoredPage> hits = new List<ScoredPage>();
            DateTime now = DateTime.UtcNow;

            if (candidates == null)
            {
                // No term narrowed the set (only filters or one-character terms), so every page is
                // scored.
                for (int pageIndex = 0; pageIndex < index.PageCount; pageIndex++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    ScorePage(index, pageIndex, query, hits, maxResults, now);
                }
            }
            else
            {
                foreach (int pageIndex in candidates)
                {
                    cancellation.ThrowIfCancellationRequested();
                    ScorePage(index, pageIndex, query, hits, maxResults, now);
                }
            }

            if (hits.Count == 0)
            {
                return new SearchResult[0];
            }

            // hits is already sorted best first and capped, so the first count entries are the
            // answer.
            int count = Math.Min(maxResults, hits.Count);
            List<SearchResult> results = new List<SearchResult>(count);
            // Every result gets the original, unfolded text of all terms, title-only ones
            // included.
            string[] terms = query.Terms.Select(t => t.Text).ToArray();
            for (int i = 0; i < count; i++)
            {
                ScoredPage hit = hits[i];
                PageEntry entry = index.Pages[hit.Index];
                SearchResult result = new SearchResult
                {
                    Page = entry,
                    Score = hit.Score,
                    TitleHit = hit.TitleHit,
                    MatchTerms = terms
                };
                BuildSnippet(index, hit.Index, query, result);
                results.Add(result);
            }

            return results;
        }

        private static void ScorePage(SearchIndex index, int pageIndex, ParsedQuery query, List<ScoredPage> hits, int maxResults, DateTime now)
        {
            PageEntry entry = index.Pages[pageIndex];

            // Filters combine with AND: a page must contain every notebook filter and every
            // section filter as a case-insensitive substring.
            if (query.NotebookFilters.Any(filter => !MatchFilter(entry.Notebook, filter)))
            {
                return;
            }

            if (query.SectionFilters.Any(filter => !MatchFilter(entry.SectionPath, filter)))
            {
                return;
            }

            // Both strings are upper-case folded; the text string starts with the title, then a
            // newline, then the body.
            string titleUpper = index.GetUpperTitle(pageIndex);
            string textUpper = index.GetUpperText(pageIndex);

            ITermMatcher matcher = OrdinalIgnoreCaseMatcher.Instance;

            // A filter-only query gives each passing page a base score of 1 so it survives the
            // score check below.
            double score = query.Terms.Count == 0 ? 1.0 : 0.0;
            bool titleHit = false;

            foreach (QueryTerm term in query.Terms)
            {
                string needle = term.Folded;

                if (term.TitleOnly)
                {
                    // A title-only term that is missing from the title rejects the page; a match
                    // adds 10, or 20 for a quoted phrase.
                    if (!matcher.TryMatch(titleUpper, needle, out _, out _))
                    {
                        return;
                    }

                    score += term.IsPhrase ? 20 : 10;
                    titleHit = true;
                    continue;
                }

                bool inTitle = matcher.TryMatch(titleUpper, needle, out _, out _);

                bool inText = false;
                int hitCount = 0;
                const int maxCountedOccurrences = 5;
                if (!inTitle)
                {
                    int searchFrom = 0;
                    // Counts non-overlapping body occurrences, at most 5; for needle "AA" in text
                    // "AAAA" the count is 2 because the search resumes after each match.
                    while (hitCount < maxCountedOccurrences && searchFrom <= textUpper.Length - needle.Length)
                    {
                        int occurrence = textUpper.IndexOf(needle, searchFrom, StringComparison.Ordinal);
                        if (occurrence < 0)
                        {
                            break;
                        }

                        hitCount++;
                        inText = true;
                        searchFrom = occurrence + needle.Length;
                    }
                }

                if (!inTitle && !inText)
                {
                    // Every term must be found somewhere, so one missing term rejects the page.
                    return;
                }

                // A title match is worth a flat 10, whatever the body count; otherwise the term
                // scores its occurrence count of 1 to 5. A phrase found 3 times in the body scores
                // 3 doubled to 6.
                double termScore = inTitle ? 10.0 : Math.Min(hitCount, maxCountedOccurrences);
                if (inTitle)
                {
                    titleHit = true;
                }

                if (term.IsPhrase)
                {
                    termScore *= 2;
                }

                score += termScore;
            }

            if (entry.LastModified != DateTime.MinValue)
            {
                // Pages edited within 7 days get ×1.5 and within 30 days ×1.2: a score of 12 for a
                // page edited 3 days ago becomes 18. A future date gives a negative age and also
                // gets ×1.5.
                double ageDays = (now - entry.LastModified.ToUniversalTime()).TotalDays;
                if (ageDays <= 7)
                {
                    score *= 1.5;
                }
                else if (ageDays <= 30)
                {
                    score *= 1.2;
                }
            }

            if (score <= 0)
            {
                return;
            }

            ScoredPage candidate = new ScoredPage { Index = pageIndex, Score = score, TitleHit = titleHit };
            // Binary search for the insertion point. Order is higher score first, then newer
            // LastModified, then smaller PageId by ordinal compare. An existing entry that ranks
            // ahead or ties completely gives order >= 0, so the new page goes after it and earlier
            // inserts keep their place.
            int insertAt = 0;
            int high = hits.Count;
            while (insertAt < high)
            {
                int probe = insertAt + (high - insertAt) / 2;
                ScoredPage other = hits[probe];
                int order = other.Score.CompareTo(score);
                if (order == 0)
                {
                    order = index.Pages[other.Index].LastModified.CompareTo(entry.LastModified);
                }
                if (order == 0)
                {
                    order = -string.CompareOrdinal(index.Pages[other.Index].PageId, entry.PageId);
                }

                if (order >= 0)
                {
                    insertAt = probe + 1;
                }
                else
                {
                    high = probe;
                }
            }

            // Pages that would land beyond the cap are dropped without inserting.
            if (insertAt >= maxResults)
            {
                return;
            }

            hits.Insert(insertAt, candidate);

            // Dropping the last entry keeps the list at no more than maxResults.
            if (hits.Count > maxResults)
            {
                hits.RemoveAt(hits.Count - 1);
            }
        }

        private static void BuildSnippet(SearchIndex index, int pageIndex, ParsedQuery query, SearchResult result)
        {
            PageEntry entry = index.Pages[pageIndex];
            string text = entry.Text;
            if (string.IsNullOrEmpty(text))
            {
                // Pages without body text show their title as the snippet.
                text = entry.Title;
            }

            if (string.IsNullOrEmpty(text))
            {
                result.Snippet = string.Empty;
                result.Highlights = new (int, int)[0];
                return;
            }

            // ToUpperInvariant maps each char to one char, so positions found in the folded text
            // line up with the original text.
            string textUpper = SearchIndex.Fold(text);
            ITermMatcher matcher = OrdinalIgnoreCaseMatcher.Instance;
            int firstMatch = -1;

            foreach (QueryTerm term in query.Terms)
            {
                // Title-only terms count only when the snippet source is the title itself.
                if (term.TitleOnly && text != entry.Title)
                {
                    continue;
                }

                if (matcher.TryMatch(textUpper, term.Folded, out int position, out _) && (firstMatch < 0 || position < firstMatch))
                {
                    firstMatch = position;
                }
            }

            // The window starts 40 characters before the earliest match and is up to 120 long: a
            // match at 100 in a 500-character text gives 60 to 180. With no match the first 120
            // characters are used.
            int start = firstMatch < 0 ? 0 : Math.Max(0, firstMatch - 40);
            int end = Math.Min(text.Length, start + 120);
            string snippet = text.Substring(start, end - start);

            List<(int, int)> highlights = new List<(int, int)>();
            // Highlights are (offset, length) pairs relative to the snippet start and are only
            // built when some term matched. Hits of different terms may overlap.
            if (firstMatch >= 0)
            {
                string snippetUpper = textUpper.Substring(start, end - start);
                foreach (QueryTerm term in query.Terms)
                {
                    if (term.TitleOnly && text != entry.Title)
                    {
                        continue;
                    }

                    string needle = term.Folded;
                    int offset = 0;
                    // Only matches that lie wholly inside the window are found, because the search
                    // runs on the cut snippet.
                    while (offset <= snippetUpper.Length - needle.Length)
                    {
                        int hit = snippetUpper.IndexOf(needle, offset, StringComparison.Ordinal);
                        if (hit < 0)
                        {
                            break;
                        }

                        highlights.Add((hit, needle.Length));
                        offset = hit + needle.Length;
                    }
                }
            }

            result.Snippet = snippet;
            result.Highlights = highlights.ToArray();
        }

        private static bool MatchFilter(string value, string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                // An empty filter accepts any value; a non-empty filter never matches a null or
                // empty value.
                return true;
            }

            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return value.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static int[] Intersect(int[] a, int[] b)
        {
            // Merges two ascending arrays in a single pass: [1,3,5] and [3,4,5] give [3,5].
            List<int> result = new List<int>(Math.Min(a.Length, b.Length));
            int i = 0;
            int j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (a[i] == b[j])
                {
                    result.Add(a[i]);
                    i++;
                    j++;
                }
                else if (a[i] < b[j])
                {
                    i++;
                }
                else
                {
                    j++;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Splits the query on whitespace into tokens. A token may start with t:, b: or s: in
        /// either case, then an optional quoted phrase in which \" and \\ are escapes. For example,
        /// t:"Q3 plan" b:work budget gives a title-only phrase "Q3 plan", notebook filter "WORK"
        /// and term "budget". A quote that is never closed runs to the end of the input.
        /// </summary>
        private static ParsedQuery Parse(string raw)
        {
            ParsedQuery parsed = new ParsedQuery();
            int i = 0;
            while (i < raw.Length)
            {
                while (i < raw.Length && char.IsWhiteSpace(raw[i]))
                {
                    i++;
                }

                if (i >= raw.Length)
                {
                    break;
                }

                char prefix = '\0';
                // A prefix is recognised only when one of those letters is followed directly by a
                // colon; any other "x:" stays part of the term.
                if (i + 1 < raw.Length && raw[i + 1] == ':' && "tbs".Contains(char.ToLowerInvariant(raw[i])))
                {
                    prefix = char.ToLowerInvariant(raw[i]);
                    i += 2;
                }

                // A token counts as a phrase only when the quote comes right at its start or right
                // after the prefix.
                bool quoted = i < raw.Length && raw[i] == '"';
                if (quoted)
                {
                    i++;
                }

                System.Text.StringBuilder builder = new System.Text.StringBuilder();
                while (i < raw.Length)
                {
                    char c = raw[i];
                    if (quoted && c == '"')
                    {
                        i++;
                        break;
                    }

                    if (!quoted && char.IsWhiteSpace(c))
                    {
                        break;
                    }

                    if (c == '\\' && i + 1 < raw.Length && (raw[i + 1] == '"' || raw[i + 1] == '\\'))
                    {
                        // The backslash is dropped and the escaped quote or backslash is kept
                        // literally; inside a phrase this stops an escaped quote from ending it.
                        c = raw[++i];
                    }

                    builder.Append(c);
                    i++;
                }

                string text = builder.ToString().Trim();
                if (text.Length == 0)
                {
                    // Tokens that are empty after trimming, such as "" or "   " in quotes, are
                    // dropped.
                    continue;
                }

                string folded = SearchIndex.Fold(text);
                // Filters are stored folded; terms keep both the typed text and the folded form.
                if (prefix == 'b')
                {
                    parsed.NotebookFilters.Add(folded);
                }
                else if (prefix == 's')
                {
                    parsed.SectionFilters.Add(folded);
                }
                else
                {
                    parsed.Terms.Add(new QueryTerm
                    {
                        Text = text,
                        Folded = folded,
                        TitleOnly = prefix == 't',
                        IsPhrase = quoted
                    });
                }
            }

            return parsed;
        }

        /// <summary>
        /// Text is what the user typed and goes to MatchTerms; Folded is the upper-case form used
        /// for all matching.
        /// </summary>
        private sealed class QueryTerm
        {
            public string Text;
            public string Folded;
            public bool TitleOnly;
            public bool IsPhrase;
        }

        private sealed class ParsedQuery
        {
            public List<QueryTerm> Terms = new List<QueryTerm>();
            public readonly List<string> NotebookFilters = new List<string>();
            public readonly List<string> SectionFilters = new List<string>();
        }

        /// <summary>
        /// Working entry for ranking: the page's position in the index, its score and whether any
        /// term matched the title.
        /// </summary>
        private sealed class ScoredPage
        {
            public int Index;
            public double Score;
            public bool TitleHit;
        }
    }
}

/*
 * Immutable in-memory index over copies of page entries, used by QueryEngine. Build folds each
 * title and body to upper case and stores per page the folded title and the folded title, newline
 * and body. For every distinct pair of adjacent characters it records the ascending list of pages
 * containing it. GetCandidates returns the pages that hold every pair of a folded term, a superset
 * of the pages holding the term, which QueryEngine then checks by substring search. PageEntry also
 * carries fields describing its indexing state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OneNoteSearch.Search
{
    internal sealed class PageEntry
    {
        public string PageId;
        public string Title;
        public string Notebook;
        public string SectionPath;
        public DateTime LastModified;
        public string Text;
        public DateTime IndexedModified;
        public DateTime IndexedAtUtc;
        public DateTime RetryAfterUtc;
        public string LastError;
        public bool Truncated;
        public int TextLimitKb;

        /// <summary>
        /// True as soon as any text is set, an empty string included.
        /// </summary>
        public bool ContentIndexed => Text != null;

        /// <summary>
        /// Current means content is present, was indexed at a recorded time, and was taken from a
        /// version no older than the page's LastModified.
        /// </summary>
        public bool ContentCurrent => Text != null
                                      && IndexedAtUtc != DateTime.MinValue
                                      && IndexedModified >= LastModified;

        internal PageEntry Copy()
        {
            // Shallow copy; every field is a value type or a string, so changing the copy's fields
            // does not affect the original.
            return (PageEntry)MemberwiseClone();
        }
    }

    internal sealed class SearchIndex
    {
        private readonly PageEntry[] _pages;
        private readonly string[] _upperText;
        private readonly string[] _upperTitle;
        /// <summary>
        /// Keys come from BigramKey; each array lists page indices in ascending order without
        /// duplicates.
        /// </summary>
        private readonly Dictionary<int, int[]> _postings;

        private SearchIndex(PageEntry[] pages, string[] upperText, string[] upperTitle, Dictionary<int, int[]> postings)
        {
            _pages = pages;
            _upperText = upperText;
            _upperTitle = upperTitle;
            _postings = postings;
        }

        public IReadOnlyList<PageEntry> Pages => _pages;

        public int PageCount => _pages.Length;

        public string GetUpperText(int pageIndex)
        {
            return _upperText[pageIndex];
        }

        public string GetUpperTitle(int pageIndex)
        {
            return _upperTitle[pageIndex];
        }

        public int[] GetCandidates(string term)
        {
            if (term == null || term.Length < 2)
            {
                // Null tells the caller this term cannot narrow the search, which is different
                // from an empty array meaning no page can match.
                return null;
            }

            List<int[]> lists = new List<int[]>(term.Length - 1);
            for (int i = 0; i + 1 < term.Length; i++)
            {
                // One absent pair rules out every page, so an empty array is returned without
                // looking at the rest.
                if (!_postings.TryGetValue(BigramKey(term[i], term[i + 1]), out int[] list))
                {
                    return new int[0];
                }

                lists.Add(list);
            }

            if (lists.Count == 0)
            {
                return null;
            }

            if (lists.Count == 1)
            {
                return lists[0];
            }

            // "ABCD" gives the lists for AB, BC and CD; the shortest one is the starting set so
            // the intermediate results stay small.
            int[] shortest = lists[0];
            int shortestIndex = 0;
            for (int i = 1; i < lists.Count; i++)
            {
                if (lists[i].Length < shortest.Length)
                {
                    shortest = lists[i];
                    shortestIndex = i;
                }
            }

            int[] current = shortest;
            for (int i = 0; i < lists.Count; i++)
            {
                if (i == shortestIndex)
                {
                    continue;
                }

                current = Intersect(current, lists[i]);
                if (current.Length == 0)
                {
                    return current;
                }
            }

            return current;
        }

        private static int[] Intersect(int[] a, int[] b)
        {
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

        public static SearchIndex Build(IReadOnlyList<PageEntry> pages)
        {
            // Entries are copied, so later changes to the caller's objects do not alter an index
            // already built.
            PageEntry[] materialized = pages.Select(page => page.Copy()).ToArray();
            int count = materialized.Length;
            string[] upperText = new string[count];
            string[] upperTitle = new string[count];

            Dictionary<int, List<int>> postings = new Dictionary<int, List<int>>();
            for (int i = 0; i < count; i++)
            {
                string title = Fold(materialized[i].Title ?? string.Empty);
                string body = Fold(materialized[i].Text ?? string.Empty);
                upperTitle[i] = title;
                // The title is included in the text string, so pairs from title and body are both
                // indexed, along with the pairs that contain the joining newline.
                upperText[i] = body.Length > 0 ? title + "\n" + body : title;

                if (upperText[i].Length < 2)
                {
                    // Pages shorter than two characters get no postings but stay in Pages and are
                    // still scored in full scans.
                    continue;
                }

                // The set adds each page at most once per pair; since i only grows, every posting
                // list comes out ascending.
                HashSet<int> seen = new HashSet<int>();
                string text = upperText[i];
                for (int j = 0; j + 1 < text.Length; j++)
                {
                    int key = BigramKey(text[j], text[j + 1]);
                    if (!seen.Add(key))
                    {
                        continue;
                    }

                    if (!postings.TryGetValue(key, out List<int> list))
                    {
                        list = new List<int>();
                        postings[key] = list;
                    }

                    list.Add(i);
                }
            }

            Dictionary<int, int[]> compact = new Dictionary<int, int[]>(postings.Count);
            foreach (KeyValuePair<int, List<int>> item in postings)
            {
                compact[item.Key] = item.Value.ToArray();
            }

            return new SearchIndex(materialized, upperText, upperTitle, compact);
        }

        public static string Fold(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Invariant upper-casing keeps folding the same in every culture, and it maps char by
            // char, so the length is unchanged.
            return text.ToUpperInvariant();
        }

        public static int BigramKey(char c1, char c2)
        {
            // The first char goes in the high 16 bits and the second in the low 16, so each
            // ordered pair gets a distinct key: 'A' (0x41) and 'B' (0x42) give 0x00410042.
            return (c1 << 16) | c2;
        }
    }
}

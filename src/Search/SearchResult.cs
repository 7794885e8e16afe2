using System.Collections.Generic;

namespace OneNoteSearch.Search {
    /// <summary>Query evidence: the matched page with its score, snippet and highlights.</summary>
    internal sealed class SearchResult {
        public PageEntry Page;
        public double Score;
        public string Snippet;
        /// <summary>
        /// Each pair marks a matched range within the text; the meaning of the two numbers is set
        /// by the code that fills it.
        /// </summary>
        public (int, int)[] Highlights;
        public bool TitleHit;
        public IReadOnlyList<string> MatchTerms;
    }
}

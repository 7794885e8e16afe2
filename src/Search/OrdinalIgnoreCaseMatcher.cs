/*
 * Finds the first ordinal, case-sensitive occurrence of a term in text the caller has already
 * folded. Start is -1 on a miss, length is always the term's length, and an empty term matches at
 * 0.
 */
using System;

namespace OneNoteSearch.Search {
    /// <summary>Ordinal matcher over already-folded text.</summary>
    internal sealed class OrdinalIgnoreCaseMatcher : ITermMatcher {
        public static readonly OrdinalIgnoreCaseMatcher Instance = new OrdinalIgnoreCaseMatcher();

        public bool TryMatch(string foldedText, string foldedTerm, out int start, out int length) {
            start = foldedText.IndexOf(foldedTerm, StringComparison.Ordinal);
            length = foldedTerm.Length;
            return start >= 0;
        }
    }
}

/*
 * Finds a folded term in folded text, reporting its start and length.
 */
namespace OneNoteSearch.Search
{
    internal interface ITermMatcher
    {
        bool TryMatch(string foldedText, string foldedTerm, out int start, out int length);
    }
}

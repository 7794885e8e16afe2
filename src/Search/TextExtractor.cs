/*
 * Turns OneNote 2013 page XML into plain text. ExtractTitle and Extract are lenient and return an
 * empty string for blank or unparsable input. ExtractContent is strict: parse errors propagate,
 * and it throws InvalidDataException unless the root is a Page with the expected ID and a readable
 * lastModifiedTime. It also leaves out title text and cuts the result to a byte budget. All T
 * element text goes through StripHtml, which turns line breaks and closing block tags into
 * newlines, removes the remaining tags, decodes entities and collapses runs of newlines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace OneNoteSearch.Search
{
    internal static class TextExtractor
    {
        private const string OneNoteNs = "http://schemas.microsoft.com/office/onenote/2013/onenote";

        /// <summary>
        /// Matches &lt;br&gt;, &lt;br/&gt; and &lt;br /&gt; in any letter case.
        /// </summary>
        private static readonly Regex BreakRegex = new Regex("<br\\s*/?>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Closing tags of paragraphs, divs, list items and headings, each of which becomes a line
        /// break.
        /// </summary>
        private static readonly Regex BlockCloseRegex = new Regex("</(p|div|li|h[1-6])>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Any remaining tag; it runs after the two patterns above, so their breaks are already in
        /// place.
        /// </summary>
        private static readonly Regex TagRegex = new Regex("<[^>]+>", RegexOptions.Compiled);

        /// <summary>
        /// Fast, permissive extraction of the renderable page title from a OneNote XML page.
        /// Returns <see cref="string.Empty"/> for an empty, malformed, or untitled page.
        /// </summary>
        public static string ExtractTitle(string pageXml)
        {
            if (string.IsNullOrWhiteSpace(pageXml))
            {
                return string.Empty;
            }

            XDocument document;
            try
            {
                document = XDocument.Parse(pageXml);
            }
            catch
            {
                return string.Empty;
            }

            XElement root = document.Root;
            if (root == null)
            {
                return string.Empty;
            }

            string attributeTitle = (string)root.Attribute("name");
            if (!string.IsNullOrWhiteSpace(attributeTitle))
            {
                // The name attribute wins over the Title element whenever it is non-blank.
                return attributeTitle.Trim();
            }

            XElement titleContainer = root.Element(XName.Get("Title", OneNoteNs));
            // Only the first T inside Title is used, so a title split over several T elements is
            // cut to its first part.
            XElement titleText = titleContainer?.Descendants(XName.Get("T", OneNoteNs)).FirstOrDefault();
            return titleText == null ? string.Empty : StripHtml(titleText.Value);
        }

        public static string Extract(string pageXml)
        {
            if (string.IsNullOrWhiteSpace(pageXml))
            {
                return string.Empty;
            }

            XDocument document;
            try
            {
                document = XDocument.Parse(pageXml);
            }
            catch
            {
                return string.Empty;
            }

            XElement root = document.Root;
            if (root == null)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            string attributeTitle = (string)root.Attribute("name");
            if (!string.IsNullOrWhiteSpace(attributeTitle))
            {
                parts.Add(attributeTitle.Trim());
            }

            XElement titleContainer = root.Element(XName.Get("Title", OneNoteNs));
            // Title text is skipped here only when the title is already taken from the name
            // attribute.
            foreach (XElement t in root.Descendants(XName.Get("T", OneNoteNs)))
            {
                if (titleContainer != null && !string.IsNullOrWhiteSpace(attributeTitle) && t.Ancestors(XName.Get("Title", OneNoteNs)).Any())
                {
                    continue;
                }

                string text = StripHtml(t.Value);
                if (text.Length > 0)
                {
                    parts.Add(text);
                }
            }

            // Title first when taken from the attribute, then each non-empty T in document order,
            // separated by newlines.
            return string.Join("\n", parts);
        }

        /// <summary>
        /// Validates the freshly fetched page envelope and extracts a bounded, complete prefix of its text.
        /// </summary>
        internal static string ExtractContent(string pageXml, string expectedId, int maxKb,
            out DateTime modified, out bool truncated)
        {
            // No try here: malformed XML throws to the caller, unlike in the two methods above.
            XDocument document = XDocument.Parse(pageXml);
            XNamespace ns = OneNoteNs;
            XElement root = document.Root;
            // The root must be the namespaced Page element and its ID must match exactly, so
            // content fetched for the wrong page is rejected.
            if (root == null || root.Name != ns + "Page" ||
                (string)root.Attribute("ID") != expectedId)
            {
                throw new InvalidDataException("Unexpected OneNote page XML/ID.");
            }

            // Same UTC handling as HierarchyReader.ParseDate, so this time can be compared with
            // the hierarchy's LastModified.
            if (!DateTime.TryParse((string)root.Attribute("lastModifiedTime"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out modified))
            {
                throw new InvalidDataException("Missing page modification timestamp.");
            }

            // Unlike Extract, all title text is left out here.
            IEnumerable<string> parts = root.Descendants(ns + "T")
                .Where(t => !t.Ancestors(ns + "Title").Any())
                .Select(t => StripHtml(t.Value));
            string text = string.Join("\n", parts.Where(p => p.Length > 0));
            // checked makes a very large maxKb throw OverflowException instead of wrapping; 64
            // gives 65536 bytes.
            int maxBytes = checked(maxKb * 1024);
            truncated = Encoding.UTF8.GetByteCount(text) > maxBytes;
            if (!truncated)
            {
                return text;
            }

            // Binary search for the longest prefix whose UTF-8 size fits. mid rounds up, so low
            // always moves forward and the loop ends when low equals high.
            int low = 0, high = text.Length;
            while (low < high)
            {
                int mid = low + ((high - low + 1) / 2);
                if (Encoding.UTF8.GetByteCount(text.Substring(0, mid)) <= maxBytes) low = mid;
                else high = mid - 1;
            }
            // A prefix ending in a high surrogate would split a surrogate pair, so that char is
            // dropped too.
            if (low > 0 && char.IsHighSurrogate(text[low - 1])) low--;
            return text.Substring(0, low);
        }

        internal static string StripHtml(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            // Breaks and block ends turn into newlines before the tags are removed; otherwise text
            // on both sides of a tag would run together.
            string breaked = BreakRegex.Replace(html, "\n");
            breaked = BlockCloseRegex.Replace(breaked, "\n");
            // Entities are decoded after the tags are removed, so text written as "&lt;b&gt;"
            // stays as the literal "<b>".
            return NormalizeNewlines(WebUtility.HtmlDecode(TagRegex.Replace(breaked, string.Empty)));
        }

        private static string NormalizeNewlines(string text)
        {
            if (text == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(text.Length);
            char previous = '\0';
            // Both \r and \n become \n, and a run of them becomes one: "a\r\n\r\nb" gives "a\nb".
            // The final Trim removes whitespace at both ends.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\r')
                {
                    if (previous != '\n')
                    {
                        builder.Append('\n');
                    }

                    previous = '\n';
                }
                else if (c == '\n')
                {
                    if (previous != '\n')
                    {
                        builder.Append('\n');
                    }

                    previous = '\n';
                }
                else
                {
                    builder.Append(c);
                    previous = c;
                }
            }

            return builder.ToString().Trim();
        }
    }
}

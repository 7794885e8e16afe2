/*
 * Turns a OneNote 2013-schema hierarchy XML string into a flat list of page metadata. GetPages
 * walks each Notebook element under the root and hands its direct sections to CollectSection and
 * its section groups to CollectSectionGroup, which recurses into nested groups; both append to the
 * one result list passed down. Section paths are built by joining names with "/", starting from
 * the notebook name. Any group, section or page flagged isInRecycleBin is skipped together with
 * everything under it. Blank, unparsable or rootless input gives an empty list instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace OneNoteSearch.OneNote
{
    /// <summary>
    /// One page from the hierarchy; SectionPath begins with the notebook name, for example
    /// "Work/Projects/Q3" for section Q3 inside group Projects of notebook Work.
    /// </summary>
    internal sealed class PageMeta
    {
        public string PageId;
        public string Title;
        public string Notebook;
        public string SectionPath;
        public DateTime LastModified;
    }

    internal static class HierarchyReader
    {
        /// <summary>
        /// Elements are matched by this namespace, so XML that uses any other namespace yields no
        /// notebooks.
        /// </summary>
        public const string OneNs = "http://schemas.microsoft.com/office/onenote/2013/onenote";

        public static List<PageMeta> GetPages(string hierarchyXml)
        {
            List<PageMeta> result = new List<PageMeta>();
            if (string.IsNullOrWhiteSpace(hierarchyXml))
            {
                return result;
            }

            XDocument document;
            try
            {
                document = XDocument.Parse(hierarchyXml);
            }
            catch
            {
                // Any parse failure is swallowed and reported as an empty list.
                return result;
            }

            XElement root = document.Root;
            if (root == null)
            {
                return result;
            }

            XName notebookName = XName.Get("Notebook", OneNs);
            XName sectionName = XName.Get("Section", OneNs);
            XName sectionGroupName = XName.Get("SectionGroup", OneNs);

            // Only direct Notebook children of the root are read, and notebooks themselves are not
            // checked for the recycle-bin flag.
            foreach (XElement notebook in root.Elements(notebookName))
            {
                string notebookLabel = CleanName((string)notebook.Attribute("name"));
                foreach (XElement section in notebook.Elements(sectionName))
                {
                    // The notebook label is passed twice: once as the notebook name and once as
                    // the starting path.
                    CollectSection(section, notebookLabel, notebookLabel, result);
                }

                foreach (XElement group in notebook.Elements(sectionGroupName))
                {
                    CollectSectionGroup(group, notebookLabel, notebookLabel, result);
                }
            }

            return result;
        }

        private static void CollectSectionGroup(XElement group, string notebookName, string parentPath, List<PageMeta> result)
        {
            if (IsInRecycleBin(group))
            {
                return;
            }

            string groupLabel = CleanName((string)group.Attribute("name"));
            // With parentPath "Work" and group name "Projects" this gives "Work/Projects"; an
            // empty name still adds a separator, as in "Work/".
            string groupPath = parentPath + "/" + groupLabel;

            foreach (XElement section in group.Elements(XName.Get("Section", OneNs)))
            {
                CollectSection(section, notebookName, groupPath, result);
            }

            foreach (XElement nested in group.Elements(XName.Get("SectionGroup", OneNs)))
            {
                CollectSectionGroup(nested, notebookName, groupPath, result);
            }
        }

        private static void CollectSection(XElement section, string notebookName, string parentPath, List<PageMeta> result)
        {
            if (IsInRecycleBin(section))
            {
                return;
            }

            string sectionLabel = CleanName((string)section.Attribute("name"));
            string sectionPath = parentPath + "/" + sectionLabel;

            XName pageName = XName.Get("Page", OneNs);
            foreach (XElement page in section.Elements(pageName))
            {
                // A page flagged on its own is skipped even when its section is not.
                if (IsInRecycleBin(page))
                {
                    continue;
                }

                // A missing ID attribute becomes an empty string rather than null.
                result.Add(new PageMeta
                {
                    PageId = (string)page.Attribute("ID") ?? string.Empty,
                    Title = CleanName((string)page.Attribute("name")),
                    Notebook = notebookName,
                    SectionPath = sectionPath,
                    LastModified = ParseDate((string)page.Attribute("lastModifiedTime"))
                });
            }
        }

        private static bool IsInRecycleBin(XElement element)
        {
            // Only the value "true", in any letter case, counts; a missing attribute or any other
            // value means the element is kept.
            return string.Equals((string)element.Attribute("isInRecycleBin"), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string CleanName(string name)
        {
            // Null or whitespace-only names become empty strings; others are trimmed.
            return string.IsNullOrWhiteSpace(name) ? string.Empty : name.Trim();
        }

        private static DateTime ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // DateTime.MinValue marks a missing or unreadable date; QueryEngine skips its
                // recency boost for this value.
                return DateTime.MinValue;
            }

            // A timestamp without an offset is taken as UTC and one with an offset is converted to
            // UTC.
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime date))
            {
                return date;
            }

            return DateTime.MinValue;
        }
    }
}

// Stand-in for OneNote's Application object: notebooks are a folder tree
// <root>/<Notebook>/<Section>/<page>.xml, a folder holding folders being a section group, and each
// page file a OneNote 2013 page document. The hierarchy is built from the files at every call.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Interop.OneNote;
using OneNoteSearch.OneNote.Interop;

namespace OneNoteHost
{
    internal sealed class FolderApplication : IOneNoteApplication
    {
        private static readonly XNamespace One = "http://schemas.microsoft.com/office/onenote/2013/onenote";

        private readonly string _root;
        private readonly Func<ulong> _windowHandle;
        private readonly Action<string, string> _showPage;
        private volatile string _currentPageId = string.Empty;

        /// <param name="windowHandle">The host window's handle.</param>
        /// <param name="showPage">Shows a page's title and text in the host window.</param>
        public FolderApplication(string root, Func<ulong> windowHandle, Action<string, string> showPage)
        {
            _root = Path.GetFullPath(root);
            _windowHandle = windowHandle;
            _showPage = showPage;
        }

        public Windows GetWindows()
        {
            return new HostWindows { CurrentWindow = new HostWindow { CurrentPageId = _currentPageId, WindowHandle = _windowHandle() } };
        }

        /// <summary>
        /// All arguments are ignored and the whole folder tree comes back, unlike OneNote, which
        /// returns only the subtree under startNodeId down to the asked scope in the asked schema.
        /// </summary>
        public void GetHierarchy(string startNodeId, HierarchyScope scope, out string hierarchyXml, XMLSchema schema)
        {
            var notebooks = new XElement(One + "Notebooks", new XAttribute(XNamespace.Xmlns + "one", One.NamespaceName));
            foreach (var folder in Folders(_root))
                notebooks.Add(Node(One + "Notebook", folder));
            hierarchyXml = new XDocument(notebooks).ToString();
        }

        public void GetPageContent(string pageId, out string pageXml, PageInfo pageInfo, XMLSchema schema)
        {
            pageXml = File.ReadAllText(FindPage(pageId));
        }

        /// <summary>Shows the page in the host window and makes it the current page.</summary>
        public void NavigateTo(string hierarchyObjectId, string objectId, bool newWindow)
        {
            // Only a page ID is found here, and objectId and newWindow are ignored. OneNote's
            // NavigateTo also accepts notebook and section IDs, can go to an object on the page
            // and can open a new window.
            var page = XDocument.Load(FindPage(hierarchyObjectId)).Root;
            _currentPageId = hierarchyObjectId;
            var text = page.Descendants(One + "T").Where(t => !t.Ancestors(One + "Title").Any()).Select(t => t.Value);
            _showPage((string)page.Attribute("name"), string.Join(Environment.NewLine, text));
        }

        // Sections hold page files; notebooks and section groups hold folders.
        private static XElement Node(XName kind, string folder)
        {
            var node = new XElement(kind, new XAttribute("name", Path.GetFileName(folder)), new XAttribute("ID", "{" + folder.GetHashCode().ToString("X8") + "}"));
            foreach (var file in Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
            {
                var page = XDocument.Load(file).Root;
                node.Add(new XElement(One + "Page", page.Attributes().Where(a => a.Name == "ID" || a.Name == "name" || a.Name == "lastModifiedTime")));
            }
            foreach (var sub in Folders(folder))
                node.Add(Node(Directory.GetDirectories(sub).Length > 0 ? One + "SectionGroup" : One + "Section", sub));
            return node;
        }

        private static string[] Folders(string folder)
        {
            return Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private string FindPage(string pageId)
        {
            foreach (var file in Directory.GetFiles(_root, "*.xml", SearchOption.AllDirectories))
                if ((string)XDocument.Load(file).Root.Attribute("ID") == pageId) return file;
            throw new COMException("The page does not exist: " + pageId, unchecked((int)0x80042014));
        }

        private sealed class HostWindows : Windows
        {
            public Window CurrentWindow { get; set; }
        }

        private sealed class HostWindow : Window
        {
            public string CurrentPageId { get; set; }
            public ulong WindowHandle { get; set; }
        }
    }
}

using Microsoft.Office.Interop.OneNote;

namespace OneNoteSearch.OneNote.Interop
{
    /// <summary>
    /// The add-in's view of the host's Application object, handed in as OnConnection's
    /// application: only the members OneNoteProvider calls.
    /// </summary>
    public interface IOneNoteApplication
    {
        Windows GetWindows();
        void GetHierarchy(string startNodeId, HierarchyScope scope, out string hierarchyXml, XMLSchema schema);
        void GetPageContent(string pageId, out string pageXml, PageInfo pageInfo, XMLSchema schema);
        void NavigateTo(string hierarchyObjectId, string objectId, bool newWindow);
    }
}

// Stand-in for Microsoft.Office.Interop.OneNote: the window objects and enums the add-in names.
// No registry serves the real one; the stand-in host implements the interfaces.
namespace Microsoft.Office.Interop.OneNote
{
    public enum HierarchyScope
    {
        hsPages = 4
    }

    public enum XMLSchema
    {
        xs2013 = 2
    }

    public enum PageInfo
    {
        piBasic = 0
    }

    public interface Windows
    {
        Window CurrentWindow { get; }
    }

    public interface Window
    {
        string CurrentPageId { get; }
        ulong WindowHandle { get; }
    }
}

// Stand-in for Office's "office" interop assembly (Microsoft.Office.Core): only the ribbon members
// the add-in and the stand-in host use. No registry serves the real one.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string ribbonId);
    }

    public interface IRibbonUI
    {
        /// <summary>Asks the host to read every callback-driven label again.</summary>
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}

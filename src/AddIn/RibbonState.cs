/*
 * Holds the ribbon interface passed to OnRibbonLoad so other code can invalidate the ribbon, and
 * at shutdown clears it and fully releases that COM reference.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace OneNoteSearch.AddIn
{
    internal static class RibbonState
    {
        public static IRibbonUI RibbonUI { get; set; }

        public static void InvalidateRibbon()
        {
            if (RibbonUI != null) RibbonUI.Invalidate();
        }

        public static void Release()
        {
            var ui = RibbonUI;
            RibbonUI = null;
            if (ui != null && Marshal.IsComObject(ui))
                try { Marshal.FinalReleaseComObject(ui); } catch { }
        }
    }
}

/*
 * Wraps the OneNote COM application object held by the add-in's Connect instance and offers the
 * current page id, the host process id, hierarchy XML, page XML and navigation. The constructor
 * records Connect.SessionGeneration together with the app object, and every public method first
 * calls CheckSession. CheckSession throws OperationCanceledException once the add-in is shutting
 * down or the generation has changed, so a provider made in one session cannot be used in a later
 * one. The window lookups release their intermediate COM objects in finally blocks. XML is
 * requested in the 2013 schema, which is the namespace HierarchyReader and TextExtractor read.
 */
using System;

namespace OneNoteSearch.OneNote
{
    public sealed class OneNoteProvider
    {
        private readonly OneNoteSearch.OneNote.Interop.IOneNoteApplication _app;
        /// <summary>
        /// Session generation captured at construction and compared on every call by CheckSession.
        /// </summary>
        private readonly int _generation;

        /// <summary>
        /// Win32 call that returns the id of the process owning a window handle through its out
        /// parameter.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(
            System.IntPtr hWnd, out uint processId);

        public OneNoteProvider()
        {
            _generation = OneNoteSearch.AddIn.Connect.SessionGeneration;
            // A missing Connect instance and a missing app object both lead to the same exception.
            object app = OneNoteSearch.AddIn.Connect.Instance?.OneNoteApp;
            if (app == null)
            {
                throw new System.InvalidOperationException("OneNote application not available.");
            }

            // An app object that does not implement the interop interface fails here with a
            // separate message.
            _app = app as OneNoteSearch.OneNote.Interop.IOneNoteApplication
                   ?? throw new System.InvalidOperationException("Cast to IOneNoteApplication failed.");
        }

        public string GetCurrentPageId()
        {
            CheckSession();
            Microsoft.Office.Interop.OneNote.Windows windows = null;
            Microsoft.Office.Interop.OneNote.Window window = null;
            try
            {
                windows = _app.GetWindows();
                if (windows == null)
                {
                    return string.Empty;
                }

                window = windows.CurrentWindow;
                // When there is no current window, or when COM throws below, the caller gets an
                // empty string rather than an error.
                return window?.CurrentPageId ?? string.Empty;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return string.Empty;
            }
            finally
            {
                // Window is released before the Windows collection it came from; Release ignores
                // nulls.
                Release(window);
                Release(windows);
            }
        }

        public int GetHostProcessId()
        {
            CheckSession();
            Microsoft.Office.Interop.OneNote.Windows windows = null;
            Microsoft.Office.Interop.OneNote.Window window = null;
            try
            {
                windows = _app.GetWindows();
                if (windows == null)
                {
                    return 0;
                }

                window = windows.CurrentWindow;
                if (window == null)
                {
                    return 0;
                }

                ulong handle = window.WindowHandle;
                // A zero handle means no usable window, so 0 is returned as "unknown process".
                if (handle == 0)
                {
                    return 0;
                }

                // The thread id this returns is not used; only the out process id matters. The
                // handle goes through long to build the IntPtr.
                GetWindowThreadProcessId(new System.IntPtr((long)handle), out uint processId);
                return (int)processId;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return 0;
            }
            catch (System.InvalidCastException)
            {
                // Invalid casts are also reported as process id 0.
                return 0;
            }
            finally
            {
                Release(window);
                Release(windows);
            }
        }

        public string GetHierarchyXml(string startNodeId, Microsoft.Office.Interop.OneNote.HierarchyScope scope)
        {
            CheckSession();
            // A null start id becomes an empty string, which in the OneNote API starts from the
            // top of the hierarchy; scope sets how deep it goes.
            _app.GetHierarchy(startNodeId ?? string.Empty, scope, out string xml, Microsoft.Office.Interop.OneNote.XMLSchema.xs2013);
            return xml;
        }

        public string GetPageXml(string pageId)
        {
            CheckSession();
            if (string.IsNullOrWhiteSpace(pageId))
            {
                throw new System.ArgumentException("Page ID is required.", nameof(pageId));
            }

            // piBasic asks for the page content without the extra binary or selection data.
            _app.GetPageContent(pageId, out string xml, Microsoft.Office.Interop.OneNote.PageInfo.piBasic,
                Microsoft.Office.Interop.OneNote.XMLSchema.xs2013);
            return xml;
        }

        public void NavigateTo(string pageId, string objectId)
        {
            CheckSession();
            if (string.IsNullOrWhiteSpace(pageId))
            {
                throw new System.ArgumentException("Page ID cannot be null or empty.", nameof(pageId));
            }

            // A null object id becomes an empty string, and false keeps navigation in the existing
            // window instead of opening a new one.
            _app.NavigateTo(pageId, objectId ?? string.Empty, false);
        }

        private static void Release(object value)
        {
            // Null and non-COM values are ignored, so Release can be called on anything.
            if (value == null || !System.Runtime.InteropServices.Marshal.IsComObject(value))
            {
                return;
            }

            try
            {
                // Release errors are swallowed so cleanup in finally blocks never throws.
                System.Runtime.InteropServices.Marshal.ReleaseComObject(value);
            }
            catch
            {
            }
        }

        private void CheckSession()
        {
            // A restart of the add-in changes SessionGeneration, which makes every older provider
            // refuse further calls.
            if (OneNoteSearch.AddIn.Connect.IsShuttingDown
                || _generation != OneNoteSearch.AddIn.Connect.SessionGeneration)
            {
                throw new System.OperationCanceledException("OneNote session has stopped.");
            }
        }
    }
}

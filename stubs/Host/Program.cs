// Stand-in for the OneNote host program: loads the add-in as OneNote does (IDTExtensibility2 and
// the ribbon callbacks, bound by name), shows its ribbon buttons and the page it navigates to, and
// turns a registered hot key pressed in its window into WM_HOTKEY for the window that holds it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;

namespace OneNoteHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new HostForm(args.Length > 0 ? args[0] : "notebooks"));
        }
    }

    internal sealed class HostForm : Form
    {
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(8), BackColor = Color.FromArgb(119, 25, 170) };
        private readonly Label _pageTitle = new Label { Dock = DockStyle.Top, Height = 44, Font = new Font(FontFamily.GenericSansSerif, 16F), Padding = new Padding(12, 8, 12, 0) };
        private readonly TextBox _pageText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None };
        private readonly ToolTip _tips = new ToolTip();
        private readonly List<KeyValuePair<Button, XElement>> _buttons = new List<KeyValuePair<Button, XElement>>();
        private readonly FolderApplication _application;
        private object _addIn;
        private ulong _handle;

        public HostForm(string notebooks)
        {
            Text = "OneNote (stand-in host) - " + notebooks;
            ClientSize = new Size(900, 600);
            KeyPreview = true;
            Controls.Add(_pageText);
            Controls.Add(_pageTitle);
            Controls.Add(_ribbon);
            _pageTitle.Text = "Notebooks: " + notebooks;
            _application = new FolderApplication(notebooks, () => _handle, (title, text) => BeginInvoke((Action)(() =>
            {
                _pageTitle.Text = title;
                _pageText.Text = text.Replace("\n", "\r\n");
            })));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _handle = (ulong)Handle.ToInt64();
            var connect = (IDTExtensibility2)Activator.CreateInstance(Type.GetType("OneNoteSearch.AddIn.Connect, OneNoteSearch", true));
            _addIn = connect;
            Array custom = new object[0];
            connect.OnConnection(_application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            LoadRibbon(((IRibbonExtensibility)connect).GetCustomUI("Microsoft.OneNote.Notebook"));
            connect.OnStartupComplete(ref custom);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            var connect = _addIn as IDTExtensibility2;
            _addIn = null;
            if (connect != null)
            {
                Array custom = new object[0];
                connect.OnBeginShutdown(ref custom);
                connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
                // The host process outlives the add-in's teardown, as OneNote's does.
                Task.WaitAll(new[] { OneNoteSearch.UI.UiThread.LastShutdown, OneNoteSearch.UI.ComDispatcher.LastShutdown }, 10000);
            }
            base.OnFormClosing(e);
        }

        // A button per button element; its callbacks are the add-in's methods of those names.
        private void LoadRibbon(string markup)
        {
            var root = XDocument.Parse(markup).Root;
            // Only button elements are shown, and getEnabled, getVisible and images are never
            // called, unlike OneNote, which renders the whole ribbon.
            foreach (var element in root.Descendants(root.Name.Namespace + "button"))
            {
                var button = new Button { AutoSize = true, MinimumSize = new Size(96, 44), FlatStyle = FlatStyle.Flat, BackColor = Color.White, Margin = new Padding(0, 0, 8, 0) };
                var control = new RibbonControl((string)element.Attribute("id"));
                var action = (string)element.Attribute("onAction");
                button.Click += (s, e) => Callback(action, control);
                _buttons.Add(new KeyValuePair<Button, XElement>(button, element));
                _ribbon.Controls.Add(button);
            }
            Relabel();
            var onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null) Callback(onLoad, new RibbonUI(this));
        }

        private void Relabel()
        {
            foreach (var pair in _buttons)
            {
                var control = new RibbonControl((string)pair.Value.Attribute("id"));
                pair.Key.Text = Callback((string)pair.Value.Attribute("getLabel"), control) as string ?? (string)pair.Value.Attribute("label");
                _tips.SetToolTip(pair.Key, Callback((string)pair.Value.Attribute("getScreentip"), control)
                    + Environment.NewLine + Callback((string)pair.Value.Attribute("getSupertip"), control));
            }
        }

        private object Callback(string name, object argument)
        {
            var addIn = _addIn;
            if (name == null || addIn == null) return null;
            return addIn.GetType().GetMethod(name).Invoke(addIn, new[] { argument });
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            int modifiers = (e.Alt ? 1 : 0) | (e.Control ? 2 : 0) | (e.Shift ? 4 : 0);
            IntPtr window;
            int id;
            // Only keys pressed while this window has focus fire a hot key, unlike Windows, which
            // delivers registered hot keys pressed in any application.
            if (modifiers != 0 && Hotkeys.FindHotKey(modifiers, (int)e.KeyCode, out window, out id))
            {
                Hotkeys.PostHotkey(window, id, modifiers, (int)e.KeyCode);
                e.Handled = true; e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        // Invalidate reads the labels again on the host's thread.
        private sealed class RibbonUI : IRibbonUI
        {
            private readonly HostForm _form;
            public RibbonUI(HostForm form) { _form = form; }
            public void Invalidate()
            {
                if (_form.IsHandleCreated && !_form.IsDisposed) _form.BeginInvoke((Action)_form.Relabel);
            }
        }
    }

    // The control a ribbon callback is told about: just its id.
    internal sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id) { Id = id; }
        public string Id { get; private set; }
    }

    // Turns a key combination pressed in the host into WM_HOTKEY for the window that registered it.
    internal static class Hotkeys
    {
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll")]
        internal static extern bool FindHotKey(int modifiers, int vk, out IntPtr window, out int id);

        // WM_HOTKEY as Windows sends it: the id in wParam, modifiers and key in lParam. Mono's own
        // message queue delivers it to the thread of the window.
        internal static void PostHotkey(IntPtr window, int id, int modifiers, int vk)
        {
            var forms = typeof(Form).Assembly;
            var msg = forms.GetType("System.Windows.Forms.Msg", true);
            var post = forms.GetType("System.Windows.Forms.XplatUI", true).GetMethod("PostMessage",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
            post.Invoke(null, new object[] { window, Enum.ToObject(msg, WM_HOTKEY), new IntPtr(id), new IntPtr(modifiers | (vk << 16)) });
        }
    }
}

/*
 * Registers one system-wide hotkey that opens the search window. The combination text comes from
 * settings, and TryParseHotkey turns it into Win32 modifier flags plus a virtual-key code. A
 * hidden NativeWindow owns the registration and receives WM_HOTKEY, which OnHotkey routes to
 * SearchWindow.ShowSearch. Window creation and registration run in a UiThread.Post callback under
 * _gate. UnregisterInternal posts its release as well, while ShutdownOnUiThread releases inline.
 * The two static fields describe one live registration and are set or cleared together.
 */
using System;

namespace OneNoteSearch.Features
{
    internal static class HotkeyRouter
    {
        /// <summary>
        /// Message Windows sends to a window when one of its registered hotkeys is pressed; its
        /// wParam carries the id given to RegisterHotKey.
        /// </summary>
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// Modifier bits for RegisterHotKey's fsModifiers; TryParseHotkey ORs them, so Ctrl+Shift
        /// gives 0x0002 | 0x0004 = 0x0006.
        /// </summary>
        private const int MOD_ALT     = 0x0001;
        private const int MOD_CONTROL = 0x0002;
        private const int MOD_SHIFT   = 0x0004;

        /// <summary>
        /// CreateParams with an empty caption give a hidden, captionless window. It exists only to
        /// receive WM_HOTKEY.
        /// </summary>
        private sealed class HotkeyWindow : System.Windows.Forms.NativeWindow, System.IDisposable
        {
            public HotkeyWindow()
            {
                CreateHandle(new System.Windows.Forms.CreateParams { Caption = string.Empty });
            }

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                // Only WM_HOTKEY is intercepted; every message, that one included, still reaches
                // base.WndProc for default handling.
                if (m.Msg == WM_HOTKEY)
                    HotkeyRouter.OnHotkey(m.WParam.ToInt32());
                base.WndProc(ref m);
            }

            public void Dispose()
            {
                // Destroys the window along with any hotkey still tied to it; both release paths
                // call UnregisterHotKey before this.
                DestroyHandle();
            }
        }

        /// <summary>
        /// The live hotkey window, or null when none exists; every write to it happens while _gate
        /// is held.
        /// </summary>
        private static HotkeyWindow _window;
        /// <summary>
        /// Combination actually registered, configured or fallback; null when nothing is
        /// registered, and read only for logging.
        /// </summary>
        private static string _registeredSpec;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(System.IntPtr hWnd, int id, int fsModifiers, int vk);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(System.IntPtr hWnd, int id);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(System.IntPtr hWnd);
        /// <summary>
        /// Serialises changes to _window and _registeredSpec; Monitor locks are re-entrant, so the
        /// posted callback can take it even on a thread that already holds it.
        /// </summary>
        private static readonly object _gate = new object();

        /// <summary>
        /// Takes no lock itself; the posted callback does. If a live window already exists, the
        /// callback returns at once even when the configured combination changed, so ReRegister is
        /// the way to apply a new one.
        /// </summary>
        public static void EnsureRegistered()  { RegisterFromSettings(); }
        /// <summary>
        /// UnregisterInternal clears _window before RegisterFromSettings posts, so the registration
        /// callback does not find and keep the old window.
        /// </summary>
        public static void ReRegister()        { lock (_gate) { UnregisterInternal(); RegisterFromSettings(); } }
        public static void Unregister()        { lock (_gate) { UnregisterInternal(); } }
        /// <summary>
        /// Releases synchronously on the calling thread. Windows only lets UnregisterHotKey remove
        /// a hotkey from the thread that created its window, so this has to run on the thread that
        /// ran the posted registration.
        /// </summary>
        internal static void ShutdownOnUiThread()
        {
            lock (_gate)
            {
                // Fields are cleared before the release, so a failing UnregisterHotKey or Dispose
                // still leaves the router in the no-window state.
                var w = _window;
                _window = null;
                _registeredSpec = null;
                if (w == null) return;
                try
                {
                    UnregisterHotKey(w.Handle, IdSearch);
                    w.Dispose();
                }
                catch (Exception ex)
                {
                    Logging.Logger.Error("Hotkey shutdown failed", ex);
                }
            }
        }

        private static void RegisterFromSettings()
        {
            // Default used when settings cannot be read or hold only whitespace.
            string spec = "Ctrl+Alt+F";
            try
            {
                var s = Settings.SearchSettings.Load();
                if (!string.IsNullOrWhiteSpace(s.Hotkey))
                    spec = s.Hotkey.Trim();
            }
            catch (Exception ex) { Logging.Logger.Error("HotkeyRouter: settings read failed", ex); }

            int mod, vk;
            // Parsing happens on the calling thread; the posted callback captures only spec,
            // parsed, mod and vk.
            bool parsed = TryParseHotkey(spec, out mod, out vk);
            // An unparseable setting such as "Win+F" or "Ctrl+F25" is replaced by the default,
            // which does parse, so parsed is true afterwards.
            if (!parsed)
            {
                Logging.Logger.Warn("HotkeyRouter: unparseable hotkey '" + spec + "', trying Ctrl+Alt+F");
                spec = "Ctrl+Alt+F";
                parsed = TryParseHotkey(spec, out mod, out vk);
            }

            UI.UiThread.Post(() =>
            {
                lock (_gate)
                {
                    if (_window != null)
                    {
                        // An existing window is kept if its handle still names a live window, and
                        // an exception during the check counts as invalid. A window whose
                        // RegisterHotKey failed also passes this check, so only ReRegister retries
                        // it.
                        bool valid = false;
                        try { valid = _window.Handle != IntPtr.Zero && IsWindow(_window.Handle); }
                        catch { }
                        if (valid) return;
                        // A dead window is disposed and forgotten before a new one is built;
                        // dispose errors are swallowed so they cannot block the rebuild.
                        try { _window.Dispose(); } catch { }
                        _window = null;
                        _registeredSpec = null;
                        Logging.Logger.Warn("HotkeyRouter: stale hotkey window detected — re-registering");
                    }
                    try
                    {
                        _window = new HotkeyWindow();
                        bool ok = false;
                        if (parsed)
                        {
                            // Registering on this window's handle is what makes WM_HOTKEY with
                            // IdSearch arrive at HotkeyWindow.WndProc.
                            ok = RegisterHotKey(_window.Handle, IdSearch, mod, vk);
                            if (ok) _registeredSpec = spec;
                        }
                        if (!ok)
                        {
                            // Configured hotkey failed; fall back to Ctrl+Alt+Shift+F (alternate combo).
                            Logging.Logger.Warn("HotkeyRouter: register '" + spec + "' failed, falling back to Ctrl+Alt+Shift+F");
                            int fbMod, fbVk;
                            // If the fallback also fails, _registeredSpec stays null and the
                            // window stays alive with no hotkey.
                            if (TryParseHotkey("Ctrl+Alt+Shift+F", out fbMod, out fbVk)
                                && RegisterHotKey(_window.Handle, IdSearch, fbMod, fbVk))
                                _registeredSpec = "Ctrl+Alt+Shift+F";
                        }
                        Logging.Logger.Info("HotkeyRouter: registered '" + _registeredSpec + "'");

                    }
                    catch (Exception ex) { Logging.Logger.Error("HotkeyRouter.EnsureRegistered failed", ex); }
                }
            });
        }

        private static void UnregisterInternal()
        {
            // Returns without posting when no window exists, so repeated calls do nothing.
            if (_window == null) return;
            // The fields are cleared now, under the caller's lock, while UnregisterHotKey and
            // DestroyHandle are posted to the window's thread; the lambda keeps the old window in
            // w.
            var w = _window;
            _window = null;
            _registeredSpec = null;
            UI.UiThread.Post(() =>
            {
                try
                {
                    UnregisterHotKey(w.Handle, IdSearch);
                    w.Dispose();
                    Logging.Logger.Info("HotkeyRouter unregistered");
                }
                catch (Exception ex) { Logging.Logger.Error("HotkeyRouter.Unregister failed", ex); }
            });
        }

        private static void OnHotkey(int id)
        {
            // Ignores any hotkey id other than the one this router registers.
            if (id != IdSearch) return;
            // ShowSearch is posted rather than called inside WndProc, and its exceptions are
            // logged so none escape the posted callback.
            UI.UiThread.Post(() =>
            {
                try { UI.SearchWindow.ShowSearch(); }
                catch (Exception ex) { Logging.Logger.Error("Hotkey action failed id=" + id, ex); }
            });
        }

        /// <summary>Validates a hotkey spec (e.g. "Ctrl+Alt+F").</summary>
        internal static bool IsValidSpec(string spec)
        {
            // Same rules as registration, so a spec accepted here parses in RegisterFromSettings,
            // though Windows may still refuse to register it.
            int mod, vk;
            return TryParseHotkey(spec, out mod, out vk);
        }

        private static bool TryParseHotkey(string spec, out int modifiers, out int vk)
        {
            modifiers = 0; vk = 0;
            if (string.IsNullOrWhiteSpace(spec)) return false;

            // Splitting on '+' means '+' cannot itself be the key: "Ctrl++" yields an empty part
            // and fails. A lone key such as "F5" gives one part and is rejected.
            var parts = spec.Split('+');
            if (parts.Length < 2) return false;

            string keyPart = parts[parts.Length - 1].Trim();

            // Every part before the last must be a modifier name, trimmed and case-insensitive.
            // Repeats like "Ctrl+Ctrl+F" set the same bit, and any other word fails the whole
            // spec.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string p = parts[i].Trim().ToLowerInvariant();
                switch (p)
                {
                    case "ctrl":     case "control": modifiers |= MOD_CONTROL; break;
                    case "alt":                     modifiers |= MOD_ALT;     break;
                    case "shift":                   modifiers |= MOD_SHIFT;   break;
                    default: return false;
                }
            }

            if (modifiers == 0) return false; // require at least one modifier

            // Example: "ctrl + shift + f7" gives modifiers 0x0006 and key "f7", which TryParseKey
            // maps to 0x70 + 6 = 0x76.
            return TryParseKey(keyPart, out vk);
        }

        private static bool TryParseKey(string key, out int vk)
        {
            vk = 0;
            if (string.IsNullOrEmpty(key)) return false;

            // Single character A-Z or digit → VK_A..VK_Z (0x41..0x5A) / VK_0..VK_9 (0x30..0x39)
            if (key.Length == 1)
            {
                // Upper-casing first makes "f" and "F" both give 0x46, so a single F is a letter,
                // never a function key; punctuation such as "-" is rejected.
                char c = char.ToUpperInvariant(key[0]);
                if (c >= 'A' && c <= 'Z') { vk = c; return true; }
                if (c >= '0' && c <= '9') { vk = c; return true; } // VK_0..VK_9 == '0'..'9'
                return false;
            }

            // Function keys F1..F24
            string up = key.ToUpperInvariant();
            int num;
            // The rest after 'F' must parse as 1 to 24: "F12" gives 0x70 + 11 = 0x7B and "F01"
            // counts as F1, while "F0", "F25" and names like "Space" fail.
            if (up.Length >= 2 && up[0] == 'F' && int.TryParse(up.Substring(1), out num) && num >= 1 && num <= 24)
            {
                vk = 0x70 + (num - 1); // VK_F1 = 0x70
                return true;
            }

            return false;
        }

        /// <summary>
        /// Id passed to every RegisterHotKey and UnregisterHotKey call and checked in OnHotkey.
        /// </summary>
        private const int IdSearch = 2001;
    }
}

/*
 * COM add-in entry point for OneNote, which calls the connection, shutdown and ribbon callbacks
 * here. Each connection bumps a shared session generation under SessionGate. It then schedules
 * StartSession only after the previous UI thread, COM dispatcher and indexer shutdowns finish.
 * StartSession abandons its work if the generation changed or shutdown began meanwhile.
 * StopSession does its teardown once per connection, guarded by _stopped, and hands cleanup to the
 * UI thread and COM dispatcher. Ribbon buttons post commands to the UI thread, and labels and tips
 * come from localization keys chosen by control id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Extensibility;
using Microsoft.Office.Core;
using OneNoteSearch.Localization;
using OneNoteSearch.Logging;
using OneNoteSearch.Search;
using OneNoteSearch.Settings;
using OneNoteSearch.Features;
using OneNoteSearch.UI;

namespace OneNoteSearch.AddIn
{
    [ComVisible(true)]
    [Guid("4C9497D8-5FC8-4B7A-BC1A-9584EED782C3")]
    [ProgId("OneNoteSearch.Connect")]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Returned when the embedded ribbon XML is missing or cannot be read, so the ribbon loads
        /// with no custom controls instead of failing.
        /// </summary>
        private const string EmptyRibbonXml =
            "<customUI xmlns=\"http://schemas.microsoft.com/office/2006/01/customui\"></customUI>";

        private const string RibbonResourceName = "OneNoteSearch.Ribbon.CustomUI.xml";

        /// <summary>
        /// Set by the constructor and by OnConnection; StopSession clears it only while it still
        /// points at the instance being stopped.
        /// </summary>
        private static Connect _instance;
        private static string _addInDirectory;
        /// <summary>
        /// Captured in OnConnection, so it is the id of the thread OneNote used to connect the
        /// add-in.
        /// </summary>
        private static uint _oneNoteUiThreadId;

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        /// <summary>
        /// Starts true, so OneNoteApp returns null and OnRibbonLoad ignores the ribbon until a
        /// connection has run.
        /// </summary>
        private static volatile bool _shuttingDown = true;
        /// <summary>
        /// Incremented on every connect and every stop. A deferred StartSession compares its
        /// captured value to spot that it was superseded: a connect sets 1, a stop makes it 2, so
        /// StartSession(1) returns without enabling anything.
        /// </summary>
        private static int _sessionGeneration;
        private static readonly object SessionGate = new object();

        private object _oneNoteApp;
        /// <summary>
        /// 0 while a session is active, 1 once stopped; StopSession swaps it atomically so its
        /// teardown runs at most once per connection.
        /// </summary>
        private int _stopped = 1;
        private volatile bool _sessionReady;

        internal static int SessionGeneration
        {
            get { return Volatile.Read(ref _sessionGeneration); }
        }

        public Connect()
        {
            _instance = this;
            // Logging failures are swallowed so that construction never throws to the COM caller.
            try
            {
                Logger.Initialize();
                Logger.Info("Connect ctor invoked");
            }
            catch (Exception)
            {
            }
        }

        public static void PostToOneNoteThread(System.Action action)
        {
            UiThread.Post(action);
        }

        public static Connect Instance { get { return _instance; } }
        public static bool IsShuttingDown { get { return _shuttingDown; } }
        public static uint OneNoteUiThreadId { get { return _oneNoteUiThreadId; } }
        /// <summary>
        /// Null before StartSession marks the session ready and again once shutdown begins, so
        /// callers must cope with a null application.
        /// </summary>
        public object OneNoteApp { get { return _shuttingDown || !_sessionReady ? null : _oneNoteApp; } }

        static Connect()
        {
            // Captured once so the resolver below looks for dependent assemblies in the add-in's
            // own folder.
            _addInDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name is used, so version and culture in the request are ignored;
                // null is returned when no matching DLL exists or loading throws.
                var name = new AssemblyName(args.Name).Name;
                var candidate = Path.Combine(_addInDirectory, name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            }
            catch { return null; }
        }

        public void OnConnection(object application, ext_ConnectMode connectMode,
                                 object addInInst, ref Array custom)
        {
            int sessionGeneration;
            try
            {
                // A second connection without an intervening stop tears the old session down
                // first.
                if (Volatile.Read(ref _stopped) == 0)
                    StopSession("replaced connection");

                lock (SessionGate)
                {
                    _instance = this;
                    Interlocked.Exchange(ref _stopped, 0);
                    _shuttingDown = false;
                    _sessionReady = false;
                    // This captured value identifies the connection to the deferred StartSession
                    // below.
                    sessionGeneration = Interlocked.Increment(ref _sessionGeneration);
                    _oneNoteApp = application;
                    _oneNoteUiThreadId = GetCurrentThreadId();
                    var build = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                    Logger.Info("OneNoteSearch connected (" + connectMode + "), pid=" + Process.GetCurrentProcess().Id
                        + ", uiThread=" + _oneNoteUiThreadId + ", build=" + build);

                // Startup waits on a thread-pool continuation until the previous shutdown tasks
                // complete, so components still being torn down are not re-enabled.
                Task.WhenAll(UiThread.LastShutdown, ComDispatcher.LastShutdown, Indexer.Instance.LastStop).ContinueWith(_ =>
                {
                    StartSession(sessionGeneration);
                }, TaskScheduler.Default);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OnConnection failed", ex);
                // Resets the shared state so a failed connection behaves like a disconnected one.
                StopSession("connection failure");
            }
        }

        private void StartSession(int sessionGeneration)
        {
            try
            {
                // Loaded before taking the lock; an exception here reaches the catch block, which
                // stops the session if it is still current.
                var settings = SearchSettings.Load();
                lock (SessionGate)
                {
                    // Abandons startup if a stop or a newer connection happened after this start
                    // was scheduled.
                    if (_shuttingDown || sessionGeneration != SessionGeneration) return;
                    _sessionReady = true;
                    UiThread.Enable();
                    ComDispatcher.Enable();
                    UiThread.EnsureStarted();
                    LocalizationManager.Initialize(settings.Language);
                    UiThread.Post(HotkeyRouter.EnsureRegistered);
                    Indexer.Instance.NotifyReconnected();
                    Indexer.Instance.Start();
                    try
                    {
                        // Writes LoadBehavior 3 under the current user's add-in key so Office
                        // loads the add-in at startup; any failure is ignored and startup
                        // continues.
                        Microsoft.Win32.Registry.SetValue(
                            @"HKEY_CURRENT_USER\Software\Microsoft\Office\OneNote\AddIns\OneNoteSearch.Connect",
                            "LoadBehavior", 3, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                try { Logger.Error("Session startup failed", ex); } catch { }
                lock (SessionGate)
                {
                    // Stops only if no newer connection has taken over, so a late failure cannot
                    // tear down a newer session.
                    if (sessionGeneration == SessionGeneration)
                        StopSession("session startup failure");
                }
            }
        }

        public void OnStartupComplete(ref Array custom) { }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            try
            {
                StopSession("OnDisconnection " + removeMode);
            }
            catch (Exception ex)
            {
                Logger.Error("Disconnection failed", ex);
            }
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom)
        {
            try
            {
                StopSession("OnBeginShutdown");
            }
            catch (Exception ex)
            {
                Logger.Error("Begin shutdown failed", ex);
            }
        }

        private void StopSession(string reason)
        {
            lock (SessionGate)
            {
                // Returns early when already stopped, so OnBeginShutdown followed by
                // OnDisconnection performs the teardown once.
                if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
                _shuttingDown = true;
                _sessionReady = false;
                // Bumping the generation makes any pending StartSession give up.
                Interlocked.Increment(ref _sessionGeneration);
                Logger.Info(reason);

                // Removes the COM reference from the field at once; only the dispatcher callback
                // below still holds it for release.
                var app = Interlocked.Exchange(ref _oneNoteApp, null);
                if (ReferenceEquals(_instance, this)) _instance = null;

                Indexer.Instance.Stop();
                // Hotkeys, the search window and the ribbon reference are cleaned up through the
                // UI thread's shutdown callback.
                UiThread.Shutdown(() =>
                {
                    HotkeyRouter.ShutdownOnUiThread();
                    SearchWindow.ShutdownOnUiThread();
                    RibbonState.Release();
                });
                // The OneNote application reference is released through the COM dispatcher's
                // shutdown callback, followed by a forced garbage collection.
                ComDispatcher.Shutdown(() =>
                {
                    try
                    {
                        if (app != null && Marshal.IsComObject(app))
                        {
                            Marshal.ReleaseComObject(app);
                        }
                        Logger.Info("OneNote COM reference released");
                    }
                    catch (Exception ex) { Logger.Error("ReleaseComObject failed", ex); }
                    finally { app = null; }
                    GC.Collect();
                });
            }
        }

        public string GetCustomUI(string ribbonId)
        {
            try
            {
                // The resource name must match the embedded file's full manifest name, namespace
                // prefix included.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RibbonResourceName))
                {
                    if (stream == null)
                    {
                        Logger.Warn("Ribbon resource not found: " + RibbonResourceName);
                        return EmptyRibbonXml;
                    }
                    using (var reader = new StreamReader(stream))
                        return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("GetCustomUI failed", ex);
                return EmptyRibbonXml;
            }
        }

        public void OnRibbonLoad(IRibbonUI ribbonUI)
        {
            // Ignored while no session is connected, so a stale ribbon is not stored.
            if (!_shuttingDown) RibbonState.RibbonUI = ribbonUI;
        }

        public void OnOpenSearch(IRibbonControl control)
        {
            Logger.Info("Ribbon: OnOpenSearch");
            // Ribbon callbacks only log and post; each command runs later on the add-in's UI
            // thread.
            UiThread.Post(OpenSearchCommand.Execute);
        }

        public void OnRebuildIndex(IRibbonControl control)
        {
            Logger.Info("Ribbon: OnRebuildIndex");
            UiThread.Post(RebuildIndexCommand.Execute);
        }

        public void OnSearchSettings(IRibbonControl control)
        {
            Logger.Info("Ribbon: OnSearchSettings");
            UiThread.Post(OpenSettingsCommand.Execute);
        }

        public void OnHelp(IRibbonControl control)
        {
            Logger.Info("Ribbon: OnHelp");
            UiThread.Post(OpenHelpCommand.Execute);
        }

        /// <summary>
        /// Control ids map to localization keys; an id missing from these tables shows its own id
        /// as the label and an empty screentip or supertip.
        /// </summary>
        private static readonly Dictionary<string, string> _ribbonLabelKeys = new Dictionary<string, string>
        {
            { "btnOpenSearch", "Ribbon.OpenSearch" },
            { "btnRebuildIndex", "Ribbon.RebuildIndex" },
            { "btnSearchSettings", "Ribbon.Settings" },
            { "btnHelp", "Ribbon.Help" }
        };
        private static readonly Dictionary<string, string> _ribbonTipKeys = new Dictionary<string, string>
        {
            { "btnOpenSearch", "Ribbon.OpenSearch.Tip" },
            { "btnRebuildIndex", "Ribbon.RebuildIndex.Tip" },
            { "btnSearchSettings", "Ribbon.Settings.Tip" },
            { "btnHelp", "Ribbon.Help.Tip" }
        };
        private static readonly Dictionary<string, string> _ribbonSuperTipKeys = new Dictionary<string, string>
        {
            { "btnOpenSearch", "Ribbon.OpenSearch.SuperTip" },
            { "btnRebuildIndex", "Ribbon.RebuildIndex.SuperTip" },
            { "btnSearchSettings", "Ribbon.Settings.SuperTip" },
            { "btnHelp", "Ribbon.Help.SuperTip" }
        };

        public string GetLabel(IRibbonControl control)
        {
            string key;
            // Example: "btnHelp" yields Loc.S("Ribbon.Help"), while an unlisted id such as "btnX"
            // is shown as "btnX".
            return _ribbonLabelKeys.TryGetValue(control.Id, out key) ? Loc.S(key) : control.Id;
        }

        public string GetScreentip(IRibbonControl control)
        {
            string key;
            return _ribbonTipKeys.TryGetValue(control.Id, out key) ? Loc.S(key) : "";
        }

        public string GetSupertip(IRibbonControl control)
        {
            string key;
            return _ribbonSuperTipKeys.TryGetValue(control.Id, out key) ? Loc.S(key) : "";
        }
    }
}

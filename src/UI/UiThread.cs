/*
 * Enable must come before EnsureStarted does anything; EnsureStarted publishes a Session and
 * starts the thread, whose Run builds the hidden anchor form, installs AnchorContext, drains posts
 * queued during startup and enters the loop. Every shared field is read and written under the
 * single Gate lock. Post queues, schedules or runs inline depending on whether the context exists
 * and which thread calls it. Shutdown marks the session stopping and posts a teardown; Run's
 * finally then runs the cleanup and completes Exited. After a shutdown or a pump failure, Enable
 * must be called again before EnsureStarted starts a new pump.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OneNoteSearch.Logging;

namespace OneNoteSearch.UI
{
    // One Windows Forms pump on a dedicated STA thread owns every window, popup and dialog of the
    // add-in. Work is marshalled onto it through Post; Shutdown closes its windows and ends the loop.
    public static class UiThread
    {
        /// <summary>
        /// Task of the most recent Shutdown; already completed before any shutdown.
        /// </summary>
        public static Task LastShutdown { get { lock (Gate) return _lastShutdown; } }

        // State of one pump: its hidden anchor form, marshalling context, queued posts,
        // shutdown cleanup and exit signal.
        private sealed class Session
        {
            internal Form Anchor;
            internal SynchronizationContext Context;
            /// <summary>
            /// Compared by Post to decide whether to run an action inline.
            /// </summary>
            internal int ThreadId;
            /// <summary>
            /// Once set, Post drops new actions and Execute skips ones already scheduled.
            /// </summary>
            internal bool Stopping;
            /// <summary>
            /// Set by Shutdown and run once from Run's finally, outside the lock.
            /// </summary>
            internal Action Cleanup;
            internal readonly Queue<Action> Pending = new Queue<Action>();
            /// <summary>
            /// Asynchronous continuations keep awaiters from running on the pump thread inside
            /// Run's finally.
            /// </summary>
            internal readonly TaskCompletionSource<bool> Exited =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Posts through the anchor, so work reaches this pump's thread. Mono's
        // WindowsFormsSynchronizationContext sends every post to the first thread that created one,
        // which may be the host's or an earlier pump's.
        private sealed class AnchorContext : SynchronizationContext
        {
            private readonly Control _anchor;
            internal AnchorContext(Control anchor) { _anchor = anchor; }
            /// <summary>
            /// BeginInvoke needs the anchor's handle, which Run creates before installing this
            /// context.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { _anchor.BeginInvoke(d, state); }
            public override void Send(SendOrPostCallback d, object state) { _anchor.Invoke(d, state); }
        }

        private static Session _session;
        /// <summary>
        /// Cleared by Shutdown and by a pump exit, so Enable is required before each restart.
        /// </summary>
        private static bool _enabled;
        private static Task _lastShutdown = Task.CompletedTask;
        private static readonly object Gate = new object();

        public static void Enable() { lock (Gate) _enabled = true; }

        public static void EnsureStarted()
        {
            lock (Gate)
            {
                // A second call while a session exists does nothing.
                if (!_enabled || _session != null) return;
                var session = new Session();
                // Published before the thread starts, so Posts made in the gap land in Pending
                // instead of being dropped.
                _session = session;
                var thread = new Thread(delegate () { Run(session); })
                {
                    // A background thread does not keep the host process alive.
                    IsBackground = true,
                    Name = "OneNoteSearch.UiThread",
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }

        private static void Run(Session session)
        {
            try
            {
                session.ThreadId = Thread.CurrentThread.ManagedThreadId;
                try { Application.EnableVisualStyles(); } catch { }
                try { Application.SetCompatibleTextRenderingDefault(false); } catch { }

                // Off screen, 1x1, fully transparent and hidden on Load, so the anchor is never
                // seen.
                using (var form = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-32000, -32000),
                    Size = new System.Drawing.Size(1, 1),
                    Opacity = 0,
                })
                {
                    session.Anchor = form;
                    // Forces the handle onto this thread so BeginInvoke works before
                    // Application.Run starts.
                    var handle = form.Handle;
                    var context = new AnchorContext(form);
                    SynchronizationContext.SetSynchronizationContext(context);
                    // When Shutdown ran before the context was set, it posted no teardown, so the
                    // return below disposes the form and reaches finally instead of entering the
                    // loop; queued posts then run in FIFO order via BeginInvoke, which never runs
                    // them inline.
                    lock (Gate)
                    {
                        session.Context = context;
                        // Posts queued before the context existed are scheduled now.
                        if (session.Stopping) return;
                        while (session.Pending.Count > 0) Schedule(session, session.Pending.Dequeue());
                    }
                    form.Load += delegate { form.Hide(); };
                    Logger.Info("UI pump ready, thread=" + session.ThreadId);
                    // Blocks until the teardown posted by Shutdown calls ExitThread.
                    Application.Run(form);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UI pump failed", ex);
            }
            finally
            {
                Action cleanup;
                lock (Gate)
                {
                    // A form-time failure leaves no form whose Cleanup callback could clear the
                    // session; clear it here so the pump is restartable instead of wedged.
                    session.Stopping = true;
                    session.Pending.Clear();
                    cleanup = session.Cleanup;
                    session.Cleanup = null;
                    // Shutdown may already have cleared the session, and a newer pump may have
                    // started since; globals are reset only if they still point at this one.
                    if (ReferenceEquals(_session, session))
                    {
                        _session = null;
                        _enabled = false;
                    }
                }
                // Runs outside Gate so other threads calling in are not blocked while it works.
                try { if (cleanup != null) cleanup(); }
                catch (Exception ex) { Logger.Error("UI cleanup failed", ex); }
                session.Anchor = null;
                Logger.Info("UI pump exited");
                // Completed last, so awaiting Shutdown's task means the cleanup has finished.
                session.Exited.TrySetResult(true);
            }
        }

        /// <summary>
        /// Null actions are ignored, and actions are dropped silently when disabled, without a
        /// session or while stopping.
        /// </summary>
        public static void Post(Action action)
        {
            if (action == null) return;
            Session session;
            lock (Gate)
            {
                session = _session;
                if (!_enabled || session == null || session.Stopping) return;
                if (session.Context == null) { session.Pending.Enqueue(action); return; }
                if (Thread.CurrentThread.ManagedThreadId != session.ThreadId)
                {
                    Schedule(session, action);
                    return;
                }
            }
            // On the pump thread the action runs at once, before messages already queued, so it
            // can jump ahead of earlier cross-thread posts.
            Execute(session, action);
        }

        private static void Schedule(Session session, Action action)
        {
            try
            {
                // If the post throws, the error is logged and the action is lost.
                session.Context.Post(delegate (object _) { Execute(session, action); }, null);
            }
            catch (Exception ex)
            {
                Logger.Error("UI post failed", ex);
            }
        }

        private static void Execute(Session session, Action action)
        {
            // Stopping is checked again at run time; the lock is released before the action so it
            // can call Post itself.
            lock (Gate) { if (session.Stopping) return; }
            try { action(); }
            catch (Exception ex) { Logger.Error("UI action failed", ex); }
        }

        /// <summary>
        /// Null while no pump exists; dialogs can use it as their owner.
        /// </summary>
        public static IWin32Window Anchor
        {
            get { lock (Gate) return _session == null ? null : _session.Anchor; }
        }

        // Stops the current pump; the returned task completes once the pump has exited and the
        // cleanup has run. Without a pump, the cleanup is chained after the previous shutdown.
        public static Task Shutdown(Action cleanup = null)
        {
            lock (Gate)
            {
                // Disabling first makes Post and EnsureStarted refuse work immediately.
                _enabled = false;
                var session = _session;
                _session = null;
                if (session == null)
                {
                    if (cleanup != null)
                    {
                        // Without a pump the cleanup runs on the thread pool after the previous
                        // shutdown, whether or not that task faulted.
                        _lastShutdown = _lastShutdown.ContinueWith(
                            delegate (Task _state) { cleanup(); },
                            TaskScheduler.Default);
                    }
                    return _lastShutdown;
                }
                session.Stopping = true;
                session.Pending.Clear();
                // Only one cleanup per session; a repeat Shutdown finds no session and takes the
                // chaining branch.
                session.Cleanup = cleanup;
                _lastShutdown = session.Exited.Task;
                // Without a context no teardown is posted; Run sees Stopping and returns before
                // the loop.
                if (session.Context != null)
                {
                    try
                    {
                        session.Context.Post(delegate (object _)
                        {
                            // This delegate runs on the pump thread, where the anchor and its
                            // owned forms live.
                            var anchor = session.Anchor;
                            if (anchor != null)
                            {
                                // Owned forms are separate top-level windows; disposing the anchor
                                // alone would leave them open.
                                foreach (Form owned in anchor.OwnedForms)
                                {
                                    try { owned.Close(); owned.Dispose(); }
                                    catch (Exception ex) { Logger.Error("Owned window close failed", ex); }
                                }
                                // Disposing the anchor destroys its handle after the owned windows
                                // are closed.
                                anchor.Dispose();
                            }
                            // Ends Application.Run, letting Run dispose the form and enter its
                            // finally.
                            Application.ExitThread();
                        }, null);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("UI shutdown post failed", ex);
                    }
                }
                return _lastShutdown;
            }
        }
    }
}

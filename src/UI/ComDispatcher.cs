using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using OneNoteSearch.Logging;

namespace OneNoteSearch.UI
{
    // One dedicated STA thread makes every call into the host, one queued action at a time, in
    // order. Callers block in Run until their action finished, their stop event is set or the
    // timeout passes; Shutdown drops queued work, runs the cleanup there and ends the thread.
    public static class ComDispatcher
    {
        /// <summary>
        /// Reads under Gate because Shutdown replaces this task from other threads.
        /// </summary>
        public static Task LastShutdown { get { lock (Gate) return _lastShutdown; } }

        // State of one dispatcher thread: its queue, shutdown cleanup and exit signal.
        private sealed class Session
        {
            internal bool Stopping;
            internal Action Cleanup;
            internal readonly Queue<Action> Pending = new Queue<Action>();
            internal readonly TaskCompletionSource<bool> Exited =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // One queued call: the finished signal and whatever the action threw.
        private sealed class Call
        {
            internal readonly ManualResetEventSlim Finished = new ManualResetEventSlim(false);
            internal Exception Error;
        }

        private static Session _session;
        private static bool _enabled;
        private static Task _lastShutdown = Task.CompletedTask;
        private static readonly object Gate = new object();

        /// <summary>
        /// Shutdown resets the flag, so a new session needs Enable again. The thread itself starts
        /// with the first Run.
        /// </summary>
        public static void Enable() { lock (Gate) _enabled = true; }

        /// <summary>
        /// Returns true once the action has run; an exception it threw is rethrown here with its
        /// own type. Returns false when stop is set or the timeout passes first, and the action may
        /// still run later. While disabled or stopping nothing is queued and the call is cancelled.
        /// </summary>
        public static bool Run(Action action, ManualResetEventSlim stop, int timeoutMs)
        {
            var call = new Call();
            lock (Gate)
            {
                if (!_enabled) throw new OperationCanceledException("COM dispatcher is not running.");
                if (_session == null)
                {
                    var session = new Session();
                    _session = session;
                    var thread = new Thread(delegate () { Loop(session); })
                    {
                        IsBackground = true,
                        Name = "OneNoteSearch.ComDispatcher",
                    };
                    // Host COM objects expect a single-threaded apartment, set before Start.
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }
                _session.Pending.Enqueue(delegate
                {
                    try { action(); }
                    catch (Exception ex) { call.Error = ex; }
                    finally { call.Finished.Set(); }
                });
                Monitor.PulseAll(Gate);
            }
            if (WaitHandle.WaitAny(new[] { call.Finished.WaitHandle, stop.WaitHandle }, timeoutMs) != 0)
                return false;
            if (call.Error != null) ExceptionDispatchInfo.Capture(call.Error).Throw();
            return true;
        }

        private static void Loop(Session session)
        {
            try
            {
                while (true)
                {
                    Action next;
                    lock (Gate)
                    {
                        while (!session.Stopping && session.Pending.Count == 0) Monitor.Wait(Gate);
                        if (session.Stopping) break;
                        next = session.Pending.Dequeue();
                    }
                    next();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("COM dispatcher failed", ex);
            }
            finally
            {
                // Cleanup is taken under the lock but runs outside it, after the running action.
                Action cleanup;
                lock (Gate)
                {
                    session.Stopping = true;
                    session.Pending.Clear();
                    cleanup = session.Cleanup;
                    session.Cleanup = null;
                    if (ReferenceEquals(_session, session))
                    {
                        _session = null;
                        _enabled = false;
                    }
                }
                try { if (cleanup != null) cleanup(); }
                catch (Exception ex) { Logger.Error("COM cleanup failed", ex); }
                Logger.Info("COM dispatcher exited");
                session.Exited.TrySetResult(true);
            }
        }

        // Stops the current thread; the returned task completes once the thread has run the
        // cleanup and exited. Without a thread, the cleanup is chained after the previous shutdown.
        public static Task Shutdown(Action cleanup = null)
        {
            lock (Gate)
            {
                _enabled = false;
                var session = _session;
                _session = null;
                if (session == null)
                {
                    if (cleanup != null)
                    {
                        _lastShutdown = _lastShutdown.ContinueWith(
                            delegate (Task _state) { cleanup(); },
                            TaskScheduler.Default);
                    }
                    return _lastShutdown;
                }
                session.Stopping = true;
                session.Pending.Clear();
                session.Cleanup = cleanup;
                _lastShutdown = session.Exited.Task;
                Monitor.PulseAll(Gate);
                return _lastShutdown;
            }
        }
    }
}

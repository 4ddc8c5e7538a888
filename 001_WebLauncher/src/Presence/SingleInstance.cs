using System;
using System.Threading;
using WebLauncher.Diagnostics;

namespace WebLauncher.Presence
{
    /// <summary>
    /// One launcher per logon session, and the instance that is already there
    /// is the one that gets used.
    /// 
    /// An event rides beside the mutex: a second start signals it to wake the
    /// instance that is already running, which would otherwise never see that
    /// start at all.
    /// </summary>
    public sealed class SingleInstance : IDisposable
    {
        /// <summary>
        /// "Local\" scopes the mutex and the event to the current logon session. Builds that use
        /// another name do not see each other.
        /// </summary>
        public const string DefaultName = @"Local\GARLAVIK-launcher-5b1e7c3a-94d2-4f6e-8a0b-2c7d9e1f4a63";

        private const string SignalSuffix = "-show";

        private readonly string _name;

        private Mutex _mutex;
        private bool _owned;

        private EventWaitHandle _signal;
        private RegisteredWaitHandle _registration;

        public SingleInstance(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            _name = name;
        }

        /// <summary>
        /// Waits for the lock for at most <paramref name="wait"/>, and only
        /// then gives up. A fresh start asks at once; a relaunch waits out
        /// the process it is replacing — see
        /// <see cref="InstanceDecision.RestartWait"/>.
        /// </summary>
        public bool TryAcquire(TimeSpan wait)
        {
            // A second call after success returns without waiting again.
            if (_owned)
            {
                return true;
            }

            // Created lazily and reusable: after a failed attempt the next
            // call just waits on the same handle again.
            if (_mutex == null)
            {
                _mutex = new Mutex(false, _name);
            }

            try
            {
                // With TimeSpan.Zero, WaitOne only tests the mutex and returns at once.
                _owned = _mutex.WaitOne(wait);
            }
            catch (AbandonedMutexException)
            {
                // The last launcher was killed mid-flight. The mutex still
                // hands ownership over, and refusing it would strand the
                // user with a process nobody can reach.
                Log.Warn("instance: the previous launcher ended without letting go, taking over");
                _owned = true;
            }

            if (_owned && _signal == null)
            {
                // Only the lock holder creates the event, so SignalFirst finding it means a holder
                // exists. Auto-reset: each Set wakes the listener once.
                _signal = new EventWaitHandle(false, EventResetMode.AutoReset, _name + SignalSuffix);
            }

            return _owned;
        }

        /// <summary>
        /// Asks the instance that holds the lock to come forward. Returns
        /// false when no such instance is listening.
        /// </summary>
        public bool SignalFirst()
        {
            EventWaitHandle show;
            if (!EventWaitHandle.TryOpenExisting(_name + SignalSuffix, out show))
            {
                return false;
            }

            using (show)
            {
                return show.Set();
            }
        }

        /// <summary>
        /// Calls <paramref name="onSignal"/> each time a second start asks
        /// this instance to come forward. Does nothing until the lock is held,
        /// and registers only once.
        /// </summary>
        public void Listen(Action onSignal)
        {
            if (onSignal == null)
            {
                throw new ArgumentNullException("onSignal");
            }

            if (_signal == null || _registration != null)
            {
                return;
            }

            // executeOnlyOnce is false, so the registration fires on every signal. The callback
            // runs on a thread pool thread, so onSignal must reach the UI thread itself.
            _registration = ThreadPool.RegisterWaitForSingleObject(
                _signal,
                delegate
                {
                    try
                    {
                        // An exception left to escape a thread pool callback would end the
                        // process, so it is logged here.
                        onSignal();
                    }
                    catch (Exception error)
                    {
                        Log.Error("instance: showing the window for a second start failed", error);
                    }
                },
                null,
                Timeout.Infinite,
                false);
        }

        public void Dispose()
        {
            // Unregistered before the event is disposed, so the callback cannot wait on a disposed
            // handle.
            var registration = _registration;
            _registration = null;
            if (registration != null)
            {
                registration.Unregister(null);
            }

            if (_signal != null)
            {
                _signal.Dispose();
                _signal = null;
            }

            if (_mutex != null)
            {
                if (_owned)
                {
                    try
                    {
                        // ReleaseMutex throws ApplicationException when the calling thread does
                        // not own the mutex, so the release only takes effect on the thread that
                        // acquired it.
                        _mutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                        // Already released — nothing to undo.
                    }

                    _owned = false;
                }

                _mutex.Dispose();
                _mutex = null;
            }
        }
    }
}

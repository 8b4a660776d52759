/*
 * Keeps one redirection manager for each pair of session id and category, and gives a worker
 * thread to each manager that has a channel. Initialize must run first to create the map.
 * AddManager builds a USB, WC or Input manager, runs its RunAsync on a new thread unless its
 * channel is VC_INVALID, and stores both in a ManagerUnit under a ManagerKey. RemoveManager and
 * RemoveAll take entries out and tear them down with Stop, a bounded Join, Abort if needed, then
 * Dispose. All access to the map goes through managerLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Obrotro.ManagerReference;
using Obrotro.RedirectionManager.Native;

namespace Obrotro.RedirectionManager
{
    public class Controller
    {
        /// <summary>
        /// Raw handle of the window given to Initialize; AddManager wraps it, and only the USB
        /// manager receives it.
        /// </summary>
        public nint Parent;
        /// <summary>
        /// Null until Initialize runs; each method that uses it checks for null, logs an error and
        /// does nothing. ManagerKey does not override Equals or GetHashCode, so without its
        /// EqualityComparer lookups would compare references and never match.
        /// </summary>
        private Dictionary<ManagerKey, ManagerUnit> Managers;

        public bool IsDesktopViewer { get; private set; }

        /// <summary>
        /// Must run before the other members, since the map they depend on is created only here,
        /// under the lock.
        /// </summary>
        public void Initialize(nint hWnd, bool isDesktopViewer)
        {
            using (Log.TraceEntryExit())
            {
                Log.TraceInformation("Parent Window: {0}", hWnd);

                Parent = hWnd;
                IsDesktopViewer = isDesktopViewer;
                lock (managerLock)
                {
                    Managers = new Dictionary<ManagerKey, ManagerUnit>(new ManagerKey.EqualityComparer());
                }
            }
        }

        public void RemoveAll()
        {
            using (Log.TraceEntryExit())
            {
                lock (managerLock)
                {
                    if (Managers == null)
                    {
                        Log.TraceError("Managers list is not initialized");
                        return;
                    }

                    // ToList copies the keys because RemoveManager deletes from Managers, and
                    // changing a dictionary while enumerating its live key collection throws.
                    // Calling RemoveManager inside this lock works because a C# lock can be
                    // re-entered by the same thread.
                    foreach (var mk in Managers.Keys.ToList())
                    {
                        RemoveManager(mk);
                    }
                }
            }
        }

        public void AddManager(uint ccmSessionId, ManagerCategory type)
        {
            using (Log.TraceEntryExit())
            {
                Log.TraceInformation("Adding manager: [sessionId={0}, category={1}]", ccmSessionId, type);

                lock (managerLock)
                {
                    RedirectionManagerBase newManager = null;
                    Thread newThread = null;

                    if (Managers == null)
                    {
                        Log.TraceError("Managers list is not initialized");
                        return;
                    }

                    var parentWindow = new Win32WindowHandle(Parent);
                    if (parentWindow == null)
                    {
                        parentWindow = new Win32WindowHandle(NativeMethods.GetDesktopWindow());
                        Log.TraceError("Unable to find parent window.  Picking the Desktop as the parent");
                    }

                    // A category with no case here leaves newManager null, so the call logs an
                    // error and adds nothing.
                    switch (type)
                    {
                        case ManagerCategory.USB:
                            newManager = new UsbManager(ccmSessionId, parentWindow, this);
                            break;

                        case ManagerCategory.WC:
                            newManager = new WCManager(ccmSessionId, this);
                            break;

                        case ManagerCategory.Input:
                            newManager = new InputManager(ccmSessionId, this);
                            break;
                    }

                    if (newManager == null)
                    {
                        Log.TraceError("Could not create manager");
                        return;
                    }

                    // A manager whose ChannelName is VC_INVALID gets no thread but is still
                    // stored, with a null ManagerThread, which RemoveManager allows for.
                    if (newManager.ChannelName != Constants.VC_INVALID)
                    {
                        try
                        {
                            Log.TraceInformation("Creating manager thread for communication: [ChannelName:{0}]", newManager.ChannelName);
                            // The thread runs the manager's RunAsync; RemoveManager later calls
                            // Stop and waits on this thread.
                            newThread = new Thread(newManager.RunAsync);
                            Log.TraceInformation("Starting manager thread");
                            newThread.Start();
                        }
                        catch (Exception ex)
                        {
                            Log.TraceError("Failed to start manager thread: {0}", ex.Message);

                            // If starting fails, the manager is stopped, given 1500 ms before
                            // Abort, disposed, and never added to the map.
                            if (newThread != null && newThread.IsAlive)
                            {
                                Log.TraceInformation("Manager thread is still running, stopping it now");

                                if (newManager != null)
                                {
                                    newManager.Stop();
                                }

                                if (!newThread.Join(1500))
                                {
                                    Log.TraceError("Failed to stop manager thread.  Trying abort.");
                                    newThread.Abort();
                                }
                            }

                            Log.TraceInformation("Disposing of manager object");

                            if (newManager != null)
                            {
                                newManager.Dispose();
                            }

                            return;
                        }
                    }

                    try
                    {
                        Log.TraceInformation("Adding new manager to the list");
                        var k = new ManagerKey(ccmSessionId, type);
                        var v = new ManagerUnit(newThread, newManager);
                        // A second manager for the same session id and category makes Add throw;
                        // the error is logged and the existing entry stays in the map.
                        Managers.Add(k, v);
                    }
                    catch (Exception ex)
                    {
                        Log.TraceError("Failed to add manager to the list: {0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// A pair with no entry only produces a logged error.
        /// </summary>
        public void RemoveManager(uint ccmSessionId, ManagerCategory type)
        {
            using (Log.TraceEntryExit())
            {
                Log.TraceInformation("Removing manager using category: [sessionId={0}, category={1}]", ccmSessionId, type);

                lock (managerLock)
                {
                    var mk = new ManagerKey(ccmSessionId, type);
                    RemoveManager(mk);
                }
            }
        }

        /// <summary>
        /// The entry leaves the map before teardown, so GetManager returns null from then on. Stop
        /// is called before waiting on the thread, and Dispose only after the thread has ended or
        /// been aborted.
        /// </summary>
        private void RemoveManager(ManagerKey key)
        {
            using (Log.TraceEntryExit())
            {
                Log.TraceInformation("Removing manager using key: [ManagerKey='{0}']", key);

                lock (managerLock)
                {
                    if (Managers == null)
                    {
                        Log.TraceError("Managers list is not initialized");
                        return;
                    }

                    if (!Managers.ContainsKey(key))
                    {
                        Log.TraceError("Manager key not found in the list");
                        return;
                    }

                    ManagerUnit mu = Managers[key];

                    Log.TraceInformation("Removing manager from list");
                    Managers.Remove(key);

                    if (mu == null)
                    {
                        Log.TraceError("Manager unit is null");
                        return;
                    }

                    if (mu.ManagerObject != null)
                    {
                        Log.TraceInformation("Stopping manager");
                        mu.ManagerObject.Stop();
                    }

                    if (mu.ManagerThread != null && mu.ManagerThread.IsAlive)
                    {
                        try
                        {
                            Log.TraceInformation("Waiting for manager thread to stop");

                            // Waits at most 1500 ms while still holding the lock, so other
                            // Controller calls block meanwhile. Example: RemoveAll over three
                            // managers whose threads never stop holds the lock for about 3 × 1.5 =
                            // 4.5 s before the last abort.
                            if (!mu.ManagerThread.Join(1500))
                            {
                                Log.TraceError("Failed to stop manager thread.  Trying abort.");
                                mu.ManagerThread.Abort();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.TraceError("Error while stopping manager thread: {0}", ex.Message);
                        }
                    }

                    if (mu.ManagerObject != null)
                    {
                        try
                        {
                            Log.TraceInformation("Disposing of manager object");
                            mu.ManagerObject.Dispose();
                            mu.ManagerObject = null;
                        }
                        catch (Exception ex)
                        {
                            Log.TraceError("Error while disposing manager: {0}", ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null, with a logged message, when no manager exists for the pair or before
        /// Initialize, so callers must check. A manager stored without a thread is returned the
        /// same way.
        /// </summary>
        public RedirectionManagerBase GetManager(uint sessionUniqueId, ManagerCategory type)
        {
            Log.TraceInformation("Getting manager: [sessionId={0}, category={1}]", sessionUniqueId, type);

            var k = new ManagerKey(sessionUniqueId, type);
            RedirectionManagerBase manager = null;

            lock (managerLock)
            {
                if (Managers != null && k != null)
                {
                    try
                    {
                        manager = Managers[k].ManagerObject;
                    }
                    catch (KeyNotFoundException ex)
                    {
                        Log.TraceWarning("Exception KeyNotFoundException occurred: {0}", ex.Message);
                    }
                }
                else
                {
                    Log.TraceError("Controller::GetManager : Could not retrieve manager");
                }
            }

            return manager;
        }

        /// <summary>
        /// Guards Managers; every member that touches the map takes it, and nested RemoveManager
        /// calls re-enter it on the same thread.
        /// </summary>
        private readonly object managerLock = new object();

        /// <summary>
        /// Pairs a manager with the thread running it. The thread is null when the manager has no
        /// channel, and ManagerObject can be set so teardown can clear it after Dispose.
        /// </summary>
        private class ManagerUnit
        {
            private readonly Thread managerThread;
            private RedirectionManagerBase managerObject;

            public ManagerUnit(Thread thread, RedirectionManagerBase manager)
            {
                managerThread = thread;
                managerObject = manager;
            }

            public Thread ManagerThread
            {
                get
                {
                    return managerThread;
                }

            }

            public RedirectionManagerBase ManagerObject
            {
                get
                {
                    return managerObject;
                }

                set
                {
                    managerObject = value;
                }
            }
        }

        /// <summary>
        /// Identity of a map entry: a session id plus a category. Equality and hashing exist only
        /// in the nested EqualityComparer.
        /// </summary>
        private class ManagerKey
        {
            protected readonly uint sessionId;
            protected readonly ManagerCategory type;

            public ManagerKey(uint id, ManagerCategory ty)
            {
                sessionId = id;
                type = ty;
            }

            public override string ToString()
            {
                return "Session id " + sessionId + ", Type " + type;
            }

            public class EqualityComparer : IEqualityComparer<ManagerKey>
            {
                public bool Equals(ManagerKey lvalue, ManagerKey rvalue)
                {
                    if (lvalue.sessionId.Equals(rvalue.sessionId))
                    {
                        return lvalue.type.Equals(rvalue.type);
                    }
                    return false;
                }

                /// <summary>
                /// XORs the hashes of both fields. uint.GetHashCode returns the value itself, so
                /// session 6 with a category whose hash is 2 gives 6 ^ 2 = 4. Equal keys always
                /// hash alike; different pairs that collide are told apart by Equals.
                /// </summary>
                public int GetHashCode(ManagerKey value)
                {
                    return (value.sessionId.GetHashCode() ^ value.type.GetHashCode());
                }
            }
        }
    }
}

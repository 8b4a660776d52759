// Does the Desktop Viewer's part, which is not to be had: creates a Controller, adds the managers of each
// ICA session given on the command line, registers the host's callbacks and calls the managers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Obrotro.ManagerReference;
using Obrotro.RedirectionManager;

namespace DesktopViewerHost
{
    /// <summary>
    /// Hosts the redirection managers of the sessions given as arguments and writes to the console
    /// whatever they report through the callbacks below.
    /// </summary>
    internal static class Program
    {
        // The host's callbacks; kept here for as long as the native function pointers to them are in use.
        private static readonly RedirectionManagerBase.Delegate_for_OnStatusChanged StatusChanged =
            session => Console.WriteLine("Session {0}: OnStatusChanged", session);
        private static readonly RedirectionManagerBase.Delegate_for_OnStopped Stopped =
            session => Console.WriteLine("Session {0}: OnStopped", session);

        /// <summary>
        /// Returns 2 when no argument is given or any argument is not an unsigned integer, and 0
        /// once all managers have been removed.
        /// </summary>
        private static int Main(string[] args)
        {
            var sessions = new uint[args.Length];
            // Starts false for an empty argument list, so running with no session IDs ends in the
            // usage message.
            bool valid = args.Length > 0;
            for (int i = 0; i < args.Length; i++)
            {
                // The & operator has no short-circuit, so each argument is still parsed after an
                // earlier failure; for "5 x" the first parse succeeds, the second fails and valid
                // ends up false.
                valid &= uint.TryParse(args[i], out sessions[i]);
            }
            if (!valid)
            {
                Console.Error.WriteLine("Usage: mono DesktopViewerHost.exe SESSION_ID [SESSION_ID ...]");
                return 2;
            }

            var controller = new Controller();
            controller.Initialize(IntPtr.Zero, true);

            foreach (uint session in sessions)
            {
                // Each session gets its managers added in this order, which differs from the order
                // in ManagerCategory.
                foreach (ManagerCategory category in new[] { ManagerCategory.USB, ManagerCategory.Input, ManagerCategory.WC })
                {
                    controller.AddManager(session, category);
                    RedirectionManagerBase manager = controller.GetManager(session, category);
                    // A null manager skips both registration and the status line, and the loop
                    // goes on to the next category.
                    if (manager == null)
                    {
                        Console.WriteLine("Session {0}: no {1} manager", session, category);
                        continue;
                    }

                    // Only the USB manager receives the callbacks as native function pointers;
                    // every other manager gets the delegates themselves through Register.
                    if (manager is UsbManager)
                    {
                        // The Desktop Viewer's native code hands its callbacks in as function pointers.
                        manager.RegisterEventHandler(ManagerEventHandler.OnStatusChanged, Marshal.GetFunctionPointerForDelegate(StatusChanged));
                        manager.RegisterEventHandler(ManagerEventHandler.OnStopped, Marshal.GetFunctionPointerForDelegate(Stopped));
                    }
                    else
                    {
                        Register(manager);
                    }
                    Console.WriteLine("Session {0}: {1} on channel '{2}', active: {3}", session, manager.GetType().Name, manager.ChannelName, manager.IsActive());
                }
            }

            foreach (uint session in sessions)
            {
                // The type pattern is false for a null manager as well as for another type, so
                // sessions whose USB manager was not made are skipped.
                if (controller.GetManager(session, ManagerCategory.USB) is UsbManager usb)
                {
                    List<DeviceMenuItem> menu = usb.GetDeviceMenuItems();
                    Console.WriteLine("Session {0}: USB menu of {1} item(s)", session, menu.Count);
                    foreach (DeviceMenuItem item in menu)
                    {
                        Console.WriteLine("  {0} {1}, checked: {2}, enabled: {3}", item.Id, item.Name, item.IsChecked, item.IsEnabled);
                    }
                }
                if (controller.GetManager(session, ManagerCategory.Input) is InputManager input)
                {
                    // Printed before RetrieveSettings is called, so the message shows up before
                    // the settings arrive.
                    Console.WriteLine("Session {0}: waiting for the input settings", session);
                    InputSettings settings = input.RetrieveSettings();
                    Console.WriteLine("Session {0}: relative mouse supported by host: {1}, by feature: {2}, enabled: {3}, constrain to window: {4}, scale input: {5}",
                                      session, settings.HostSupported, settings.FeatureSupported, settings.EnableRelativeMouse, settings.ConstrainToWindow, settings.ScaleMouseInput);
                }
            }

            foreach (uint session in sessions)
            {
                // With using var, the manager is disposed at the end of each loop iteration, which
                // is after thread.Join below.
                using var ime = new LocalIMEManager(session, controller);
                Register(ime);
                // RunAsync runs on its own thread while this thread reads the settings and then
                // asks it to stop.
                var thread = new Thread(ime.RunAsync);
                thread.Start();
                Console.WriteLine("Session {0}: local IME feature state: {1}", session, ime.RetrieveSettings().FeatureState);
                ime.Stop();
                // As the Controller does: the manager's thread ends before the manager is disposed.
                thread.Join();
            }

            // Finds the smallest session ID that was not passed in; for sessions 0, 1 and 3 it
            // tries 0, then 1, and stops at 2.
            uint other = 0;
            while (Array.IndexOf(sessions, other) >= 0)
            {
                other++;
            }
            Console.WriteLine("Session {0}: {1}", other, controller.GetManager(other, ManagerCategory.USB) == null ? "no manager, as it was not added" : "a manager");

            // sessions[0] always exists here, since an empty argument list ended the program at
            // the usage message.
            Console.WriteLine("Removing the input manager of session {0}", sessions[0]);
            controller.RemoveManager(sessions[0], ManagerCategory.Input);
            Console.WriteLine("Removing all managers");
            controller.RemoveAll();
            return 0;
        }

        /// <summary>
        /// Passes the delegates held in the static fields, so the same two callbacks serve every
        /// manager registered this way.
        /// </summary>
        private static void Register(RedirectionManagerBase manager)
        {
            manager.RegisterEventHandler(ManagerEventHandler.OnStatusChanged, StatusChanged);
            manager.RegisterEventHandler(ManagerEventHandler.OnStopped, Stopped);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obrotro.ManagerReference;
using Xunit;

namespace Obrotro.RedirectionManager.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void AddsGivesAndRemovesTheManagerOfEachCategory()
        {
            var controller = new Controller();
            controller.AddManager(101, ManagerCategory.USB);
            Assert.Null(controller.GetManager(101, ManagerCategory.USB));

            controller.Initialize(IntPtr.Zero, true);
            controller.AddManager(101, ManagerCategory.USB);
            controller.AddManager(101, ManagerCategory.Input);
            Assert.Null(controller.GetManager(101, ManagerCategory.WC));
            controller.AddManager(101, ManagerCategory.WC);

            Assert.Equal("CTXGUSB", Assert.IsType<UsbManager>(controller.GetManager(101, ManagerCategory.USB)).ChannelName);
            Assert.Equal("CTXICA ", Assert.IsType<InputManager>(controller.GetManager(101, ManagerCategory.Input)).ChannelName);
            Assert.Equal("CTXWC  ", Assert.IsType<WCManager>(controller.GetManager(101, ManagerCategory.WC)).ChannelName);
            Assert.Null(controller.GetManager(102, ManagerCategory.USB));

            controller.RemoveManager(101, ManagerCategory.Input);
            Assert.Null(controller.GetManager(101, ManagerCategory.Input));
            Assert.NotNull(controller.GetManager(101, ManagerCategory.USB));
            controller.AddManager(101, ManagerCategory.Input);
            Assert.IsType<InputManager>(controller.GetManager(101, ManagerCategory.Input));

            controller.RemoveAll();
            Assert.Null(controller.GetManager(101, ManagerCategory.USB));
            Assert.Null(controller.GetManager(101, ManagerCategory.WC));
        }

        [Fact]
        public void HostCallbacksAreCalledWithTheSessionWhenAManagerStops()
        {
            var calls = new List<string>();
            RedirectionManagerBase.Delegate_for_OnStatusChanged changed = session => calls.Add("changed " + session);
            RedirectionManagerBase.Delegate_for_OnStopped stopped = session => calls.Add("stopped " + session);
            var controller = new Controller();
            controller.Initialize(IntPtr.Zero, true);
            controller.AddManager(201, ManagerCategory.USB);
            RedirectionManagerBase usb = controller.GetManager(201, ManagerCategory.USB);
            usb.RegisterEventHandler(ManagerEventHandler.OnStatusChanged, Marshal.GetFunctionPointerForDelegate(changed));
            usb.RegisterEventHandler(ManagerEventHandler.OnStopped, Marshal.GetFunctionPointerForDelegate(stopped));

            using (var ime = new LocalIMEManager(202, controller))
            {
                ime.RegisterEventHandler(ManagerEventHandler.OnStatusChanged, changed);
                ime.RegisterEventHandler(ManagerEventHandler.OnStopped, stopped);
                ime.Stop();
            }
            controller.RemoveAll();

            Assert.Equal(new[] { "changed 202", "stopped 202", "changed 201", "stopped 201" }, calls);
            GC.KeepAlive(changed);
            GC.KeepAlive(stopped);
        }
    }
}

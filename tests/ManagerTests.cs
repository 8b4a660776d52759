using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.ManagerReference;
using Xunit;

namespace Obrotro.RedirectionManager.Tests
{
    public class ManagerTests
    {
        // Hands a message to a manager as its receive loop does.
        private static void Receive(RedirectionManagerBase manager, string message) =>
            Invoke(manager, "ProcessData", Encoding.UTF8.GetBytes(message));

        private static object Invoke(RedirectionManagerBase manager, string method, object argument) =>
            typeof(RedirectionManagerBase).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, new[] { argument });

        private static FieldInfo Field(Type type, string name) => type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        // Stands in for the pipe to the virtual driver: a file, whose reads give at most 8 bytes, as a pipe may.
        private class ChunkedPipe : FileStream
        {
            public ChunkedPipe(RedirectionManagerBase manager) : base(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1024, FileOptions.DeleteOnClose)
            {
                Field(typeof(RedirectionManagerBase), "pipeFStream").SetValue(manager, this);
                Field(typeof(RedirectionManagerBase), "pipeHandle").SetValue(manager, SafeFileHandle);
                Field(typeof(RedirectionManagerBase), "_WaitForCancelAsync").SetValue(manager, new TaskCompletionSource<int>().Task);
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
                base.ReadAsync(buffer, offset, Math.Min(count, 8), cancellationToken);
        }

        private static Controller NewController()
        {
            var controller = new Controller();
            controller.Initialize(IntPtr.Zero, true);
            return controller;
        }

        [Fact]
        public void UsbManagerWithNoDriverReadyHasNoDevicesAndDefaultSettings()
        {
            Controller controller = NewController();
            controller.AddManager(301, ManagerCategory.USB);
            var usb = (UsbManager)controller.GetManager(301, ManagerCategory.USB);

            Assert.Empty(usb.ListDevices());
            Assert.Empty(usb.GetDeviceMenuItems());
            Assert.False(usb.AreDevicesAttached());
            Assert.False(usb.StoreSettings(new UsbSettings()));
            UsbSettings settings = usb.RetrieveSettings();
            Assert.Equal(UsbInsertionAction.Ask, settings.NewDevices);
            Assert.Equal(UsbInsertionAction.Ask, settings.ExistingDevices);
            controller.RemoveAll();
        }

        [Fact]
        public void LocalIMEManagerWithNoDriverReadyHasDefaultSettings()
        {
            using var ime = new LocalIMEManager(401, NewController());

            Assert.False(ime.StoreSettings(new LocalIMESettings { FeatureState = LocalIMEMode.Seamless }));
            Assert.Equal(LocalIMEMode.Off, ime.RetrieveSettings().FeatureState);
            ime.Stop();
        }

        [Fact]
        public void SettingsAndStatusTextsMapBothWays()
        {
            foreach (UsbInsertionAction action in Enum.GetValues(typeof(UsbInsertionAction)))
            {
                Assert.Equal(action, UsbSettings.FromString(UsbSettings.ToString(action)));
            }
            Assert.Equal("Ignore", UsbSettings.ToString(UsbInsertionAction.Ignore));
            Assert.Throws<InvalidDataException>(() => UsbSettings.FromString("Never"));

            foreach (UsbDeviceConnectionStatus status in Enum.GetValues(typeof(UsbDeviceConnectionStatus)))
            {
                Assert.Equal(status, UsbDevice.FromString(status.ToString()));
            }
            Assert.Equal(UsbDeviceConnectionStatus.Unknown, UsbDevice.FromString("Gone"));
        }

        [Fact]
        public void DriverStatusMessagesSetWhetherAManagerIsActive()
        {
            Controller controller = NewController();
            controller.AddManager(601, ManagerCategory.USB);
            controller.AddManager(601, ManagerCategory.WC);
            var ime = new LocalIMEManager(602, controller);
            int changes = 0;
            RedirectionManagerBase.Delegate_for_OnStatusChanged changed = session => changes++;
            RedirectionManagerBase usb = controller.GetManager(601, ManagerCategory.USB);
            RedirectionManagerBase wc = controller.GetManager(601, ManagerCategory.WC);

            foreach (var (manager, tag) in new[] { (usb, "USBDriverStatus"), (ime, "LocalIMEDriverStatus") })
            {
                manager.RegisterEventHandler(ManagerEventHandler.OnStatusChanged, changed);
                Receive(manager, $"<{tag}>Ready</{tag}>");
                Assert.True(manager.IsActive());
                Receive(manager, $"<{tag}>NotReady</{tag}>");
                Assert.False(manager.IsActive());
            }
            Assert.Equal(4, changes);

            wc.RegisterEventHandler(ManagerEventHandler.OnStatusChanged, changed);
            Invoke(wc, "PipeStateChange", true);
            Assert.True(wc.IsActive());
            Invoke(wc, "PipeStateChange", true);
            Invoke(wc, "PipeStateChange", false);
            Assert.False(wc.IsActive());
            Assert.Equal(6, changes);

            ime.Stop();
            ime.Dispose();
            controller.RemoveAll();
        }

        [Fact]
        public async Task MessagesAreFramedWithTheirSizeInBytesAndReadWhole()
        {
            var input = new InputManager(801, NewController());
            using var pipe = new ChunkedPipe(input);

            Invoke(input, "TransmitData", "<Name>Zoë</Name>");
            pipe.Position = 0;
            var read = (Task<byte[]>)Invoke(input, "ReadMessageAsync", CancellationToken.None);

            Assert.Equal("<Name>Zoë</Name>", Encoding.UTF8.GetString(await read));
        }

        [Fact]
        public void AMessageThatFailsToParseLeavesTheManagersLockFree()
        {
            Controller controller = NewController();
            var input = new InputManager(811, controller);
            var ime = new LocalIMEManager(812, controller);
            var usb = new UsbManager(813, null, controller);

            foreach (var (manager, gate, message) in new (RedirectionManagerBase, string, string)[]
            {
                (input, "_settingsdata", "<RespRelativeMouseData><HostSupported>true</RespRelativeMouseData>"),
                (ime, "SettingsData", "<LocalIMERetrieveSettings><FeatureState>Sometimes</FeatureState></LocalIMERetrieveSettings>"),
                (usb, "DeviceListLock", "<USBDeviceList><Item><DeviceName>Key</DeviceName>"),
                (usb, "SettingsData", "<USBRetrieveSettings><NewDevices>Never</NewDevices></USBRetrieveSettings>"),
            })
            {
                Exception error = null;
                var receiver = new Thread(() =>
                {
                    try
                    {
                        Receive(manager, message);
                    }
                    catch (TargetInvocationException ex)
                    {
                        error = ex.InnerException;
                    }
                });
                receiver.Start();
                receiver.Join();

                Assert.NotNull(error);
                object held = Field(manager.GetType(), gate).GetValue(manager);
                Assert.True(Monitor.TryEnter(held, 1000), $"{gate} of {manager.GetType().Name} is still held");
                Monitor.Exit(held);
            }
            ime.Dispose();
            usb.Dispose();
        }

        [Fact]
        public async Task StoppingAUsbManagerWakesTheCallersWaitingForTheDriver()
        {
            var usb = new UsbManager(821, null, NewController());
            using var pipe = new ChunkedPipe(usb);
            Receive(usb, "<USBDriverStatus>Ready</USBDriverStatus>");

            Task<UsbDevice[]> devices = Task.Run(usb.ListDevices);
            Assert.True(SpinWait.SpinUntil(() => new FileInfo(pipe.Name).Length > 0, 5000));
            long asked = new FileInfo(pipe.Name).Length;
            Task<UsbSettings> settings = Task.Run(usb.RetrieveSettings);
            Assert.True(SpinWait.SpinUntil(() => new FileInfo(pipe.Name).Length > asked, 5000));
            usb.Stop();

            Assert.Same(devices, await Task.WhenAny(devices, Task.Delay(5000)));
            Assert.Empty(await devices);
            Assert.Same(settings, await Task.WhenAny(settings, Task.Delay(5000)));
            Assert.Equal(UsbInsertionAction.Ask, (await settings).NewDevices);
            usb.Dispose();
        }
    }
}

/*
 * Manages USB redirection for one session by sending short XML requests through TransmitData and
 * handling the XML replies in ProcessData. ListDevices and RetrieveSettings each take a monitor,
 * send a request and Wait. ProcessData takes the same monitor, fills the shared field and Pulses
 * to wake the waiting caller. PipeStateChange and Stop pulse both monitors when no reply will
 * come, so a waiter returns an empty list or default settings. GetDeviceMenuItems and
 * AreDevicesAttached build on ListDevices, and the settings types convert insertion actions to and
 * from the exact wire text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// In this class isActive gates every outgoing request. It is set only from a "USBDriverStatus"
    /// reply and is cleared by PipeStateChange and Stop.
    /// </summary>
    public sealed class UsbManager : RedirectionManagerBase
    {
        /// <summary>
        /// Hides the base class's Parent member with a window handle typed property, set once by
        /// the constructor.
        /// </summary>
        public new Win32WindowHandle Parent { get; private set; }

        /// <summary>
        /// Holds the items of the latest "USBDeviceList" reply. ProcessData writes it and
        /// ListDevices reads it, both under DeviceListLock, and ListDevices resets it to empty
        /// before each request so it never carries over a previous reply.
        /// </summary>
        private UsbDevice[]? DeviceListData;
        /// <summary>
        /// The instance is also the monitor for the RetrieveSettings handshake, so it must stay the
        /// same object; replacing it would put the waiter and the pulser on different locks.
        /// </summary>
        private readonly UsbSettings SettingsData = new UsbSettings();

        /// <summary>
        /// ListDevices waits on this monitor, while ProcessData, PipeStateChange and Stop pulse it.
        /// </summary>
        private readonly object DeviceListLock = new object();

        /// <summary>
        /// Create a USB redirection manager for the specified session.
        /// </summary>
        public UsbManager(uint sessionUniqueId, Win32WindowHandle parent, Controller controller) : base(sessionUniqueId, Constants.VC_CTXGUSB, true, controller)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                this.Parent = parent;
            }
        }

        // XML parsing code
        private bool ParseItemList(ref XmlReader xReader, ref UsbDevice[] deviceListData)
        {
            // device list
            if (xReader.ReadToFollowing("Item"))
            {
                // Reads consecutive sibling Item elements into a queue in reply order. An item
                // that fails to parse ends the loop, but the items before it are still stored;
                // with no Item at all, deviceListData is left untouched.
                Queue<UsbDevice> itemList = new Queue<UsbDevice>();
                do
                {
                    UsbDevice item = new UsbDevice();
                    // Each Item gets its own subtree reader so the forward searches in ParseItem
                    // cannot run past the end of that Item.
                    XmlReader subReader = xReader.ReadSubtree();
                    if (!ParseItem(ref subReader, ref item))
                    {
                        // failed to parse our item list!
                        break;
                    }
                    itemList.Enqueue(item); // one more item to store

                } while (xReader.ReadToNextSibling("Item"));

                // close current tag
                xReader.Close();

                // The array is sized to the queue, so three Items received give an array of length
                // 3 in the same order; sorting is done later by ListDevices.
                deviceListData = new UsbDevice[itemList.Count];
                for (int index = 0; index < deviceListData.Length; ++index)
                {
                    deviceListData[index] = itemList.Dequeue();
                }
            }
            // Returns true on every path, and both callers in this class ignore the result.
            return true;
        }

        /// <summary>
        /// ReadToFollowing searches only forward, so the elements must appear in this exact order:
        /// DeviceName, DeviceID, InterfaceNumber, Connection, DeviceType, OptiEnabled,
        /// RedirectionMode, DenyRule, VID, PID, Release, ParentDisplayName. If any element up to
        /// Release is missing, false is returned and device is not written.
        /// </summary>
        private bool ParseItem(ref XmlReader xReader, ref UsbDevice device)
        {
            // device name
            if (xReader.ReadToFollowing("DeviceName"))
            {
                // ReadString returns the element's text content, so an empty element yields "".
                string deviceName = xReader.ReadString();

                // device id
                if (xReader.ReadToFollowing("DeviceID"))
                {
                    string deviceId = xReader.ReadString();

                    // interface number
                    if (xReader.ReadToFollowing("InterfaceNumber"))
                    {
                        string deviceInterfaceNumber = xReader.ReadString();

                        // attach status
                        if (xReader.ReadToFollowing("Connection"))
                        {
                            string connectionString = xReader.ReadString();

                            // optimized status
                            if (xReader.ReadToFollowing("DeviceType"))
                            {
                                string deviceTypeString = xReader.ReadString();

                                // optVC_enabled status
                                if (xReader.ReadToFollowing("OptiEnabled"))
                                {
                                    string optVCString = xReader.ReadString();

                                    // GUSB_Redirection status
                                    if (xReader.ReadToFollowing("RedirectionMode"))
                                    {
                                        string GUsbString = xReader.ReadString();

                                        // DenyRule status
                                        if (xReader.ReadToFollowing("DenyRule"))
                                        {
                                            string denyRuleString = xReader.ReadString();

                                            // VID
                                            if (xReader.ReadToFollowing("VID"))
                                            {
                                                string vendorIdString = xReader.ReadString();

                                                // PID
                                                if (xReader.ReadToFollowing("PID"))
                                                {
                                                    string productIdString = xReader.ReadString();

                                                    // release
                                                    if (xReader.ReadToFollowing("Release"))
                                                    {
                                                        string releaseString = xReader.ReadString();

                                                        // parent 
                                                        if (xReader.ReadToFollowing("ParentDisplayName"))
                                                        {
                                                            string parentDisplayName = xReader.ReadString();

                                                            // store retrieved values 
                                                            device = new UsbDevice();
                                                            device.DisplayName = deviceName;
                                                            device.DeviceId = deviceId;
                                                            device.InterfaceNumber = deviceInterfaceNumber;
                                                            device.ConnectionStatus = UsbDevice.FromString(connectionString);
                                                            // These are exact, case-sensitive comparisons: only
                                                            // "generic" marks a generic device, and only "true"
                                                            // sets the other flags, so "True" or "1" read as
                                                            // false.
                                                            device.GenericDevice = (deviceTypeString == "generic" ? true : false);
                                                            device.OptiVCEnabled = (optVCString == "true" ? true : false);
                                                            device.GUsbMode = (GUsbString == "true" ? true : false);
                                                            device.DenyRule = (denyRuleString == "true" ? true : false);
                                                            device.VID = vendorIdString;
                                                            device.PID = productIdString;

                                                            // An empty ParentDisplayName is stored as null
                                                            // rather than "", so consumers only need to test for
                                                            // null to detect "no parent".
                                                            if (string.Compare(parentDisplayName, "", StringComparison.Ordinal) != 0)
                                                                device.ParentDisplayName = parentDisplayName;
                                                            else
                                                                device.ParentDisplayName = null;

                                                            device.Release = releaseString;
                                                        }

                                                        // Interface entries use the same Item format and are
                                                        // parsed recursively into the device's own list.
                                                        // This runs whether or not ParentDisplayName was
                                                        // found.
                                                        if (xReader.ReadToFollowing("USBInterfaceList"))
                                                        {
                                                            XmlReader subReader = xReader.ReadSubtree();
                                                            this.ParseItemList(ref subReader,
                                                                ref device.DeviceInterfaceListData);
                                                        }
                                                        else // no data left to read, no virtual device added, so set to an empty list
                                                        {
                                                            // When the USBInterfaceList element is absent, the
                                                            // interface list becomes an empty array rather than
                                                            // keeping whatever it held before.
                                                            device.DeviceInterfaceListData = new UsbDevice[0];
                                                        }

                                                        // close current tag
                                                        xReader.Close();
                                                        return true;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // Reached when any required element up to and including Release is missing inside this
            // Item.
            return false;
        }

        /// <summary>
        /// Each payload carries one message, and the name of the first node read chooses the
        /// handler.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                MemoryStream memStrm = new MemoryStream(data);
                XmlReader xReader = XmlReader.Create(memStrm);

                if (xReader.Read())
                {
                    TraceModule<MyTraceModuleInstaller>.TraceInformation($"UsbManager::ProcessData : processing tag {xReader.Name}");
                    switch (xReader.Name)
                    {
                        case "USBDriverStatus":
                            // The next node is the element's text. For example,
                            // "<USBDriverStatus>Ready</USBDriverStatus>" marks the manager active,
                            // any other text marks it inactive, and listeners are notified in both
                            // cases.
                            if (xReader.Read())
                            {
                                this.isActive = (xReader.Value == "Ready");
                                this.OnStatusActiveChanged();
                            }
                            break;

                        case "USBDeviceList":
                            // ListDevices holds this lock until its Wait releases it, so Enter
                            // here blocks until the requester is parked. The Pulse wakes one
                            // waiter, which resumes only after the Exit below.
                            Monitor.Enter(this.DeviceListLock); // lock
                            try
                            {
                                XmlReader subReader = xReader.ReadSubtree();
                                // Passing the field by ref lets ParseItemList write the new array
                                // straight into DeviceListData.
                                this.ParseItemList(ref subReader, ref this.DeviceListData);
                                Monitor.Pulse(this.DeviceListLock); // unblock
                            }
                            finally
                            {
                                Monitor.Exit(this.DeviceListLock); // unlock
                            }
                            break;

                        case "USBRetrieveSettings":
                            // The settings object itself is the lock that RetrieveSettings waits
                            // on.
                            Monitor.Enter(this.SettingsData); // lock
                            try
                            {
                                // Each section is optional, and a missing one keeps its previous
                                // value. For example, <NewDevices
                                // ReadOnly="True">Ignore</NewDevices> sets NewDevicesReadOnly to
                                // true and NewDevices to Ignore, since the attribute is
                                // lower-cased before comparison.
                                if (xReader.ReadToFollowing("NewDevices"))
                                {
                                    string? strNewDevices = xReader.GetAttribute("ReadOnly");
                                    if (strNewDevices != null)
                                    {
                                        this.SettingsData.NewDevicesReadOnly = strNewDevices.ToLowerInvariant() == "true";
                                    }
                                
                                    // FromString is case-sensitive and throws InvalidDataException
                                    // on any other text, such as "ask".
                                    this.SettingsData.NewDevices = UsbSettings.FromString(xReader.ReadString());
                                }
                            
                                if (xReader.ReadToFollowing("ExistingDevices"))
                                {
                                    string? strExistingDevices = xReader.GetAttribute("ReadOnly");
                                    if (strExistingDevices != null)
                                    {
                                        this.SettingsData.ExistingDevicesReadOnly = strExistingDevices.ToLowerInvariant() == "true";
                                    }

                                    this.SettingsData.ExistingDevices = UsbSettings.FromString(xReader.ReadString());
                                }
                            
                                // Wakes the RetrieveSettings caller that is parked in Wait.
                                Monitor.Pulse(this.SettingsData); // unblock
                            }
                            finally
                            {
                                Monitor.Exit(this.SettingsData); // unlock
                            }
                            break;

                        default:
                            // The whole payload is decoded as UTF-8 so the trace shows the
                            // unrecognised message in full.
                            TraceModule<MyTraceModuleInstaller>.TraceError($"UsbManager::ProcessData : unknown tag {Encoding.UTF8.GetString(data)}");
                            break;
                    }
                }
                memStrm.Close();
            }
        }

        /// <summary>
        /// Builds one USBStoreSettings message containing only the sections not marked read-only,
        /// and sends nothing if both are read-only. The return value reports only whether the
        /// manager is active. Example: NewDevicesReadOnly true with ExistingDevices Always gives
        /// "&lt;USBStoreSettings&gt;&lt;ExistingDevices&gt;Always&lt;/ExistingDevices&gt;&lt;/USBStoreSettings&gt;".
        /// </summary>
        public bool StoreSettings(UsbSettings settings)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                if (this.isActive == true)
                {
                    if((settings.ExistingDevicesReadOnly != true) || (settings.NewDevicesReadOnly != true))
                    {
                        StringBuilder strDesc = new StringBuilder("<USBStoreSettings>");

                        if(settings.NewDevicesReadOnly != true)
                        {
                            strDesc.Append("<NewDevices>");
                            strDesc.Append(UsbSettings.ToString(settings.NewDevices));
                            strDesc.Append("</NewDevices>");
                        }

                        if(settings.ExistingDevicesReadOnly != true)
                        {
                            strDesc.Append("<ExistingDevices>");
                            strDesc.Append(UsbSettings.ToString(settings.ExistingDevices));
                            strDesc.Append("</ExistingDevices>");
                        }

                        strDesc.Append("</USBStoreSettings>");
                        this.TransmitData(strDesc.ToString());
                    }
                }
                else
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("UsbManager::StoreSettings : USB manager is not active");

                return this.isActive;
            }
        }

        /// <summary>
        /// Returns the defaults (Ask for both actions, not read-only) when inactive or when woken
        /// by a shutdown. Otherwise it returns the shared SettingsData instance itself, a reference
        /// to a class, so later replies change the object the caller holds.
        /// </summary>
        public UsbSettings RetrieveSettings()
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                var settingsInfo = new UsbSettings();
                if (this.isActive == true)
                {
                    // The lock is taken before TransmitData so ProcessData cannot Pulse before
                    // this thread reaches Wait; a Pulse with no waiter is lost. Wait has no
                    // timeout and returns only on a reply or a pulse from PipeStateChange or Stop.
                    Monitor.Enter(this.SettingsData); // lock
                    this.TransmitData("<USBRetrieveSettings></USBRetrieveSettings>");
                    Monitor.Wait(this.SettingsData); // block
                    // Checked again because the wake may come from PipeStateChange or Stop rather
                    // than from a settings reply.
                    if (this.isActive == true)
                    {
                        settingsInfo = this.SettingsData;
                    }
                    else
                        TraceModule<MyTraceModuleInstaller>.TraceInformation("UsbManager::RetrieveSettings : USB manager is not active");
                    Monitor.Exit(this.SettingsData); // unlock
                }
                return settingsInfo;
            }
        }

        /// <summary>
        /// Makes a blocking round-trip for a fresh list, then sorts the received array in place and
        /// returns that same array, which DeviceListData also still refers to.
        /// </summary>
        public UsbDevice[] ListDevices()
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                if (!this.isActive)
                {
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("USB manager is not active.  Returning empty list.");
                    return Array.Empty<UsbDevice>();
                }

                bool lockTaken = false;
                try
                {
                    // Enter with lockTaken lets the finally block release only a lock that was
                    // actually taken. The lock is held before TransmitData for the same reason as
                    // in RetrieveSettings.
                    Monitor.Enter(this.DeviceListLock, ref lockTaken); // lock
                    // Reset before the request, so a reply with no Item, or a wake from
                    // PipeStateChange or Stop, leaves the list empty and takes the empty-result
                    // path below.
                    this.DeviceListData = Array.Empty<UsbDevice>();
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("Requesting device list from the virtual driver.");
                    TransmitData("<USBDeviceList></USBDeviceList>");
                    Monitor.Wait(this.DeviceListLock); // block
                    var retList = this.DeviceListData;

                    if (retList == null || retList.Length == 0)
                    {
                        TraceModule<MyTraceModuleInstaller>.TraceInformation("Virtual driver response contained 0 devices.");
                        return Array.Empty<UsbDevice>();
                    }

                    // Sorts by DisplayName, then DeviceId, both compared ordinally. For example,
                    // "Cam" sorts before "cam", and equal names with ids "12" and "3" put "12"
                    // first because characters are compared, not numbers.
                    System.Array.Sort<UsbDevice>(retList, (udd1, udd2) =>
                                                     {
                                                         int cmp = string.Compare(udd1.DisplayName, udd2.DisplayName, StringComparison.Ordinal);
                                                         if (cmp == 0)
                                                         {
                                                             cmp = string.Compare(udd1.DeviceId, udd2.DeviceId, StringComparison.Ordinal);
                                                         }
                                                         return cmp;
                                                     });

                    TraceModule<MyTraceModuleInstaller>.TraceInformation("Virtual driver response contained {0} devices.", retList.Length);
                    return retList;
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(this.DeviceListLock); // unlock
                }
            }
        }

        /// <summary>
        /// Fetches a fresh list through ListDevices, which blocks, and maps each device to a menu
        /// item according to its mode. UInt32.Parse throws if a DeviceId is not a decimal number.
        /// </summary>
        public List<DeviceMenuItem> GetDeviceMenuItems()
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                List<DeviceMenuItem> menuDevices = new List<DeviceMenuItem>();
                foreach (UsbDevice iter in ListDevices())
                {
                    // Generic branch: the device is not denied and is either generic or has
                    // OptiVCEnabled off. It is checked only when attached to this session and
                    // enabled only when Local or ThisSession; for example, OtherSession gives
                    // unchecked and disabled.
                    if ((iter.DenyRule == false) &&
                        ((iter.GenericDevice == true) ||
                        ((iter.GenericDevice == false) && (iter.OptiVCEnabled == false))) )
                    {
                        // generic mode
                        DeviceMenuItem itemInfo =  new DeviceMenuItem
                        {
                          Id = UInt32.Parse(iter.DeviceId),
                          Name = iter.DisplayName,
                          IsChecked = (iter.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession),
                          IsEnabled = (iter.ConnectionStatus == UsbDeviceConnectionStatus.Local || iter.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession)
                        };
                        menuDevices.Add(itemInfo);
                        TraceModule<MyTraceModuleInstaller>.TraceInformation("    Adding generic device: [Id: {0}, Name: {1}, Checked: {2}, Enabled: {3}]", itemInfo.Id, itemInfo.Name, itemInfo.IsChecked, itemInfo.IsEnabled);
                    }
                    else
                    if (((iter.GenericDevice == false) && (iter.OptiVCEnabled == true)) &&
                        ((iter.GUsbMode == false) || ((iter.GUsbMode == true) && (iter.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession) && (iter.DenyRule == false)) ))
                    {
                        // optimized mode - skip if this is in GUSB mode and device is not attached

                        DeviceMenuItem itemInfo = new DeviceMenuItem
                        {
                            Id = UInt32.Parse(iter.DeviceId),
                            Name = iter.DisplayName,
                            IsChecked = true,
                            IsEnabled = false
                        };
                        menuDevices.Add(itemInfo);
                        TraceModule<MyTraceModuleInstaller>.TraceInformation("    Adding optimized device: [Id: {0}, Name: {1}, Checked: {2}, Enabled: {3}]", itemInfo.Id, itemInfo.Name, itemInfo.IsChecked, itemInfo.IsEnabled);
                    }
                    else
                    {
                        // don't add this to the menu list
                        TraceModule<MyTraceModuleInstaller>.TraceInformation("    Skipping device: [Id: {0}, Name: {1}, ConnectionStatus: {2}, Generic: {3}, Optimized: {4}, GUsbMode: {5}, DenyRule: {6}]",
                            iter.DeviceId, iter.DisplayName, iter.ConnectionStatus, iter.GenericDevice, iter.OptiVCEnabled, iter.GUsbMode, iter.DenyRule);
                    }
                }
                // This count covers both generic and optimized entries; skipped devices were
                // traced individually above.
                TraceModule<MyTraceModuleInstaller>.TraceInformation("Found {0} devices to add to the menu list.", menuDevices.Count);
                return menuDevices;
            }
        }

        /// <summary>
        /// Sends a request without waiting for a reply, with DeviceId inserted as-is. For example,
        /// id 5 gives
        /// "&lt;USBDeviceAttach&gt;&lt;DeviceID&gt;5&lt;/DeviceID&gt;&lt;/USBDeviceAttach&gt;".
        /// </summary>
        public void AttachDevice(UsbDevice device)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                TraceModule<MyTraceModuleInstaller>.TraceInformation("DeviceId: {0}", device.DeviceId);
                if (this.isActive == true)
                    TransmitData(string.Concat("<USBDeviceAttach><DeviceID>", device.DeviceId, "</DeviceID></USBDeviceAttach>"));
                else
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("UsbManager::AttachDevice : USB manager is not active");
            }
        }

        /// <summary>
        /// The counterpart of AttachDevice: it sends USBDeviceRelease with the same DeviceID
        /// element and does not wait for a reply.
        /// </summary>
        public void ReleaseDevice(UsbDevice device)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                TraceModule<MyTraceModuleInstaller>.TraceInformation("DeviceId: {0}", device.DeviceId);
                if (this.isActive == true)
                    TransmitData(string.Concat("<USBDeviceRelease><DeviceID>", device.DeviceId, "</DeviceID></USBDeviceRelease>"));
                else
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("UsbManager::ReleaseDevice : USB manager is not active");
            }
        }

        /// <summary>
        /// True when at least one listed device is ThisSession. It makes a full ListDevices
        /// round-trip, so it blocks the same way, and the early isActive check skips that request.
        /// </summary>
        public bool AreDevicesAttached()
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                if (!this.isActive)
                {
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("USB manager is not active.  Returning false.");
                    return false;
                }

                UsbDevice[] deviceList = ListDevices();
                if (deviceList == null || deviceList.Length == 0)
                {
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("No devices were listed.  Returning false.");
                    return false;
                }

                bool foundSessionDevice = false;
                foreach (UsbDevice device in deviceList)
                {
                    if (device.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession)
                    {
                        foundSessionDevice = true;
                        break;
                    }
                }

                return foundSessionDevice;
            }
        }

        /// <summary>
        /// For example, id 5 with gUsb true sends
        /// "&lt;USBSetRedirectionMode&gt;&lt;DeviceID&gt;5&lt;/DeviceID&gt;&lt;Generic&gt;true&lt;/Generic&gt;&lt;/USBSetRedirectionMode&gt;".
        /// </summary>
        public void SetRedirectionMode(UsbDevice device, bool gUsb)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                TraceModule<MyTraceModuleInstaller>.TraceInformation("DeviceId: {0}, {1}", device.DeviceId, gUsb ? "Generic" : "Optimized");
                if (isActive)
                    TransmitData($"<USBSetRedirectionMode><DeviceID>{device.DeviceId}</DeviceID><Generic>{(gUsb ? "true" : "false")}</Generic></USBSetRedirectionMode>");
                else
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("UsbManager::SetRedirectionMode : USB manager is not active");
            }
        }

        protected override void PipeStateChange(bool newActiveState)
        {
            // only a change from active to inactive is acted on;
            // a request to bring USB back up is ignored here.
            if (isActive && !newActiveState)
            {
                // The flag is cleared before the pulses so the woken caller already sees it as
                // false.
                isActive = false;
                OnStatusActiveChanged();

                // Pulse wakes at most one waiter per monitor, and Monitor requires the lock to be
                // held around each Pulse. A woken ListDevices returns its reset empty list, and a
                // woken RetrieveSettings returns defaults.
                Monitor.Enter(this.DeviceListLock); // lock
                Monitor.Pulse(this.DeviceListLock); // unblock
                Monitor.Exit(this.DeviceListLock); // unlock

                Monitor.Enter(this.SettingsData); // lock
                Monitor.Pulse(this.SettingsData); // unblock
                Monitor.Exit(this.SettingsData); // unlock
            }
        }

        public override void Stop()
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                // State is cleared and listeners are told before waiters are woken, so each woken
                // caller takes its inactive path.
                isActive = false;
                OnStatusActiveChanged();
                OnStopped();

                // No reply comes after a stop: wake every caller still waiting for one.
                Monitor.Enter(this.DeviceListLock); // lock
                Monitor.PulseAll(this.DeviceListLock); // unblock
                Monitor.Exit(this.DeviceListLock); // unlock

                Monitor.Enter(this.SettingsData); // lock
                Monitor.PulseAll(this.SettingsData); // unblock
                Monitor.Exit(this.SettingsData); // unlock
                // The base class is stopped last, after every waiter has been released.
                base.Stop();
            }
        }
    }

    /// <summary>
    /// Wraps a UsbSettingsData struct; each property reads or writes the stored struct field in
    /// place. Being a class, its instances are shared by reference, as RetrieveSettings does.
    /// </summary>
    public class UsbSettings {
        private UsbSettingsData _data;

        public UsbInsertionAction ExistingDevices { get { return this._data.ExistingDevices; } set { this._data.ExistingDevices = value; } }
        public bool ExistingDevicesReadOnly { get { return this._data.ExistingDevicesReadOnly; } set { this._data.ExistingDevicesReadOnly = value; } }
        public UsbInsertionAction NewDevices { get { return this._data.NewDevices; } set { this._data.NewDevices = value; } }
        public bool NewDevicesReadOnly { get { return this._data.NewDevicesReadOnly; } set { this._data.NewDevicesReadOnly = value; } }

        public UsbSettings()
        {
            // The read-only flags keep the struct default of false, so a new instance means Ask
            // for both actions with nothing locked.
            _data = new UsbSettingsData();
            _data.NewDevices = UsbInsertionAction.Ask;
            _data.ExistingDevices = UsbInsertionAction.Ask;
        }
        /// <summary>
        /// Get returns a copy of the struct, so changes to it do not reach this object. Set
        /// replaces all four values at once.
        /// </summary>
        public UsbSettingsData Get() { return this._data; }
        public void Set(UsbSettingsData data) { this._data = data; }

        /// <summary>
        /// Produces the exact text that FromString accepts. Any value outside the three named
        /// members, such as (UsbInsertionAction)7, throws InvalidDataException.
        /// </summary>
        public static string ToString(UsbInsertionAction action)
        {
            switch (action)
            {
                case UsbInsertionAction.Always:
                    return "Always";
                case UsbInsertionAction.Ask:
                    return "Ask";
                case UsbInsertionAction.Ignore:
                    return "Ignore";
                default:
                    throw new InvalidDataException("Unrecognised UsbInsertAction passed in.");
            }
        }

        /// <summary>
        /// Matches the exact, case-sensitive name. "ask" or "" throws, and the message includes the
        /// rejected text.
        /// </summary>
        public static UsbInsertionAction FromString(string value)
        {
            switch (value)
            {
                case "Always":
                    return UsbInsertionAction.Always;
                case "Ask":
                    return UsbInsertionAction.Ask;
                case "Ignore":
                    return UsbInsertionAction.Ignore;
                default:
                    throw new InvalidDataException("Unrecognised UsbInsertAction string \"" + value + "\" passed in.");
            }
        }
    }

    /// <summary>
    /// The values are Always = 0, Ask = 1 and Ignore = 2, but the messages carry the names rather
    /// than the numbers.
    /// </summary>
    public enum UsbInsertionAction
    {
        Always,
        Ask,
        Ignore,
    }

    /// <summary>
    /// A plain value snapshot of the four settings that UsbSettings exposes as properties.
    /// </summary>
    public struct UsbSettingsData
    {
        public UsbInsertionAction ExistingDevices;
        public bool ExistingDevicesReadOnly;
        public UsbInsertionAction NewDevices;
        public bool NewDevicesReadOnly;
    }

    /// <summary>
    /// Unknown is the default value, 0. GetDeviceMenuItems treats ThisSession as checked and allows
    /// toggling only for Local and ThisSession.
    /// </summary>
    public enum UsbDeviceConnectionStatus
    {
        Unknown,
        Local,
        Busy,
        ThisSession,
        OtherSession,
    }

    /// <summary>
    /// A plain field record holding the same device values ParseItem reads, plus an Attach flag.
    /// </summary>
    public struct UsbDeviceData
    {
        public string DeviceId;
        public string DisplayName;
        public UsbDeviceConnectionStatus ConnectionStatus;
        public bool Attach;
        public bool GenericDevice;
        public bool OptiVCEnabled;
        public bool DenyRule;
        public bool GUsbMode;
        public string VID;
        public string PID;
        public string Release;
        public string ParentDisplayName;
    }

    // An item of the Desktop Viewer's USB device menu
    public struct DeviceMenuItem
    {
        /// <summary>
        /// Parsed from the device's DeviceId string with UInt32.Parse in GetDeviceMenuItems.
        /// </summary>
        public uint Id;
        public string Name;
        /// <summary>
        /// True for a generic-branch device attached to this session, and always true for an
        /// optimized-branch device.
        /// </summary>
        public bool IsChecked;
        /// <summary>
        /// False for every optimized-branch device. A generic-branch device is enabled only when
        /// Local or ThisSession.
        /// </summary>
        public bool IsEnabled;
    }
}

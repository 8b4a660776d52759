/*
 * Exchanges relative-mouse settings as small XML messages over the channel that the base class
 * manages. RetrieveSettings holds the monitor on _settingsdata, sends a request and waits.
 * ProcessData, called with incoming bytes, parses the response into that same object under the
 * same monitor and pulses the waiter. PipeStateChange pulses when the pipe goes inactive, so a
 * waiter wakes early. StoreSettings sends a set message and does not wait for a reply.
 * InputSettings wraps the five-flag RelativeMouseSettings value with named properties.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

using Obrotro.Diagnostics.Tracing;
using Obrotro.RedirectionManager.Native;

namespace Obrotro.RedirectionManager
{
    public sealed class InputManager : RedirectionManagerBase
    {
        /// <summary>
        /// The same object serves as the lock, the wait/pulse signal and the store of the last
        /// values received.
        /// </summary>
        private readonly InputSettings _settingsdata = new InputSettings();

        // Constructor for the class
        public InputManager(UInt32 sessionUniqueId, Controller controller) : base(sessionUniqueId, Constants.VC_CTXICA, false, controller)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
            }
        }

        // Process data function
        protected override void ProcessData(byte[] data)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                MemoryStream datastream = new MemoryStream(data);

                XmlReader xr = XmlReader.Create(datastream);

                Trace.WriteLine("Received: " + xr.ToString());

                // The first node read must be the root element; a leading XML declaration has the
                // name "xml" and is reported as an incorrect tag.
                if (xr.Read())
                {
                    TraceModule<MyTraceModuleInstaller>.TraceInformation("InputManager::ProcessData: processing tag {0} ", xr.Name);
                    if (xr.Name == "RespRelativeMouseData")
                    {
                        // The lock is held while all fields change, so a reader in
                        // RetrieveSettings never sees a half-updated set.
                        Monitor.Enter(_settingsdata);
                        try
                        {
                            // ReadToFollowing only searches forward, so the elements must come in
                            // this order; a missing one sends the reader to the end, and every
                            // later field keeps its previous value.
                            if (xr.ReadToFollowing("HostSupported"))
                            {
                                // Only the text "true", in any case, gives true: "TRUE" becomes
                                // true, while "1" or "yes" become false.
                                _settingsdata.HostSupported = (xr.ReadString().ToLowerInvariant() == "true") ? true : false;
                            }
                            else
                            {
                                Trace.WriteLine("ProcessData: Failed to find HostSupported flag");
                            }
                            if (xr.ReadToFollowing("FeatureSupported"))
                            {
                                _settingsdata.FeatureSupported = (xr.ReadString().ToLowerInvariant() == "true") ? true : false;
                            }
                            if (xr.ReadToFollowing("EnableRelativeMouse"))
                            {
                                _settingsdata.EnableRelativeMouse = (xr.ReadString().ToLowerInvariant() == "true") ? true : false;
                            }
                            if (xr.ReadToFollowing("ConstrainToWindow"))
                            {
                                _settingsdata.ConstrainToWindow = (xr.ReadString().ToLowerInvariant() == "true") ? true : false;
                            }
                            if (xr.ReadToFollowing("ScaleMouseInput"))
                            {
                                _settingsdata.ScaleMouseInput = (xr.ReadString().ToLowerInvariant() == "true") ? true : false;
                            }
                            // The pulse runs even if some elements were missing; if no thread is
                            // waiting, it is lost.
                            Monitor.Pulse(_settingsdata);
                        }
                        finally
                        {
                            Monitor.Exit(_settingsdata);
                        }
                    }
                    else
                    {
                        TraceModule<MyTraceModuleInstaller>.TraceError("InputManager::ProcessData Incorrect tag <{0}>detected", xr.Name);
                    }
                }
                else
                {
                    TraceModule<MyTraceModuleInstaller>.TraceError("InputManager::ProcessData Failed to read data from engine");
                }
                datastream.Close();
            }
        }

        // Store settings function
        public bool StoreSettings(InputSettings settings)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                // For EnableRelativeMouse true and the others false this builds
                // <SetRelativeMouseData><EnableRelativeMouse>true</EnableRelativeMouse><ConstrainToWindow>false</ConstrainToWindow><ScaleMouseInput>false</ScaleMouseInput></SetRelativeMouseData>;
                // bool.ToString gives "True", so it is lowercased.
                StringBuilder instruction = new StringBuilder("<SetRelativeMouseData>");
                instruction.Append("<EnableRelativeMouse>");
                instruction.Append(settings.EnableRelativeMouse.ToString().ToLowerInvariant());
                instruction.Append("</EnableRelativeMouse>");
                instruction.Append("<ConstrainToWindow>");
                instruction.Append(settings.ConstrainToWindow.ToString().ToLowerInvariant());
                instruction.Append("</ConstrainToWindow>");
                instruction.Append("<ScaleMouseInput>");
                instruction.Append(settings.ScaleMouseInput.ToString().ToLowerInvariant());
                instruction.Append("</ScaleMouseInput>");
                instruction.Append("</SetRelativeMouseData>");

                Trace.WriteLine("Sending settings: " + instruction.ToString());
                TransmitData(instruction.ToString());
            }
            // Returns true whatever TransmitData did.
            return true;
        }

        // Retrieve settings function
        public InputSettings RetrieveSettings()
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                InputSettings s = new InputSettings();

                // The lock is taken before sending the request, and ProcessData needs the same
                // lock to pulse, so a fast reply cannot pulse before Wait has started.
                Monitor.Enter(_settingsdata);
                // Two waits of 5000 ms each, so a caller blocks for about 10 seconds at most with
                // no reply.
                int timeout = 2;
                TransmitData("<ReqRelativeMouseData></ReqRelativeMouseData>");

                do
                {   // wait for Response from controller
                    // Wait releases the monitor while blocked and returns true only when pulsed,
                    // by a reply or by the pipe going inactive.
                    if (Monitor.Wait(_settingsdata, 5000))
                        break;
                    // After each timeout, PipeStateChange(false) runs on this thread; the monitor
                    // is reentrant, so this does not deadlock.
                    PipeStateChange(false);
                    timeout--;
                } while (timeout > 0);

                // Returns the shared object itself, not a copy, so after a timeout it still holds
                // the previous or default values, and later replies change what the caller holds.
                s = _settingsdata;
                Monitor.Exit(_settingsdata);

                return s;
            }
        }

        /// <summary>
        /// Only deactivation matters: pulsing wakes a thread blocked in RetrieveSettings, so it
        /// returns the current values instead of waiting out its timeout.
        /// </summary>
        protected override void PipeStateChange(bool newActiveState)
        {
            TraceModule<MyTraceModuleInstaller>.TraceInformation("InputManager::PipeStateChange: Entry new state {0}", newActiveState);
            if (!newActiveState)
            {
                Monitor.Enter(_settingsdata);
                Monitor.Pulse(_settingsdata);
                Monitor.Exit(_settingsdata);
            }
        }
    }

    // Relative Mouse Settings class
    public class InputSettings
    {
        /// <summary>
        /// A value-type field, so the property setters change this object's copy in place.
        /// </summary>
        private RelativeMouseSettings _setting;

        /// <summary>
        /// All five flags begin false, so nothing counts as supported or enabled until a reply or
        /// Set says otherwise.
        /// </summary>
        public InputSettings()
        {
            _setting.RelativeMouseSupportedByHost = false;
            _setting.RelativeMouseSuppportedByFeature = false;
            _setting.RelativeMouseEnabledByUser = false;
            _setting.ConstrainToWindow = false;
            _setting.ScaleMouseInput = false;
        }

        public bool HostSupported
        {
            // Note the name mapping: HostSupported reads RelativeMouseSupportedByHost, and
            // EnableRelativeMouse below reads RelativeMouseEnabledByUser.
            get { return _setting.RelativeMouseSupportedByHost; }
            set { _setting.RelativeMouseSupportedByHost = value; }
        }
        public bool FeatureSupported
        {
            get { return _setting.RelativeMouseSuppportedByFeature; }
            set { _setting.RelativeMouseSuppportedByFeature = value; }
        }
        public bool EnableRelativeMouse
        {
            get { return _setting.RelativeMouseEnabledByUser; }
            set { _setting.RelativeMouseEnabledByUser = value; }
        }
        public bool ConstrainToWindow
        {
            get { return _setting.ConstrainToWindow; }
            set { _setting.ConstrainToWindow = value; }
        }
        public bool ScaleMouseInput
        {
            get { return _setting.ScaleMouseInput; }
            set { _setting.ScaleMouseInput = value; }
        }
        // Return the underlying RelativeMouseSettings structure
        public RelativeMouseSettings Get()
        {
            // Being a struct, the returned value is a copy; changing it does not affect this
            // object until it is passed back to Set.
            return _setting;
        }
        // Replace the underlying RelativeMouseSettings structure
        public void Set(RelativeMouseSettings data)
        {
            // Replaces all five flags at once.
            _setting = data;
        }
    }

    public struct RelativeMouseSettings
    {
        public bool RelativeMouseSupportedByHost;
        public bool RelativeMouseSuppportedByFeature;
        public bool RelativeMouseEnabledByUser;
        public bool ConstrainToWindow;
        public bool ScaleMouseInput;
    }
}

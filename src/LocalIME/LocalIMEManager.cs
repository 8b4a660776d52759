/*
 * LocalIMEManager exchanges small XML messages with a remote LocalIME component over its channel
 * and keeps a cached settings object. ProcessData handles incoming messages: a driver-status
 * message sets isActive, and a settings reply fills SettingsData and pulses its monitor.
 * RetrieveSettings sends a request, then blocks on that same monitor until the reply arrives or a
 * timeout occurs. PipeStateChange and Stop clear isActive; PipeStateChange also pulses the monitor
 * so a blocked caller is released. StoreSettings and RetrieveSettings only talk to the channel
 * while isActive is true.
 */
using System;
using System.Text;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using System.IO;
using System.Xml;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// Member names are the wire format: ProcessData parses FeatureState text by name with
    /// Enum.Parse and StoreSettings sends ToString(), so renaming a member changes what is read and
    /// written.
    /// </summary>
    public enum LocalIMEMode 
    {
        Off = 0,
        Buffered = 1,
        Seamless = 2,
    }

    public enum IMEPageShownMode
    {
        Yes = 0,
        No = 1,
    }

    /// <summary>
    /// A plain value type, so Get and Set copy all three fields at once.
    /// </summary>
    public struct LocalIMESettingsData
    {
        public LocalIMEMode IMEMode;
        public string LearnMoreURL;
        public IMEPageShownMode IMEPageShownMode;
    }

    /// <summary>
    /// This class stores and provides access to the LocalIME settings maintained locally
    /// on the client.
    /// </summary>
    public class LocalIMESettings
    {
        private LocalIMESettingsData _data;

        public LocalIMEMode FeatureState
        {
            get { return _data.IMEMode; }
            set { _data.IMEMode = value; }
        }
        
        public string LearnMoreURL
        {
            get { return _data.LearnMoreURL; }
            set { _data.LearnMoreURL = value; }
        }

        public IMEPageShownMode IsIMEPageShown
        {
            get { return _data.IMEPageShownMode; }
            set { _data.IMEPageShownMode = value; }
        }

        /// <summary>
        /// IsIMEPageShown is not set here, so it keeps the default value Yes (0).
        /// </summary>
        public LocalIMESettings()
        {
            _data.IMEMode = LocalIMEMode.Off;
            _data.LearnMoreURL = "";
        }

        public LocalIMESettingsData Get()
        {
            return _data;
        }

        public void Set(LocalIMESettingsData data)
        {
            this._data = data;
        }
    }

    public enum SettingsCallbackFunction
    {
        Get = 0,
        Set,
    }

    public sealed class LocalIMEManager : RedirectionManagerBase
    {
        #region Class Data
        
        /// <summary>
        /// Serves both as the cache filled from settings replies and as the monitor object shared
        /// by ProcessData, RetrieveSettings and PipeStateChange.
        /// </summary>
        private readonly LocalIMESettings SettingsData = new LocalIMESettings();
        
        #endregion

        #region Constructors

        public LocalIMEManager(uint sessionUniqueId, Controller controller)
            : base(sessionUniqueId, Constants.VC_CTXIME, true, controller)
        {
            using (Log.TraceEntryExit()) { }
        }

        #endregion

        #region RedirectionManagerBase overrides

        protected override void ProcessData(byte[] data)
        {
            using (Log.TraceEntryExit())
            {
                MemoryStream dataStream = new MemoryStream(data);
                XmlReader reader = XmlReader.Create(dataStream);

                // Only the first node read decides the message type; a payload whose first node is
                // neither expected element falls to the default branch.
                if (reader.Read())
                {
                    Log.TraceInformation("LocalIMEManager::ProcessData : processing tag {0} ", reader.Name);

                    switch (reader.Name)
                    {
                        case "LocalIMEDriverStatus":
                            // Advances from the start tag to its content, so
                            // <LocalIMEDriverStatus>Ready</LocalIMEDriverStatus> sets isActive
                            // true and any other text sets it false.
                            if (reader.Read())
                            {
                                isActive = (reader.Value == "Ready");
                                OnStatusActiveChanged();
                            }
                            break;

                        case "LocalIMERetrieveSettings":
                            // RetrieveSettings holds this lock but releases it while inside
                            // Monitor.Wait, which is what lets this branch run.
                            Monitor.Enter(SettingsData);

                            try
                            {
                                // ReadToFollowing only moves forward, so the three elements must
                                // appear in this order, and a missing one leaves the previous
                                // value in place. Enum.Parse throws on text that is neither a
                                // member name nor a number; the finally still releases the lock.
                                if (reader.ReadToFollowing("FeatureState"))
                                    SettingsData.FeatureState = (LocalIMEMode)Enum.Parse(typeof(LocalIMEMode),
                                                                                         reader.ReadString());
                                if (reader.ReadToFollowing("LearnMoreURL"))
                                    SettingsData.LearnMoreURL = reader.ReadString();
                                if (reader.ReadToFollowing("IsIMEPageShown"))
                                    SettingsData.IsIMEPageShown = (IMEPageShownMode)Enum.Parse(typeof(IMEPageShownMode),
                                                                                               reader.ReadString());
                                // Wakes the thread blocked in RetrieveSettings; a pulse with no
                                // waiter has no effect.
                                Monitor.Pulse(SettingsData);
                            }
                            finally
                            {
                                Monitor.Exit(SettingsData);
                            }
                            break;

                        default:

                            // Logs the whole payload decoded as UTF-8, not just the tag name.
                            Log.TraceError("LocalIMEManager::ProcessData : unknown tag {0}",
                                Encoding.UTF8.GetString(data));

                            break;
                    }
                }

                dataStream.Close();
            }
        }

        #endregion

        #region Public Methods

        public bool StoreSettings(LocalIMESettings settings)
        {
            using (Log.TraceEntryExit())
            {
                if (isActive)
                {
                    // Only the mode is sent: for Seamless the message is
                    // <LocalIMEStoreSettings><LocalIMEMode>Seamless</LocalIMEMode></LocalIMEStoreSettings>.
                    // LearnMoreURL and IsIMEPageShown are not written.
                    StringBuilder sb = new StringBuilder("<LocalIMEStoreSettings>");
                  
                    sb.Append("<LocalIMEMode>");
                    sb.Append(settings.FeatureState.ToString());
                    sb.Append("</LocalIMEMode>");

                    sb.Append("</LocalIMEStoreSettings>");

                    TransmitData(sb.ToString());
                }
                else
                {
                    Log.TraceInformation("LocalIMEManager::StoreSettings : LocalIME manager is not active");
                }

                // True means the message was handed to TransmitData, not that the far side
                // acknowledged it.
                return isActive;
            }
        }

        public LocalIMESettings RetrieveSettings()
        {
            using (Log.TraceEntryExit())
            {
                LocalIMESettings settings = new LocalIMESettings();
                int retryCount = 2;

                if (isActive)
                {
                    // The lock is taken before transmitting, so a fast reply blocks in ProcessData
                    // until Wait releases the lock and cannot pulse before this thread is waiting.
                    Monitor.Enter(SettingsData);
                    TransmitData("<LocalIMERetrieveSettings></LocalIMERetrieveSettings>");
                    // Each wait lasts up to 5000 ms. A timeout is treated as a lost pipe, which
                    // clears isActive. With retryCount 2, a silent peer causes two timeouts (about
                    // 10 s), and the loop then ends with retryCount 0.
                    do
                    {
                        if (Monitor.Wait(SettingsData, 5000))
                            break;
                        PipeStateChange(false);
                        retryCount--;
                        Log.TraceError("LocalIMEManager::RetrieveSettings : Timeout while waiting for LocalIMESettings. Attempt = {0}",
                            retryCount);
                    } while (retryCount > 0);
                    
                    // After a timeout isActive is false, so the caller gets a new default instance
                    // (Off, empty URL); otherwise it gets the shared SettingsData object itself,
                    // not a copy.
                    if (isActive)
                    {
                        settings = SettingsData;
                    }
                    Monitor.Exit(SettingsData);
                }

                return settings;
            }
        }

        protected override void PipeStateChange(bool newActiveState)
        {
            using (Log.TraceEntryExit())
            {
                Log.TraceInformation("New state: {0}", newActiveState);

                // Acts only on an active-to-inactive transition; repeated false calls and any true
                // value do nothing here.
                if (isActive && !newActiveState)
                {
                    Log.TraceInformation("LocalIMEManager::PipeStateChange : We seem to have lost the pipe");
                    isActive = false;

                    OnStatusActiveChanged();

                    // The pulse wakes a RetrieveSettings caller that is still waiting.
                    // Monitor.Enter is reentrant, so this also works when called from
                    // RetrieveSettings, which already holds the lock.
                    Monitor.Enter(SettingsData);
                    Monitor.Pulse(SettingsData);
                    Monitor.Exit(SettingsData);
                }
            }
        }

        public override void Stop()
        {
            using (Log.TraceEntryExit())
            {
                isActive = false;

                OnStatusActiveChanged();
                OnStopped();
                base.Stop();
            }
        }

        #endregion
    }
}

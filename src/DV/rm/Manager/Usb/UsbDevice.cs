/*
 * Describes one USB device for display, with values kept in a UsbDeviceData held in _data and
 * exposed through properties that read and write it directly. The public fields InterfaceNumber,
 * DeviceInterfaceListData and IsExpanded sit beside that data, and the constructor sets only
 * IsExpanded. Get and Set move the whole data value in and out, and FromString maps a status
 * string onto UsbDeviceConnectionStatus.
 */
#region Disabling warnings
#pragma warning disable 1591
#endregion

namespace Obrotro.RedirectionManager
{
    //<summary>
    //    Represents measurements related to a USB Device
    //</summary>
    public class UsbDevice
    {
        # region Member variables
        /// <summary>
        /// Every public property reads and writes this value.
        /// </summary>
        UsbDeviceData _data;
        public string InterfaceNumber;
        /// <summary>
        /// Holds the device's interface entries as further UsbDevice objects; nothing in this class
        /// fills or reads it.
        /// </summary>
        public UsbDevice[] DeviceInterfaceListData;
        public bool IsExpanded;  // Used to indentify wheather to display the node or not
        # endregion

        # region Public properties

        //<summary>
        //    DeviceId
        //</summary>
        public string DeviceId
        {
            get { return _data.DeviceId; }
            set { _data.DeviceId = value; }
        }

        //<summary>
        //    DisplayName
        //</summary>
        public string DisplayName
        {
            get { return _data.DisplayName; }
            set { _data.DisplayName = value; }
        }

        //<summary>
        //    ConnectionStatus
        //</summary>
        public UsbDeviceConnectionStatus ConnectionStatus
        {
            get { return _data.ConnectionStatus; }
            set { _data.ConnectionStatus = value; }
        }

        // <summary>
        //    Attach
        // </summary>
        public bool Attach
        {
            get { return _data.Attach; }
            set { _data.Attach = value; }
        }

        //<summary>
        //    GenericDevice
        //</summary>
        public bool GenericDevice
        {
            get { return _data.GenericDevice; }
            set { _data.GenericDevice = value; }
        }

        //<summary>
        //    OptiVCEnabled
        //</summary>
        public bool OptiVCEnabled
        {
            get { return _data.OptiVCEnabled; }
            set { _data.OptiVCEnabled = value; }
        }

        //<summary>
        //    DenyRule
        //</summary>
        public bool DenyRule
        {
            get { return _data.DenyRule; }
            set { _data.DenyRule = value; }
        }

        // <summary>
        //    GUsbMode
        // </summary>
        public bool GUsbMode
        {
            get { return _data.GUsbMode; }
            set { _data.GUsbMode = value; }
        }

        //<summary>
        //    VID
        //</summary>
        public string VID
        {
            get { return _data.VID; }
            set { _data.VID = value; }
        }

        //<summary>
        //    PID
        //</summary>
        public string PID
        {
            get { return _data.PID; }
            set { _data.PID = value; }
        }

        //<summary>
        //    Release
        //</summary>
        public string Release
        {
            get { return _data.Release; }
            set { _data.Release = value; }
        }

        //<summary>
        //    ParentDisplayName
        //</summary>
        public string ParentDisplayName
        {
            get { return _data.ParentDisplayName; }
            set { _data.ParentDisplayName = value; }
        }
        # endregion

        # region Constructor

        /// <summary>
        /// Sets the flags to false and the status to Unknown; the string members such as DeviceId,
        /// VID and PID are not assigned here.
        /// </summary>
        public UsbDevice()
        {
            _data.Attach = false;
            _data.ConnectionStatus = UsbDeviceConnectionStatus.Unknown;
            _data.GenericDevice = false;
            _data.OptiVCEnabled = false;
            _data.DenyRule = false;
            _data.GUsbMode = false;
            IsExpanded = false;
        }
        # endregion

        # region Methods
        /// <summary>
        /// Return the underlying device data structure
        /// </summary>
        public UsbDeviceData Get()
        {
            // Gives back the whole data value, so callers can save or move every property in one
            // step.
            return _data;
        }
        /// <summary>
        /// Replace the underlying device data structure
        /// </summary>
        public void Set(UsbDeviceData data)
        {
            // Overwrites every data-backed property at once; InterfaceNumber,
            // DeviceInterfaceListData and IsExpanded are not part of it and stay as they were.
            _data = data;
        }

        /// <summary>
        /// Conversion from status string to enum
        /// </summary>
        public static UsbDeviceConnectionStatus FromString(string value)
        {
            // Matching is exact and case-sensitive: "ThisSession" gives ThisSession, while
            // "local", an empty string or null all fall to Unknown.
            switch (value)
            {
                case "Local":
                    return UsbDeviceConnectionStatus.Local;
                case "Busy":
                    return UsbDeviceConnectionStatus.Busy;
                case "ThisSession":
                    return UsbDeviceConnectionStatus.ThisSession;
                case "OtherSession":
                    return UsbDeviceConnectionStatus.OtherSession;
                default:
                    return UsbDeviceConnectionStatus.Unknown;
            }
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;

using Cmedia.XearSDK;

namespace ElmeZa.UI.Driver.DeviceInfo
{
    /// <summary>
    /// One audio endpoint (jack) of a USB audio device.
    /// </summary>
    public class JackDeviceInfo
    {
        public Guid audEndptUID;
        public string instanceID;
        public string displayName;
        public string controllerDisplayName;
        public int usbVendorID;
        public int usbProductID;
        public string usbDeviceInstanceID;
        public CmDataFlow dataFlow;
        public List<CmLicenseCategory> licenseCategoryList = new List<CmLicenseCategory>();
        public string string50;
        /// <summary>
        /// The HID device of the same USB device instance, Guid.Empty if none.
        /// </summary>
        public Guid HeadTrackingHIDGuid = Guid.Empty;
    }
}

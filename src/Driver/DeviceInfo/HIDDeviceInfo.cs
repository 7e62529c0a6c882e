/*
 * Holds the identity of one HID device as copied from the HID library.
 */
using System;

namespace ElmeZa.UI.Driver.DeviceInfo
{
    public class HIDDeviceInfo
    {
        public Guid uid;
        public int usbVendorID;
        public int usbProductID;
        public string usbDeviceInstanceID;
    }
}

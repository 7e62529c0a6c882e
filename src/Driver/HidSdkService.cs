/*
 * Wraps the HID library: copies its device records into HIDDeviceInfo, forwards report writes and
 * callback registration, and turns native byte buffers into managed arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Cmedia.CmHidra;
using ElmeZa.UI.Driver.DeviceInfo;

namespace ElmeZa.UI.Driver
{
    /// <summary>
    /// The program's access to the HID library.
    /// </summary>
    public class HidSdkService
    {
        public List<HIDDeviceInfo> GetHIDDeviceList()
        {
            // Each call returns a new list of new objects, so callers can keep it while the device
            // set changes.
            return CmHidApi.GetDevices().Select(x => new HIDDeviceInfo
            {
                uid = x.uid,
                usbVendorID = x.usbVendorID,
                usbProductID = x.usbProductID,
                usbDeviceInstanceID = x.usbDeviceInstanceID
            }).ToList();
        }

        public bool WriteReport(Guid devUid, byte[] report)
        {
            return CmHidApi.WriteOutputReport(devUid, report);
        }

        public void RegisterCallback(CmHidEventCallback callback)
        {
            // No context pointer is passed; DriverInstance keeps the delegate in a field.
            CmHidApi.RegisterCallback(callback, IntPtr.Zero);
        }

        /// <summary>
        /// Byte data gives byte[]; None gives null. False for an unknown type or missing data.
        /// </summary>
        public bool ToCsWrapArray(CmDataType2 datType, int arrLen, IntPtr arrDat, out dynamic csArrDat)
        {
            csArrDat = null;
            // Rejects a negative length or a missing buffer for a positive length; length 0 with a
            // null pointer is accepted and gives an empty array for Byte.
            if (arrLen < 0 || (arrLen > 0 && arrDat == IntPtr.Zero)) return false;

            switch (datType)
            {
                case CmDataType2.None:
                    return true;
                case CmDataType2.Byte:
                    byte[] bytes = new byte[arrLen];
                    if (arrLen > 0) Marshal.Copy(arrDat, bytes, 0, arrLen);
                    csArrDat = bytes;
                    return true;
                default:
                    return false;
            }
        }
    }
}

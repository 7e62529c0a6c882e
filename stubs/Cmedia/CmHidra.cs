// Stand-in for the vendor's HID library (Cmedia.CmHidra), which talks to the devices' HID
// interfaces. It lists the HID devices of the device file, keeps the last output report of each
// and, when the callback is registered and after each reload of the file, sends each device's
// battery report and then its inputReports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Cmedia.CmHidra
{
    public enum CmEventType
    {
        CET_Unknown,
        CET_InputReport
    }

    public enum CmDataType2
    {
        None,
        Byte
    }

    public delegate void CmHidEventCallback(Guid devUid, CmEventType evtType, CmDataType2 datType, int arrLen, IntPtr arrDat, IntPtr usrDat);

    public class CmHidDeviceInfo
    {
        public Guid uid;
        public int usbVendorID;
        public int usbProductID;
        public string usbDeviceInstanceID;
    }

    public static class CmHidApi
    {
        private const byte ReportID = 85;
        private const byte BatteryID = 101;

        private static readonly Dictionary<Guid, byte[]> _outputReports = new Dictionary<Guid, byte[]>();
        private static CmHidEventCallback _callback;
        private static IntPtr _userData;
        // Sends one batch after another, so that reports arrive in order.
        private static Task _sending = Task.CompletedTask;

        static CmHidApi()
        {
            DeviceFile.Reloaded += previous => SendReports();
        }

        public static CmHidDeviceInfo[] GetDevices()
        {
            lock (DeviceFile.Lock)
            {
                return DeviceFile.Current.hidDevices.ToArray<CmHidDeviceInfo>();
            }
        }

        public static bool WriteOutputReport(Guid devUid, byte[] report)
        {
            lock (DeviceFile.Lock)
            {
                if (report == null || DeviceFile.Current.hidDevices.All(d => d.uid != devUid)) return false;
                _outputReports[devUid] = (byte[])report.Clone();
                return true;
            }
        }

        /// <summary>The last output report written to the device, or null.</summary>
        public static byte[] GetLastOutputReport(Guid devUid)
        {
            lock (DeviceFile.Lock)
            {
                return _outputReports.TryGetValue(devUid, out var report) ? report : null;
            }
        }

        public static void RegisterCallback(CmHidEventCallback callback, IntPtr userData)
        {
            lock (DeviceFile.Lock)
            {
                _callback = callback;
                _userData = userData;
            }
            SendReports();
        }

        private static void SendReports()
        {
            lock (DeviceFile.Lock)
            {
                CmHidEventCallback callback = _callback;
                IntPtr userData = _userData;
                if (callback == null) return;
                var reports = new List<(Guid uid, byte[] report)>();
                foreach (var device in DeviceFile.Current.hidDevices)
                {
                    if (device.battery.HasValue)
                        reports.Add((device.uid, new[] { ReportID, BatteryID, (byte)device.battery.Value, (byte)device.charging }));
                    reports.AddRange(device.inputReports.Select(report => (device.uid, report)));
                }
                _sending = _sending.ContinueWith(_ =>
                {
                    foreach (var (uid, report) in reports)
                    {
                        IntPtr ptr = Marshal.AllocHGlobal(report.Length);
                        try
                        {
                            Marshal.Copy(report, 0, ptr, report.Length);
                            callback(uid, CmEventType.CET_InputReport, CmDataType2.Byte, report.Length, ptr, userData);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(ptr);
                        }
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}

// Stand-in for the devices that the vendor's driver and HID library see: reads them from a JSON
// file (CMEDIA_DEVICE_FILE, else CmediaDevices.json beside the program) and reloads it on change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cmedia.CmHidra;
using Cmedia.XearSDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Cmedia
{
    internal class StubEndpoint : CmEndpointInfo
    {
        public bool isDefault;
        public int volume;
        public bool mute;
        public Dictionary<string, int> properties = new Dictionary<string, int>();
    }

    internal class StubHidDevice : CmHidDeviceInfo
    {
        public int? battery;
        public int charging;
        public List<byte[]> inputReports = new List<byte[]>();
    }

    internal class StubDevices
    {
        public List<StubEndpoint> endpoints = new List<StubEndpoint>();
        public List<StubHidDevice> hidDevices = new List<StubHidDevice>();
    }

    internal static class DeviceFile
    {
        public static readonly object Lock = new object();
        public static StubDevices Current = new StubDevices();
        /// <summary>Raised after a reload caused by a change of the file, with the previous devices.</summary>
        public static event Action<StubDevices> Reloaded;

        private static FileSystemWatcher _watcher;
        private static Timer _reloadTimer;

        public static string FilePath =>
            Environment.GetEnvironmentVariable("CMEDIA_DEVICE_FILE") is string path && path.Length > 0
                ? path
                : Path.Combine(AppContext.BaseDirectory, "CmediaDevices.json");

        /// <summary>Reads the file anew, dropping the state kept in memory, and watches it.</summary>
        public static void Open()
        {
            lock (Lock)
            {
                string path = Path.GetFullPath(FilePath);
                Current = Read(path);
                _watcher?.Dispose();
                _watcher = null;
                if (!Directory.Exists(Path.GetDirectoryName(path))) return;
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path));
                _watcher.Changed += (s, e) => ScheduleReload();
                _watcher.Created += (s, e) => ScheduleReload();
                _watcher.Renamed += (s, e) => ScheduleReload();
                _watcher.EnableRaisingEvents = true;
            }
        }

        private static StubDevices Read(string path)
        {
            if (!File.Exists(path)) return new StubDevices();
            return JsonConvert.DeserializeObject<StubDevices>(File.ReadAllText(path), new StringEnumConverter()) ?? new StubDevices();
        }

        // Editors write a file in several steps; reload once they are done.
        private static void ScheduleReload()
        {
            lock (Lock)
            {
                _reloadTimer?.Dispose();
                _reloadTimer = new Timer(_ => Reload(), null, 300, Timeout.Infinite);
            }
        }

        private static void Reload()
        {
            StubDevices previous;
            lock (Lock)
            {
                previous = Current;
                StubDevices next;
                try { next = Read(FilePath); }
                catch (Exception) { return; }
                // Endpoints that stay keep the state that the program set.
                foreach (var endpoint in next.endpoints)
                {
                    var old = previous.endpoints.FirstOrDefault(x => x.audEndptUID == endpoint.audEndptUID);
                    if (old != null)
                    {
                        endpoint.properties = old.properties;
                        endpoint.volume = old.volume;
                        endpoint.mute = old.mute;
                    }
                }
                Current = next;
            }
            Reloaded?.Invoke(previous);
        }
    }
}

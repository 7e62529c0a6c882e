// Stand-in for the vendor's firmware updater. It compares each endpoint's firmwareVersion in the
// stand-in's device file with LatestVersion in FWLatest.json beside it.
//   -s           exit code 1 when an update is available, 0 when not
//   -w <hwnd>    update (record the latest version in the device file), then post 0x0401 to hwnd
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace FWUpdater
{
    internal static class Program
    {
        private const int WM_OTA = 0x0401;
        private const int OtaDone = 0x4A4C;

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private static int Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string deviceFile = Environment.GetEnvironmentVariable("CMEDIA_DEVICE_FILE");
            if (string.IsNullOrEmpty(deviceFile)) deviceFile = Path.Combine(baseDir, "CmediaDevices.json");

            Version latest = Version.Parse((string)JObject.Parse(File.ReadAllText(Path.Combine(baseDir, "FWLatest.json")))["LatestVersion"]);
            JObject devices = JObject.Parse(File.ReadAllText(deviceFile));
            JObject[] endpoints = ((JArray)devices["endpoints"] ?? new JArray()).OfType<JObject>().ToArray();
            bool outdated = endpoints.Any(e => Version.TryParse((string)e["firmwareVersion"], out var v) && v < latest);

            int w = Array.IndexOf(args, "-w");
            if (w >= 0 && w + 1 < args.Length && long.TryParse(args[w + 1], out long hWnd))
            {
                foreach (JObject endpoint in endpoints) endpoint["firmwareVersion"] = latest.ToString();
                File.WriteAllText(deviceFile, devices.ToString());
                Console.WriteLine($"Firmware updated to {latest}.");
                PostMessage(new IntPtr(hWnd), WM_OTA, new IntPtr(OtaDone), IntPtr.Zero);
                return 0;
            }
            if (args.Contains("-s")) return outdated ? 1 : 0;

            Console.WriteLine(outdated ? $"Firmware {latest} is available." : "Firmware is up to date.");
            return 0;
        }
    }
}

/*
 * Reads two JSON settings files from a Config folder under the program's base directory into plain
 * settings objects. The app config is loaded once in the constructor and kept for the life of the
 * manager. The firmware update config is read again on each LoadFWUpdateConfig call. A missing
 * file, or one that deserializes to null, gives a new object with its defaults (zeros and empty
 * strings) instead of null.
 */
using System;
using System.IO;

using Newtonsoft.Json;

namespace ElmeZa.UI.Driver.Settings
{
    public class JsonAppConfig
    {
        public int HideAppWhenNoDeviceDetected { get; set; }
        public int DisableMainGuide { get; set; }
        public int DeviceVID { get; set; }
        public int DevicePID { get; set; }
        public string LicenseGUID { get; set; } = "";
    }

    public class JsonFWUpdateConfig
    {
        /// <summary>
        /// The firmware updater, relative to the program's folder.
        /// </summary>
        public string ApplicationAddress { get; set; } = "";
        public int RunAsAdministrator { get; set; }
    }

    /// <summary>
    /// Reads the config files in the Config folder beside the program.
    /// </summary>
    public class ConfigManager
    {
        private static readonly string configFolder = Path.Combine(AppContext.BaseDirectory, "Config");

        public JsonAppConfig jsonAppConfig { get; }

        public ConfigManager()
        {
            jsonAppConfig = Load<JsonAppConfig>("AppConfig.json");
        }

        public JsonFWUpdateConfig LoadFWUpdateConfig()
        {
            return Load<JsonFWUpdateConfig>("FWUpdateConfig.json");
        }

        /// <summary>
        /// isPID picks DevicePID, otherwise DeviceVID; both are 0 when AppConfig.json is missing or
        /// leaves them out.
        /// </summary>
        public int LoadDeviceVIDPID(bool isPID)
        {
            return isPID ? jsonAppConfig.DevicePID : jsonAppConfig.DeviceVID;
        }

        /// <summary>
        /// Malformed JSON is not caught here: JsonConvert throws and the exception reaches the
        /// caller, including the constructor.
        /// </summary>
        private static T Load<T>(string fileName) where T : new()
        {
            string path = Path.Combine(configFolder, fileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }
    }
}

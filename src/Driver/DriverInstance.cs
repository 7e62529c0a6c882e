/*
 * Gives every part of the program one shared object for the audio SDK, the HID library and the
 * user's saved data. User data is read from UserData.json once, kept in memory and written back in
 * whole after each change; device lists are read from both libraries and swapped in under the same
 * lock, and readers get copies. The table properties of each jack, keyed by data flow and licence
 * category through JackPropertyTable, link the parts: profiles save and restore their values, and
 * the HID methods pack them into the device's status byte and unpack the byte the device reports.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Cmedia.CmHidra;
using Cmedia.XearSDK;
using ElmeZa.UI.Driver.DeviceInfo;
using ElmeZa.UI.Driver.JackConfig;
using ElmeZa.UI.Driver.Profiles;
using ElmeZa.UI.Driver.Settings;
using ElmeZa.UI.Helpers;
using Newtonsoft.Json;

namespace ElmeZa.UI.Driver
{
    /// <summary>
    /// The program's one access to the devices and the user data. Its methods are called from the
    /// UI, timer, worker and HID threads.
    /// </summary>
    public class DriverInstance
    {
        /// <summary>
        /// The user's roaming application data folder, subfolder ElmeZa; holds UserData.json, the
        /// ini files and the icon folder.
        /// </summary>
        public static readonly string DefaultDataFolder =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElmeZa");

        private static DriverInstance instance;
        private static readonly object instanceLock = new object();

        /// <summary>
        /// Created on first call under the lock, so threads racing at start-up share one instance;
        /// that first call also reads the user data and both device lists.
        /// </summary>
        public static DriverInstance getInstance()
        {
            lock (instanceLock)
            {
                return instance ?? (instance = new DriverInstance(DefaultDataFolder));
            }
        }

        /// <summary>
        /// First byte of each status report written by SetHIDStatusByAudioUid.
        /// </summary>
        private const byte reportID_XearHID = 237;
        /// <summary>
        /// The three orientation properties that HeadTrackingReset sets to 0.
        /// </summary>
        private static readonly string[] headTrackingOrientation =
        {
            "HeadTracking_OrientationYaw",
            "HeadTracking_OrientationPitch",
            "HeadTracking_OrientationRoll"
        };

        public XearSdkService XearSdkService { get; }
        public HidSdkService HidSdkService { get; }
        public VelvoniaSdkService VelvoniaSdkService { get; }
        public ConfigManager configManager { get; }
        public IniFileHelper iniMagicVoice2 { get; }
        public IniFileHelper iniRecordingEffect { get; }

        /// <summary>
        /// Environment.TickCount of the last head-tracking coordinate report.
        /// </summary>
        public int lastHIDTime;

        /// <summary>
        /// The last command response of the device.
        /// </summary>
        public byte DeviceStatus { get; private set; }

        /// <summary>
        /// The hot keys read by the last LoadHotKey.
        /// </summary>
        public List<HotKeySetting> HotKeyList { get; private set; } = new List<HotKeySetting>();

        /// <summary>
        /// The folder of the auto switch entries' icons.
        /// </summary>
        public string AutoSwitchIconFolder { get; }

        private readonly string userDataFile;
        private readonly object dataLock = new object();
        private readonly UserData userData;
        /// <summary>
        /// Replaced as a whole by RebuildAllDeviceList rather than edited, so copies handed out
        /// earlier stay consistent.
        /// </summary>
        private List<JackDeviceInfo> deviceList = new List<JackDeviceInfo>();
        private List<HIDDeviceInfo> hidDeviceList = new List<HIDDeviceInfo>();
        /// <summary>
        /// Last battery state per HID device uid; entries are overwritten, not removed.
        /// </summary>
        private readonly Dictionary<Guid, (int percentage, int charging)> batteryInfo = new Dictionary<Guid, (int, int)>();
        // Kept so that the delegate handed to the HID library is not collected.
        private CmHidEventCallback hidEventCallback;

        /// <summary>
        /// XearSdkService must exist before VelvoniaSdkService, which takes it, and both SDK
        /// services before RebuildAllDeviceList reads from them. The data folder itself is created
        /// by the first save.
        /// </summary>
        internal DriverInstance(string dataFolder)
        {
            userDataFile = Path.Combine(dataFolder, "UserData.json");
            AutoSwitchIconFolder = Path.Combine(dataFolder, "AutoSwitchIcons");
            iniMagicVoice2 = new IniFileHelper(Path.Combine(dataFolder, "MagicVoice2.ini"));
            iniRecordingEffect = new IniFileHelper(Path.Combine(dataFolder, "RecordingEffect.ini"));

            configManager = new ConfigManager();
            XearSdkService = new XearSdkService();
            VelvoniaSdkService = new VelvoniaSdkService(XearSdkService);
            HidSdkService = new HidSdkService();

            userData = LoadUserData();
            RebuildAllDeviceList();
        }

        #region User data
        /// <summary>
        /// A missing file or a file holding JSON null gives default data; unreadable JSON is logged
        /// and also gives defaults. File read errors are not caught here.
        /// </summary>
        private UserData LoadUserData()
        {
            try
            {
                if (File.Exists(userDataFile))
                {
                    return JsonConvert.DeserializeObject<UserData>(File.ReadAllText(userDataFile)) ?? new UserData();
                }
            }
            catch (JsonException ex)
            {
                LogHelper.Error($"User data unreadable, starting anew: {ex.Message}");
            }
            return new UserData();
        }

        /// <summary>
        /// Must be called with dataLock held.
        /// </summary>
        private void SaveUserData()
        {
            // Creates the data folder on the first save, since nothing before creates it.
            Directory.CreateDirectory(Path.GetDirectoryName(userDataFile));
            // The whole object is rewritten each time, so every save stores all settings at once.
            File.WriteAllText(userDataFile, JsonConvert.SerializeObject(userData, Formatting.Indented));
        }

        public List<string> LoadAllOrder()
        {
            lock (dataLock)
            {
                // A copy, so the caller can change the list without touching stored data.
                return new List<string>(userData.Order);
            }
        }

        public void SaveAllOrder(List<string> orderList)
        {
            lock (dataLock)
            {
                // Copied so that later changes to the caller's list don't alter the stored order.
                userData.Order = new List<string>(orderList);
                SaveUserData();
            }
        }

        /// <summary>
        /// -1 when never saved, 0 hidden, 1 shown.
        /// </summary>
        public int LoadEndpointShow(string instanceID)
        {
            lock (dataLock)
            {
                // For example, a saved false gives 0 and an instance ID never saved gives -1.
                return userData.EndpointShow.TryGetValue(instanceID, out bool isShow) ? (isShow ? 1 : 0) : -1;
            }
        }

        public void SaveEndpointShow(string instanceID, bool isShow)
        {
            lock (dataLock)
            {
                userData.EndpointShow[instanceID] = isShow;
                SaveUserData();
            }
        }

        public bool LoadIsDisableMainGuide()
        {
            lock (dataLock)
            {
                return userData.DisableMainGuide;
            }
        }

        public void SaveIsDisableMainGuide(bool isDisable)
        {
            lock (dataLock)
            {
                userData.DisableMainGuide = isDisable;
                SaveUserData();
            }
        }

        public string LoadLanguage()
        {
            lock (dataLock)
            {
                return userData.Language;
            }
        }

        public void SaveLanguage(string language)
        {
            lock (dataLock)
            {
                userData.Language = language;
                SaveUserData();
            }
        }

        /// <summary>
        /// Reads the hot keys into HotKeyList and says whether there are any.
        /// </summary>
        public bool LoadHotKey()
        {
            lock (dataLock)
            {
                // A new list replaces HotKeyList, so a caller holding the old one keeps its old
                // contents.
                HotKeyList = new List<HotKeySetting>(userData.HotKeys);
                return HotKeyList.Count > 0;
            }
        }
        #endregion

        #region Profiles
        public List<string> GetProfileNames()
        {
            lock (dataLock)
            {
                // Names in stored order; SaveProfile keeps them unique by removing an older
                // profile of the same name.
                return userData.Profiles.ConvertAll(x => x.Name);
            }
        }

        public string CurrentProfileName
        {
            get { lock (dataLock) return userData.CurrentProfile; }
        }

        public bool IsCurrentProfileChanged
        {
            get { lock (dataLock) return userData.CurrentProfileChanged; }
        }

        /// <summary>
        /// Saves the current values of every endpoint under name, which becomes the current profile.
        /// </summary>
        public void SaveProfile(string name)
        {
            // SDK values are read outside the lock; only endpoints present now and properties the
            // SDK reads successfully are stored.
            var profile = new ProfileData { Name = name };
            foreach (var jack in GetDeviceList())
            {
                var values = new Dictionary<string, int>();
                foreach (string key in GetTableKeys(jack))
                {
                    if (XearSdkService.GetProperty(jack.audEndptUID, key, out int value))
                    {
                        values[key] = value;
                    }
                }
                // Keyed by the endpoint's instance ID, which ProfileChanged and
                // CheckProfileChanged look up.
                profile.Values[jack.instanceID] = values;
            }
            lock (dataLock)
            {
                // Overwriting a name removes the old profile whole, values of absent endpoints
                // included, and appends the new one at the end.
                userData.Profiles.RemoveAll(x => x.Name == name);
                userData.Profiles.Add(profile);
                userData.CurrentProfile = name;
                userData.CurrentProfileChanged = false;
                SaveUserData();
            }
        }

        public void DeleteProfile(string name)
        {
            lock (dataLock)
            {
                userData.Profiles.RemoveAll(x => x.Name == name);
                // Only deleting the current profile clears the current name and its changed mark.
                if (userData.CurrentProfile == name)
                {
                    userData.CurrentProfile = null;
                    userData.CurrentProfileChanged = false;
                }
                SaveUserData();
            }
        }

        /// <summary>
        /// Applies the profile to the endpoints present and makes it current. False for an unknown
        /// name.
        /// </summary>
        public bool ProfileChanged(string name)
        {
            ProfileData profile;
            lock (dataLock)
            {
                // Found and made current under the lock; the SDK writes below run outside it so
                // other threads aren't held up.
                profile = userData.Profiles.Find(x => x.Name == name);
                if (profile == null) return false;
                userData.CurrentProfile = name;
                userData.CurrentProfileChanged = false;
                SaveUserData();
            }
            LogHelper.Info($"Profile changed: {name}");
            foreach (var jack in GetDeviceList())
            {
                // Endpoints without saved values keep theirs; saved endpoints not present now are
                // ignored.
                if (!profile.Values.TryGetValue(jack.instanceID, out var values)) continue;
                foreach (var item in values)
                {
                    if (XearSdkService.SetProperty(jack.audEndptUID, item.Key, item.Value))
                    {
                        // The HID status is sent only for values the SDK accepted.
                        SetHIDStatusByAudioUid(jack.audEndptUID, item.Key, (byte)item.Value);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// True when prop is a table property of the endpoint whose value now differs from the
        /// current profile, which is then marked changed.
        /// </summary>
        public bool CheckProfileChanged(Guid audioUid, string prop)
        {
            JackDeviceInfo jack = FindJack(audioUid);
            // Only table properties of a known endpoint can mark the profile changed.
            if (jack == null || !GetTableKeys(jack).Contains(prop)) return false;
            if (!XearSdkService.GetProperty(audioUid, prop, out int value)) return false;

            lock (dataLock)
            {
                ProfileData profile = userData.Profiles.Find(x => x.Name == userData.CurrentProfile);
                // No current profile, no saved values for the endpoint or property, or an equal
                // value, all count as unchanged.
                if (profile == null
                    || !profile.Values.TryGetValue(jack.instanceID, out var values)
                    || !values.TryGetValue(prop, out int saved)
                    || saved == value)
                {
                    return false;
                }
                // The file is written only on the first change, not on each later one.
                if (!userData.CurrentProfileChanged)
                {
                    userData.CurrentProfileChanged = true;
                    SaveUserData();
                }
                return true;
            }
        }

        /// <summary>
        /// One key per licence category of the jack that the table maps; unmapped categories give
        /// null and are skipped.
        /// </summary>
        private static List<string> GetTableKeys(JackDeviceInfo jack)
        {
            var keys = new List<string>();
            foreach (var category in jack.licenseCategoryList)
            {
                string key = JackPropertyTable.GetKey(jack.dataFlow, category);
                if (key != null) keys.Add(key);
            }
            return keys;
        }
        #endregion

        #region Auto switch
        public List<AutoSwitchTemplate> AutoSwitchCollection
        {
            // A new list with the same entry objects: callers can't add or remove stored entries
            // through it, but edits to an entry change the stored one.
            get { lock (dataLock) return new List<AutoSwitchTemplate>(userData.AutoSwitch); }
        }

        /// <summary>
        /// Saves a new entry, or an entry of AutoSwitchCollection that was edited.
        /// </summary>
        public void SaveAutoSwitchConfig(AutoSwitchTemplate template)
        {
            lock (dataLock)
            {
                // An edited entry already in the list is not added again; either way the whole
                // data is saved.
                if (!userData.AutoSwitch.Contains(template))
                {
                    userData.AutoSwitch.Add(template);
                }
                SaveUserData();
            }
        }

        public void DeleteAutoSwitchConfig(AutoSwitchTemplate template)
        {
            lock (dataLock)
            {
                userData.AutoSwitch.Remove(template);
                SaveUserData();
            }
        }

        /// <summary>
        /// The full path of the icon file in the icon folder.
        /// </summary>
        public string LoadAutoSwitchIcon(string icon)
        {
            // A null icon gives the folder path itself.
            return Path.Combine(AutoSwitchIconFolder, icon ?? "");
        }
        #endregion

        #region Devices
        public void ActivateGUIDLicense()
        {
            // The result is only logged here.
            bool activated = XearSdkService.ActivateLicense(configManager.jsonAppConfig.LicenseGUID);
            LogHelper.Info($"License activation {(activated ? "accepted" : "refused")}");
        }

        public void SetHIDEventCallback(CmHidEventCallback callback)
        {
            // A later call replaces the stored delegate and registers the new one.
            hidEventCallback = callback;
            HidSdkService.RegisterCallback(hidEventCallback);
        }

        /// <summary>
        /// Reads both device lists and links each jack to the HID device of its USB device.
        /// </summary>
        public void RebuildAllDeviceList()
        {
            // Both lists are read outside the lock and linked before being published, so other
            // threads never see a half-linked list.
            List<HIDDeviceInfo> hids = HidSdkService.GetHIDDeviceList();
            List<JackDeviceInfo> jacks = XearSdkService.GetJackDeviceList();
            foreach (var jack in jacks)
            {
                // The first HID device with the same USB instance ID, ignoring case, is linked;
                // none gives Guid.Empty.
                jack.HeadTrackingHIDGuid = hids.Find(x => string.Equals(x.usbDeviceInstanceID, jack.usbDeviceInstanceID, StringComparison.OrdinalIgnoreCase))?.uid ?? Guid.Empty;
            }
            lock (dataLock)
            {
                hidDeviceList = hids;
                deviceList = jacks;
            }
        }

        public List<JackDeviceInfo> GetDeviceList()
        {
            lock (dataLock)
            {
                return new List<JackDeviceInfo>(deviceList);
            }
        }

        public List<HIDDeviceInfo> GetHIDDeviceList()
        {
            lock (dataLock)
            {
                return new List<HIDDeviceInfo>(hidDeviceList);
            }
        }

        public List<JackDeviceInfo> FindJacksByHID(Guid hidUid)
        {
            lock (dataLock)
            {
                // Guid.Empty gives an empty list, so jacks without a HID device are never grouped
                // together.
                return deviceList.FindAll(x => hidUid != Guid.Empty && x.HeadTrackingHIDGuid == hidUid);
            }
        }

        public bool IsAnyCMediaDevice()
        {
            lock (dataLock)
            {
                return deviceList.Count > 0;
            }
        }

        private JackDeviceInfo FindJack(Guid audioUid)
        {
            lock (dataLock)
            {
                return deviceList.Find(x => x.audEndptUID == audioUid);
            }
        }

        /// <summary>
        /// An unknown category leaves key as it is.
        /// </summary>
        public void GetPropertyKeyName(CmDataFlow dataFlow, CmLicenseCategory category, ref string key)
        {
            key = JackPropertyTable.GetKey(dataFlow, category) ?? key;
        }
        #endregion

        #region HID
        /// <summary>
        /// Writes [237, status] to the jack's HID device: each bit is the SDK's value of that table
        /// property on the device's jacks, and the property's own bit is value.
        /// </summary>
        public void SetHIDStatusByAudioUid(Guid audioUid, string propertyName, byte value)
        {
            // Example: the device's jacks hold table properties on bits 0 and 2 with SDK values 1
            // and 0; setting bit 2 to 1 gives status 5, sent as [237, 5].
            int bit = JackPropertyTable.GetBit(propertyName);
            JackDeviceInfo jack = FindJack(audioUid);
            // A property outside the table, an unknown endpoint or one without a HID device sends
            // nothing.
            if (bit < 0 || jack == null || jack.HeadTrackingHIDGuid == Guid.Empty) return;

            int status = 0;
            foreach (var hidJack in FindJacksByHID(jack.HeadTrackingHIDGuid))
            {
                foreach (string key in GetTableKeys(hidJack))
                {
                    if (XearSdkService.GetProperty(hidJack.audEndptUID, key, out int current) && current != 0)
                    {
                        status |= 1 << JackPropertyTable.GetBit(key);
                    }
                }
            }
            // The given value overrides whatever the SDK reported for this bit, so the byte holds
            // the new value even if the SDK read still shows the old one.
            status = value != 0 ? status | (1 << bit) : status & ~(1 << bit);
            HidSdkService.WriteReport(jack.HeadTrackingHIDGuid, new byte[] { reportID_XearHID, (byte)status });
        }

        /// <summary>
        /// The device reports its status byte: each table property of its jacks follows its bit.
        /// </summary>
        public void OnHID_PropertyChanged(Guid hidUid, byte status)
        {
            // Example: status 5 sets the properties on bits 0 and 2 to 1 and the one on bit 1 to
            // 0; every table key is written, changed or not.
            foreach (var jack in FindJacksByHID(hidUid))
            {
                foreach (string key in GetTableKeys(jack))
                {
                    XearSdkService.SetProperty(jack.audEndptUID, key, (status >> JackPropertyTable.GetBit(key)) & 1);
                }
            }
        }

        /// <summary>
        /// The hardware button toggles the jack's speaker shifter.
        /// </summary>
        public void OnHID_PropertyControl(JackDeviceInfo jack)
        {
            string key = JackPropertyTable.GetKey(jack.dataFlow, CmLicenseCategory.CLC_SpeakerShifter);
            XearSdkService.GetProperty(jack.audEndptUID, key, out int value);
            // Any value other than 1 becomes 1, and 1 becomes 0.
            int toggled = value == 1 ? 0 : 1;
            // The device hears of the new state only if the SDK accepted it.
            if (XearSdkService.SetProperty(jack.audEndptUID, key, toggled))
            {
                SetHIDStatusByAudioUid(jack.audEndptUID, key, (byte)toggled);
            }
        }

        public void UpdateDeviceStatus(byte status)
        {
            DeviceStatus = status;
        }

        /// <summary>
        /// Recenters head tracking on each jack that has a HID device.
        /// </summary>
        public void HeadTrackingReset()
        {
            foreach (var jack in GetDeviceList())
            {
                // Only jacks linked to a HID device are recentred, each by setting all three
                // orientation values to 0.
                if (jack.HeadTrackingHIDGuid == Guid.Empty) continue;
                foreach (string property in headTrackingOrientation)
                {
                    XearSdkService.SetProperty(jack.audEndptUID, property, 0);
                }
            }
        }

        public void UpdateBatteryInfo(Guid hidUid, int percentage, int charging)
        {
            lock (dataLock)
            {
                // A later report overwrites the earlier one for the same device.
                batteryInfo[hidUid] = (percentage, charging);
            }
        }

        /// <summary>
        /// False before the HID device has reported its battery.
        /// </summary>
        public bool GetBatteryInfo(Guid hidUid, out int percentage, out int charging)
        {
            lock (dataLock)
            {
                // An unknown uid leaves the default tuple, so both outputs are 0.
                bool known = batteryInfo.TryGetValue(hidUid, out var info);
                percentage = info.percentage;
                charging = info.charging;
                return known;
            }
        }
        #endregion
    }
}

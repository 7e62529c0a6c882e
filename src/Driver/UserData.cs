using System.Collections.Generic;

using ElmeZa.UI.Driver.Profiles;

namespace ElmeZa.UI.Driver
{
    /// <summary>
    /// What the program keeps for the user, saved as one JSON file in the data folder.
    /// </summary>
    internal class UserData
    {
        /// <summary>Endpoint instance IDs in console order.</summary>
        public List<string> Order = new List<string>();
        /// <summary>Whether the console of an endpoint instance ID is shown.</summary>
        public Dictionary<string, bool> EndpointShow = new Dictionary<string, bool>();
        public bool DisableMainGuide;
        public List<ProfileData> Profiles = new List<ProfileData>();
        public string CurrentProfile;
        /// <summary>Whether a value differs from the current profile since it was applied or saved.</summary>
        public bool CurrentProfileChanged;
        public List<AutoSwitchTemplate> AutoSwitch = new List<AutoSwitchTemplate>();
        public List<HotKeySetting> HotKeys = new List<HotKeySetting>();
        /// <summary>en-US or zh-TW.</summary>
        public string Language = "en-US";
    }
}

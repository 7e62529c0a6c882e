using System.Collections.Generic;

namespace ElmeZa.UI.Driver.Profiles
{
    /// <summary>
    /// A profile: for each endpoint instance ID, the values of the property table keys of its
    /// categories.
    /// </summary>
    public class ProfileData
    {
        public string Name;
        public Dictionary<string, Dictionary<string, int>> Values = new Dictionary<string, Dictionary<string, int>>();
    }

    /// <summary>
    /// A hot key that applies a profile: modifiers is the RegisterHotKey modifier mask and
    /// virtualKey the virtual-key code.
    /// </summary>
    public class HotKeySetting
    {
        public uint modifiers;
        public uint virtualKey;
        public string profileName;
    }
}

using System.Collections.Generic;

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
    }
}

namespace ElmeZa.UI.Driver.Profiles
{
    /// <summary>
    /// An auto switch entry: when the program at appPath comes to the foreground, the profile
    /// bindingProfileName is applied.
    /// </summary>
    public class AutoSwitchTemplate
    {
        public string widgetName;
        public string appPath;
        /// <summary>
        /// The icon's file name in the auto switch icon folder.
        /// </summary>
        public string icon;
        public string bindingProfileName;
    }
}

/*
 * Edits one auto switch entry in place: fields start from the template, Browse fills the program
 * path, and Save checks the input, stores an icon of the program when needed, writes the fields
 * back to the same template object and hands it to the driver before closing the window. New
 * entries get a fresh template that the driver adds to its list.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.Profiles;

namespace ElmeZa.UI.ControlWindow.Content.AutoSwitch
{
    /// <summary>
    /// AutoSwitchSettingControl.xaml 的互動邏輯: edits a new or an existing auto switch entry.
    /// </summary>
    public partial class AutoSwitchSettingControl : UserControl
    {
        private readonly AutoSwitchTemplate _template;
        private readonly bool _isNew;

        public AutoSwitchSettingControl(AutoSwitchTemplate template, bool isNew)
        {
            InitializeComponent();
            _template = template;
            _isNew = isNew;

            TextBox_Name.Text = template.widgetName;
            TextBox_AppPath.Text = template.appPath;
            ComboBox_Profile.ItemsSource = DriverInstance.getInstance().GetProfileNames();
            // A name that is not among the profiles, or null, leaves nothing selected, so Save
            // asks for a profile.
            ComboBox_Profile.SelectedItem = template.bindingProfileName;
        }

        private void Button_Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe" };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                TextBox_AppPath.Text = dialog.FileName;
            }
        }

        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is trimmed; the path is kept as typed or chosen.
            string name = TextBox_Name.Text.Trim();
            string appPath = TextBox_AppPath.Text;
            if (name.Length == 0 || string.IsNullOrEmpty(appPath) || !(ComboBox_Profile.SelectedItem is string profileName))
            {
                Text_Error.Text = "Fill in the name, the program and the profile.";
                return;
            }

            // The icon is extracted again only for a new entry or a changed path; since SaveIcon
            // runs before any field is set, a failure leaves the template unchanged.
            if (_isNew || appPath != _template.appPath)
            {
                _template.icon = SaveIcon(appPath);
            }
            _template.widgetName = name;
            _template.appPath = appPath;
            _template.bindingProfileName = profileName;
            DriverInstance.getInstance().SaveAutoSwitchConfig(_template);
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Saves the program's icon as a PNG in the icon folder and returns its file name.
        /// </summary>
        private static string SaveIcon(string appPath)
        {
            string folder = DriverInstance.getInstance().AutoSwitchIconFolder;
            // A new GUID per call keeps icon files of different entries apart.
            string fileName = $"{Guid.NewGuid()}.png";
            Directory.CreateDirectory(folder);
            using (var icon = System.Drawing.Icon.ExtractAssociatedIcon(appPath))
            using (var bitmap = icon.ToBitmap())
            {
                bitmap.Save(Path.Combine(folder, fileName), ImageFormat.Png);
            }
            return fileName;
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
    }
}

/*
 * Shows the main window's title, the entry assembly's version and the saved language; picking
 * another language applies it, saves it and refreshes the main window's strings.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.ControlWindow.Content
{
    /// <summary>
    /// Information.xaml 的互動邏輯: the program's title and version, and the language.
    /// </summary>
    public partial class Information : UserControl
    {
        public Information()
        {
            InitializeComponent();
            Text_Title.Text = Application.Current.MainWindow.Title;
            Text_Version.Text = $"Version {Assembly.GetEntryAssembly().GetName().Version}";

            string language = DriverInstance.getInstance().LoadLanguage();
            // Selects the item whose Tag equals the saved language, or none if no Tag matches.
            ComboBox_Language.SelectedItem = ComboBox_Language.Items.Cast<ComboBoxItem>().FirstOrDefault(x => (string)x.Tag == language);
        }

        private void ComboBox_Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IsLoaded skips the change raised by the constructor's selection, so start-up does
            // not re-save the language.
            if (!IsLoaded || !(ComboBox_Language.SelectedItem is ComboBoxItem item)) return;

            string language = (string)item.Tag;
            App.SetLanguage(language);
            DriverInstance.getInstance().SaveLanguage(language);
            ((MainWindow)Application.Current.MainWindow).RefreshLang();
        }
    }
}

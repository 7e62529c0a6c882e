/*
 * Shows one card per saved auto switch entry and opens a dialog to add one; the list is rebuilt
 * from the driver after any change, whether a card reports it or the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;

using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.Profiles;
using ElmeZa.UI.UserControls;

namespace ElmeZa.UI.ControlWindow.Content.AutoSwitch
{
    /// <summary>
    /// AutoSwitchControl.xaml 的互動邏輯: the auto switch entries.
    /// </summary>
    public partial class AutoSwitchControl : UserControl
    {
        public AutoSwitchControl()
        {
            InitializeComponent();
            RebuildList();
        }

        private void RebuildList()
        {
            Panel_Items.Children.Clear();
            foreach (var template in DriverInstance.getInstance().AutoSwitchCollection)
            {
                var item = new AutoSwitchItemControl(template) { Width = 190, Height = 150, Margin = new Thickness(5) };
                // Each card's RefreshPanel rebuilds the whole panel, replacing this card too.
                item.RefreshPanel += (s, e) => RebuildList();
                Panel_Items.Children.Add(item);
            }
        }

        private void Button_Add_Click(object sender, RoutedEventArgs e)
        {
            Window prntWin = Window.GetWindow(this);
            SubWindow subWindow = new SubWindow(new AutoSwitchSettingControl(new AutoSwitchTemplate(), true), false);
            Window mainWindow = Application.Current.MainWindow;
            // Centres the dialog on the main window, using the size SubWindow took from its
            // content: Left 100, width 800 and a dialog 400 wide give Left 300.
            subWindow.Left = mainWindow.Left + (mainWindow.Width - subWindow.Width) / 2;
            subWindow.Top = mainWindow.Top + (mainWindow.Height - subWindow.Height) / 2;
            subWindow.Owner = prntWin;
            // ShowDialog blocks until the dialog closes, so the rebuild below sees a newly saved
            // entry.
            subWindow.ShowDialog();

            prntWin.Activate();
            RebuildList();
        }
    }
}

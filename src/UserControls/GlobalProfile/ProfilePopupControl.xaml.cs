/*
 * Lists the driver's saved profiles as rows of an apply button and an X button, rebuilt on each
 * Refresh with the current one in bold. Apply switches the profile and closes the hosting Popup. X
 * deletes after an inline confirmation. Save stores a profile under the typed name. Each change
 * then updates the main window's profile button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.UserControls.GlobalProfile
{
    /// <summary>
    /// ProfilePopupControl.xaml 的互動邏輯: apply, delete or save a profile.
    /// </summary>
    public partial class ProfilePopupControl : UserControl
    {
        /// <summary>
        /// Looked up on each use; the cast throws if the application's main window is not a
        /// MainWindow.
        /// </summary>
        private MainWindow MW => (MainWindow)Application.Current.MainWindow;

        public ProfilePopupControl()
        {
            InitializeComponent();
        }

        public void Refresh()
        {
            // Rows are rebuilt from scratch, so clearing first keeps a second Refresh from showing
            // each profile twice.
            Panel_Profiles.Children.Clear();
            string current = DriverInstance.getInstance().CurrentProfileName;
            foreach (string name in DriverInstance.getInstance().GetProfileNames())
            {
                var apply = new Button { Content = name, Width = 170, HorizontalContentAlignment = HorizontalAlignment.Left, FontWeight = name == current ? FontWeights.Bold : FontWeights.Normal };
                // Each handler keeps its own name, as a foreach variable is new in each pass; the
                // cast below needs this control's Parent to be the Popup.
                apply.Click += (s, e) =>
                {
                    DriverInstance.getInstance().ProfileChanged(name);
                    MW.RefreshProfileButton();
                    ((Popup)Parent).IsOpen = false;
                };
                var delete = new Button { Content = "X", Width = 24, Margin = new Thickness(5, 0, 0, 0) };
                delete.Click += (s, e) => ConfirmDelete(name);

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(apply);
                row.Children.Add(delete);
                Panel_Profiles.Children.Add(row);
            }
        }

        private void ConfirmDelete(string name)
        {
            var confirm = new DeletePopupControl();
            // Runs for both answers: the confirm panel is hidden first, and only a yes deletes the
            // profile and rebuilds the list.
            confirm.Confirmed += (s, isConfirmed) =>
            {
                Host_Confirm.Content = null;
                Panel_Confirm.Visibility = Visibility.Collapsed;
                if (isConfirmed)
                {
                    DriverInstance.getInstance().DeleteProfile(name);
                    MW.RefreshProfileButton();
                    Refresh();
                }
            };
            Text_Confirm.Text = $"Delete {name}?";
            Host_Confirm.Content = confirm;
            Panel_Confirm.Visibility = Visibility.Visible;
        }

        private void Button_Save_Click(object sender, RoutedEventArgs e)
        {
            string name = TextBox_NewName.Text.Trim();
            if (name.Length == 0)
            {
                TextBox_NewName.Focus();
                return;
            }
            DriverInstance.getInstance().SaveProfile(name);
            TextBox_NewName.Clear();
            MW.RefreshProfileButton();
            Refresh();
        }
    }
}

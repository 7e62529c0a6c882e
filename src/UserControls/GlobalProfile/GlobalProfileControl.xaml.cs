using System;
using System.Windows;
using System.Windows.Controls;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.UserControls.GlobalProfile
{
    /// <summary>
    /// GlobalProfileControl.xaml 的互動邏輯: the current profile's name, marked with * when it was
    /// changed since.
    /// </summary>
    public partial class GlobalProfileControl : UserControl
    {
        public GlobalProfileControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// May be called from any thread.
        /// </summary>
        public void Refresh()
        {
            string name = DriverInstance.getInstance().CurrentProfileName;
            bool changed = DriverInstance.getInstance().IsCurrentProfileChanged;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Button_Profile.Content = name == null ? "No profile" : changed ? $"{name} *" : name;
            }));
        }

        private void Button_Profile_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).Button_GlobalProfile_Click(sender, e);
        }
    }
}

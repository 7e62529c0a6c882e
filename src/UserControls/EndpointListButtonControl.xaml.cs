/*
 * Lists one audio device as a checkbox that adds the device to, or removes it from, the devices
 * shown in the main window. It reads the current state once from the main window's endpoint
 * console at construction, and it tells the main window about each click.
 */
using System.Windows;
using System.Windows.Controls;

using ElmeZa.UI.Driver.DeviceInfo;
using ElmeZa.UI.UserControls.EndpointControl;

namespace ElmeZa.UI.UserControls
{
    /// <summary>
    /// EndpointListButtonControl.xaml 的交互逻辑
    /// </summary>
    public partial class EndpointListButtonControl : UserControl
    {
        readonly private JackDeviceInfo _devInfo;
        /// <summary>
        /// The main window is cast on every use, so Application.Current.MainWindow must be a
        /// MainWindow.
        /// </summary>
        private MainWindow MW => (MainWindow)Application.Current.MainWindow;

        public string displayName { get; set; }
        public string controllerDisplayName { get; set; }
        public bool IsAdded { get; set; }

        public EndpointListButtonControl(JackDeviceInfo devInfo)
        {
            InitializeComponent();
            this.DataContext = this;
            this.Margin = new Thickness(5, 5, 5, 5);

            this._devInfo = devInfo;
            this.displayName = devInfo.displayName;
            this.controllerDisplayName = devInfo.controllerDisplayName;

            // If no console exists for this endpoint, IsAdded stays false.
            EndpointConsole endpointConsole = MW.GetEndpointConsole(this._devInfo.audEndptUID);
            if (endpointConsole != null)
                this.IsAdded = endpointConsole.isShow;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void CheckBox_IsAdded_Click(object sender, RoutedEventArgs e)
        {
            // The click has already toggled the box, so its new state goes straight to ShowDevice.
            if (this.CheckBox_IsAdded.IsChecked.Value)
                MW.ShowDevice(true, this._devInfo.audEndptUID);
            else
                MW.ShowDevice(false, this._devInfo.audEndptUID);
        }
    }
}

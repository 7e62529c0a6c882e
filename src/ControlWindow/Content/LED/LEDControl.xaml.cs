/*
 * Reads the device's LED switch when the control loads and writes the check box state back on each
 * click, through the SDK property Enable_LED of the endpoint.
 */
using System.Windows;
using System.Windows.Controls;

using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.DeviceInfo;

namespace ElmeZa.UI.ControlWindow.Content.LED
{
    /// <summary>
    /// LEDControl.xaml 的互動邏輯: the device's LED on or off.
    /// </summary>
    public partial class LEDControl : UserControl
    {
        private const string propertyName_LED_Enable = "Enable_LED";

        private readonly JackDeviceInfo _devInfo;
        private readonly XearSdkService _sdkService;

        public LEDControl(JackDeviceInfo devInfo)
        {
            InitializeComponent();
            _devInfo = devInfo;
            _sdkService = DriverInstance.getInstance().XearSdkService;
        }

        private void LEDControl_Loaded(object sender, RoutedEventArgs e)
        {
            // If the SDK read fails, the check box keeps its default state.
            if (_sdkService.GetProperty(_devInfo.audEndptUID, propertyName_LED_Enable, out int value))
            {
                CheckBox_LED.IsChecked = value == 1;
            }
        }

        private void CheckBox_LED_Click(object sender, RoutedEventArgs e)
        {
            // Checked writes 1; unchecked or indeterminate writes 0.
            _sdkService.SetProperty(_devInfo.audEndptUID, propertyName_LED_Enable, CheckBox_LED.IsChecked == true ? 1 : 0);
        }
    }
}

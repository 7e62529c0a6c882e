/*
 * Shows one HID device's battery as a percentage and a charging marker, read from the driver at
 * construction and on each OnUpdateUI call.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelBattery.xaml 的互動邏輯: the battery that the HID device reported last.
    /// </summary>
    public partial class PanelBattery : UserControl
    {
        private readonly Guid _hidUid;

        public PanelBattery(Guid hidUid)
        {
            InitializeComponent();
            _hidUid = hidUid;
            OnUpdateUI();
        }

        public void OnUpdateUI()
        {
            bool known = DriverInstance.getInstance().GetBatteryInfo(_hidUid, out int percentage, out int charging);
            // With no reading the text is "--" and the marker is collapsed; otherwise any non-zero
            // charging value shows the marker, so 75 with charging 1 gives "75%" and the marker.
            Text_Percentage.Text = known ? $"{percentage}%" : "--";
            Text_Charging.Visibility = known && charging != 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}

/*
 * Adds one endpoint button per audio endpoint known to the driver, once, when the control is
 * created; later device changes do not reach this list.
 */
using System.Windows.Controls;

using ElmeZa.UI.Driver;
using ElmeZa.UI.UserControls;

namespace ElmeZa.UI.ControlWindow.Content
{
    /// <summary>
    /// EndpointList.xaml 的互動邏輯: shows or hides each endpoint's console.
    /// </summary>
    public partial class EndpointList : UserControl
    {
        public EndpointList()
        {
            InitializeComponent();
            foreach (var devInfo in DriverInstance.getInstance().GetDeviceList())
            {
                Panel_Endpoints.Children.Add(new EndpointListButtonControl(devInfo));
            }
        }
    }
}

/*
 * Declares the shared state of the window's partial class: the device chosen for LED and battery
 * control, the battery panel, the currently open sub window, and the endpoint console list with
 * the lock held while it is rebuilt and laid out.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Cmedia.CmHidra;
using Cmedia.XearSDK;
using ElmeZa.UI.ControlWindow;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.DeviceInfo;
using ElmeZa.UI.UserControls.EndpointControl;
using ElmeZa.UI.Driver.Settings;
using ElmeZa.UI.Helpers;
using ElmeZa.UI.UserControls.EndpointControl.PropertyPanel;

namespace ElmeZa.UI
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 1. Parameter
        #region 1.a Device ( Need to be Defeat )

            JackDeviceInfo devControl;

        PanelBattery _panelBattery;
        #endregion

        SubWindow subWindow;

        List<EndpointConsole> epConsoleList = new List<EndpointConsole>();
        private readonly object consoleListLock = new object();
        #endregion
    }
}

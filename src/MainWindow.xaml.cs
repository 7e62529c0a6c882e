/*
 * Builds up and tears down the main window. The constructor takes the SDK services, creates the
 * HWND and reads command-line switches. Window_Loaded then registers SDK and HID callbacks, the
 * tray, the hot key and the message hook, builds the device consoles and decides tray and window
 * visibility. Window_Closing undoes the registrations and shuts the application down. The
 * remaining handlers open modal sub windows, launch the update tool and size the window to the
 * number of shown consoles.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ElmeZa.UI.ControlWindow;
using ElmeZa.UI.ControlWindow.Content;
using ElmeZa.UI.ControlWindow.Content.AutoSwitch;
using ElmeZa.UI.ControlWindow.Content.LED;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.DeviceInfo;
using ElmeZa.UI.Driver.Profiles;
using ElmeZa.UI.Driver.Settings;
using ElmeZa.UI.Helpers;
using ElmeZa.UI.Helpers.Keyboard;
using ElmeZa.UI.UserControls;
using ElmeZa.UI.UserControls.EndpointControl;
using ElmeZa.UI.UserControls.EndpointControl.PropertyPanel;
using ElmeZa.UI.UserControls.GlobalProfile;
using Cmedia.CmHidra;
using Cmedia.XearSDK;
using Newtonsoft.Json.Linq;


namespace ElmeZa.UI
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        private SystemTray _systemTray;
        private bool isSilent = false;
        IntPtr hWnd = IntPtr.Zero;
        private RegisterHotKeyHelper registerHotKeyHelper;
        private readonly XearSdkService _xearSdkService;
        private readonly HidSdkService _hidSdkService;

        //UI size
        const int FullSize = 1366;
        const int TripleSize = 1042;
        const int DualSize = 730;

        public MainWindow()
        {
            InitializeComponent();
            // Title comes from the entry assembly's AssemblyTitleAttribute; without one, the
            // null-conditional leaves it null.
            this.Title = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false).OfType<AssemblyTitleAttribute>().FirstOrDefault()?.Title;
            // 訂閱自定義單例通知事件
            App.OnSingleInstanceWakeUp += () => WakeUpBySingleInstance();

            _xearSdkService = DriverInstance.getInstance().XearSdkService;
            _hidSdkService = DriverInstance.getInstance().HidSdkService;
            WindowInteropHelper helper = new WindowInteropHelper(Window.GetWindow(this));
            // EnsureHandle creates the HWND before the window is shown, so hWnd is valid for the
            // hot key and message hook in Window_Loaded.
            hWnd = helper.EnsureHandle();

            // A readonly field can only be assigned in a constructor, so the dispatcher delegate
            // is set here.
            EventCallbackFuncPtr = EventCallbackDispatcher;
            // Sets isSilent before Window_Loaded reads it.
            LaunchArguments();
        }

        /// <summary>
        /// SDK events are enabled before the handler slots are filled, and HID callbacks before the
        /// button-state cache is created. The device build that follows repeats the sequence in
        /// AudioEndpointRemovalArrivalCallback, run directly because Loaded is already on the UI
        /// thread.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DriverInstance.getInstance().ActivateGUIDLicense();
            // SDK events can start arriving from here on.
            _xearSdkService.SetEventSettings(CreateEventSettings(true));
            RegisterCallbackFunction();
            DriverInstance.getInstance().SetHIDEventCallback(HIDEventCallback);

            // 添加系統托盤實例
            _systemTray = new SystemTray();
            _systemTray.ResumeWindowRequested += () => RestoreWindow();
            _systemTray.CloseWindowRequested += () => Close();

            // 初始化熱鍵
            if (DriverInstance.getInstance().LoadHotKey())
            {
                registerHotKeyHelper = new RegisterHotKeyHelper();
                registerHotKeyHelper.RegisterHotKey(hWnd);
            }
            //訊息鉤子
            HwndSource source = HwndSource.FromHwnd(hWnd);
            source?.AddHook(OtaPostMessageHook);

            DriverInstance.getInstance().RebuildAllDeviceList();
            InitCM108ButtonState();
            RebuildEndpointConsoleList();
            RefreshCanvas();
            InitGuideControl();

            RefreshProfileButton();

            RefreshOTA();
            RefreshDeviceControl();

            // Check if need to show tray icon after all the device is initialized.
            if (DriverInstance.getInstance().configManager.jsonAppConfig.HideAppWhenNoDeviceDetected == 0)
            {
                _systemTray.ShowTray(true);
            }
            else
            {
                RefreshSystemTray();
            }

            if (isSilent)
            {
                // With -s the window is fully built first and then hidden.
                this.Hide();
            }

        }

        /// <summary>
        /// Clearing the event settings gives the SDK a null callback and zero user data. Shutdown
        /// ends the application even though the close button only hides the window.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 取消熱鍵
            if (registerHotKeyHelper != null)
            {
                registerHotKeyHelper.UnregisterHotKey(hWnd);
            }
            _xearSdkService.SetEventSettings(CreateEventSettings(false));

            _systemTray?.Dispose();

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Element 0 of the arguments is the executable path, which matches neither switch. -log:
        /// takes a LogHelper.LogLevel name, parsed case-insensitively; an unknown name keeps the
        /// current level and logs a warning.
        /// </summary>
        private void LaunchArguments()
        {
            string[] args = Environment.GetCommandLineArgs();

            foreach (string arg in args)
            {
                if (arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
                {
                    isSilent = true;
                }
                else if (arg.StartsWith("-log:", StringComparison.OrdinalIgnoreCase))
                {
                    string logLevelValue = arg.Substring("-log:".Length);
                    if (Enum.TryParse(logLevelValue, true, out LogHelper.LogLevel parsedLevel))
                    {
                        LogHelper.CurrentLevel = parsedLevel;
                        LogHelper.Info($"Log level set to {parsedLevel}");
                    }
                    else
                    {
                        LogHelper.Warning($"Invalid log level specified: {logLevelValue}");
                    }
                }
            }
        }

        /// <summary>
        /// None is the state before any report has arrived from a device.
        /// </summary>
        private enum ButtonState
        {
            None,
            Pressed,
            Released
        }
        private Dictionary<Guid, ButtonState> _lastStateDict = null;
        /// <summary>
        /// Creates the dictionary on the first call and empties it on later calls. It runs on load
        /// and on every device arrival or removal, so button history restarts with the device list.
        /// </summary>
        private void InitCM108ButtonState()
        {
            if (_lastStateDict == null)
            {
                _lastStateDict = new Dictionary<Guid, ButtonState>();
            }

            _lastStateDict.Clear();
        }

        #region UIEvent

        #region Main Function
        /// <summary>
        /// Only hides the window; it stays alive so the tray can restore it.
        /// </summary>
        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Grid_Main_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Btn_AddDevice_Click(object sender, RoutedEventArgs e)
        {
            EndpointList childWindow = new EndpointList();
            OpenSubWindow(childWindow);
        }

        #endregion

        #region Bottom Function

        private void Btn_Info_Click(object sender, RoutedEventArgs e)
        {
            Information childWindow = new Information();
            OpenSubWindow(childWindow);
        }

        /// <summary>
        /// Launches the same configured tool as RunOtaProgramAsync, but visible and with -w
        /// followed by this window's handle. With RunAsAdministrator set to 1 it goes through the
        /// shell with the runas verb. Start failures are only logged.
        /// </summary>
        private void Button_OTA_Click(object sender, RoutedEventArgs e)
        {
            var jsonOtaConfig = DriverInstance.getInstance().configManager.LoadFWUpdateConfig();
            if (string.IsNullOrEmpty(jsonOtaConfig.ApplicationAddress)) return;

            try
            {
                string exePath = System.IO.Path.Combine(AppContext.BaseDirectory, jsonOtaConfig.ApplicationAddress);
                string exeDir = System.IO.Path.GetDirectoryName(exePath);
                var startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = exePath;

                if (!string.IsNullOrEmpty(exeDir))
                    startInfo.WorkingDirectory = exeDir;

                if(jsonOtaConfig.RunAsAdministrator == 1)
                {
                    startInfo.Verb = "runas";
                    startInfo.UseShellExecute = true;
                }

                startInfo.Arguments = $"-w {hWnd}";
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Does nothing until RebuildEndpointConsoleList has found devControl.
        /// </summary>
        private void Button_LED_Click(object sender, RoutedEventArgs e)
        {
            if (devControl == null) return;
            LEDControl childWindow = new LEDControl(devControl);
            OpenSubWindow(childWindow);
        }

        public void Button_GlobalProfile_Click(object sender, RoutedEventArgs e)
        {
            ProfilePopup.IsOpen = true;
        }

        private void Button_AutoSwitch_Click(object sender, RoutedEventArgs e)
        {
            AutoSwitchControl childWindow = new AutoSwitchControl();
            OpenSubWindow(childWindow);
        }

        private void ProfilePopup_Opened(object sender, EventArgs e)
        {
            LogHelper.Trace();
            if (ProfilePopup.Child is ProfilePopupControl profileControl)
            {
                profileControl.Refresh();
            }
        }

        private void ProfilePopup_Closed(object sender, EventArgs e)
        {
            LogHelper.Trace();
        }
        #endregion


        #region Test

        private void Btn_Test_Click(object sender, RoutedEventArgs e)
        {
            
        }

        #endregion

        #endregion

        #region UI Functions

        /// <summary>
        /// The guide appears only when neither the app config nor the saved setting disables it.
        /// Its RequestRemoval handler removes it and resizes, since AutoSize keeps full width while
        /// a guide is present.
        /// </summary>
        private void InitGuideControl()
        {
            if(DriverInstance.getInstance().configManager.jsonAppConfig.DisableMainGuide == 1)
            {
                return;
            }

            if (!(DriverInstance.getInstance().LoadIsDisableMainGuide()))
            {
                MainGuideControl childControl = new MainGuideControl();
                childControl.RequestRemoval += (s, e) =>
                {
                    Panel_GuideControl.Children.Remove((MainGuideControl)s);
                    AutoSize();
                };
                Panel_GuideControl.Children.Add(childControl);
            }
        }

        /// <summary>
        /// enable false forces full width. Otherwise a guide in Panel_GuideControl keeps full
        /// width. Without one, the shown-console count picks the width: 0 to 2 gives DualSize, 3
        /// gives TripleSize, 4 or more gives FullSize. Rect_Background always follows the window
        /// width.
        /// </summary>
        public void AutoSize(bool enable = true)
        {
            if (!enable)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    this.Width = FullSize;
                    Rect_Background.Width = FullSize;
                }));
                return;
            }

            foreach (var child in Panel_GuideControl.Children)
            {
                if (child is MainGuideControl)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        this.Width = FullSize;
                        Rect_Background.Width = FullSize;
                    }));
                    return;
                }
            }

            int countShown = 0;
            foreach (var console in epConsoleList)
            {
                if (console.isShow)
                {
                    countShown++;
                }
            }

            Dispatcher.Invoke(new Action(() =>
            {
                if (countShown <= 2)
                {
                    this.Width = DualSize;
                    Rect_Background.Width = DualSize;
                }
                else if (countShown == 3)
                {
                    this.Width = TripleSize;
                    Rect_Background.Width = TripleSize;
                }
                else
                {
                    this.Width = FullSize;
                    Rect_Background.Width = FullSize;
                }
            }));
        }

        /// <summary>
        /// Called when another launch wakes this instance. With HideAppWhenNoDeviceDetected at 1
        /// the window is restored only if a device is present; otherwise it is always restored.
        /// </summary>
        public void WakeUpBySingleInstance()
        {
            if (DriverInstance.getInstance().configManager.jsonAppConfig.HideAppWhenNoDeviceDetected == 1)
            {
                if (DriverInstance.getInstance().IsAnyCMediaDevice())
                {
                    RestoreWindow();
                }
            }
            else
            {
                RestoreWindow();
            }
        }
        #endregion
    }
}

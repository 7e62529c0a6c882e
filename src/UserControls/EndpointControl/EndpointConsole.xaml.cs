/*
 * Builds the console for one endpoint. On construction it adds one effect switch for each licensed
 * category, then fills in the name, the default marker, volume, mute and the session list from the
 * SDK. Three categories also get a "..." button, which asks the main window to open a settings
 * panel in a sub window. Volume and mute changes go straight to the SDK, and a flag stops
 * refreshes from echoing back. Dragging the header moves the console sideways on its parent Canvas
 * and reports the press, each move and the release to the main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Cmedia.XearSDK;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.DeviceInfo;
using ElmeZa.UI.Driver.JackConfig;
using ElmeZa.UI.EffectControls;

namespace ElmeZa.UI.UserControls.EndpointControl
{
    /// <summary>
    /// EndpointConsole.xaml 的互動邏輯: one endpoint's information, volume, mute, sessions and
    /// effect switches. Dragging its header reorders the consoles.
    /// </summary>
    public partial class EndpointConsole : UserControl
    {
        public JackDeviceInfo devInfo;
        public bool isShow;
        public int orderInCanvas;

        /// <summary>
        /// Casts on each use and throws if the main window is not a MainWindow.
        /// </summary>
        private MainWindow MW => (MainWindow)Application.Current.MainWindow;
        private readonly XearSdkService _sdkService;
        // Set while the slider follows the SDK, so that the value is not sent back.
        private bool _isRefreshingVolume;
        /// <summary>
        /// Last pointer position in Canvas coordinates while a header drag is in progress; null
        /// otherwise.
        /// </summary>
        private Point? _dragPoint;

        public EndpointConsole(JackDeviceInfo devInfo)
        {
            InitializeComponent();
            this.devInfo = devInfo;
            _sdkService = DriverInstance.getInstance().XearSdkService;

            // One switch per category, in the order the list gives.
            foreach (var category in devInfo.licenseCategoryList)
            {
                AddEffect(category);
            }

            RefreshPanelJackInformation();
            RefreshPanelVolume();
            RefreshPanelMute();
            RefreshPanelSession();
        }

        private void AddEffect(CmLicenseCategory category)
        {
            // AI magic voice and recording effect categories get their own switch types; every
            // other category is Regular.
            var effectSwitch = new EffectSwitchControl
            {
                AudioEndpointUID = devInfo.audEndptUID,
                licenseCategoryObj = category,
                dataFlow = devInfo.dataFlow,
                EffectType = category == CmLicenseCategory.CLC_AIMagicVoice ? EffectSwitchType.MagicVoice2
                    : category == CmLicenseCategory.CLC_REC_Effect ? EffectSwitchType.RecordingEffect
                    : EffectSwitchType.Regular,
                Margin = new Thickness(5)
            };

            // Only smart volume, surround max and surround headphone have a settings panel. The
            // factory runs on each click, so every click creates a new panel.
            Func<UserControl> createPanel = null;
            if (category == CmLicenseCategory.CLC_SmartVolume)
                createPanel = () => new VelvoniaSmartVolumeControl(devInfo.audEndptUID);
            else if (category == CmLicenseCategory.CLC_SurroundMax)
                createPanel = () => new VelvoniaSurroundMaxControl(devInfo.audEndptUID);
            else if (category == CmLicenseCategory.CLC_SurroundHeadphone)
                createPanel = () => new VelvoniaSurroundHeadphoneControl(devInfo.audEndptUID);

            // Without a panel the switch goes straight into Panel_Effects. With one it is wrapped
            // in a StackPanel as the first child, which is the layout ForEachEffectSwitch expects.
            if (createPanel == null)
            {
                Panel_Effects.Children.Add(effectSwitch);
                return;
            }

            var openPanel = new Button { Content = "...", Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Top };
            openPanel.Click += (s, e) => MW.OpenSubWindow(new EffectContainerControl(createPanel()));
            var group = new StackPanel { Orientation = Orientation.Horizontal };
            group.Children.Add(effectSwitch);
            group.Children.Add(openPanel);
            Panel_Effects.Children.Add(group);
        }

        /// <summary>
        /// Visits a switch that is either a direct child or the first child of a group StackPanel.
        /// A group whose first child is not a switch is skipped.
        /// </summary>
        private void ForEachEffectSwitch(Action<EffectSwitchControl> action)
        {
            foreach (UIElement child in Panel_Effects.Children)
            {
                if (child is EffectSwitchControl effectSwitch)
                    action(effectSwitch);
                else if (child is StackPanel group && group.Children[0] is EffectSwitchControl grouped)
                    action(grouped);
            }
        }

        public void RefreshPanelJackInformation()
        {
            Text_DisplayName.Text = devInfo.displayName;
            Text_ControllerName.Text = devInfo.controllerDisplayName;
            // Hidden rather than Collapsed keeps the label's layout space when the endpoint is not
            // the default.
            Text_Default.Visibility = _sdkService.IsDefaultDevice(devInfo.audEndptUID) ? Visibility.Visible : Visibility.Hidden;
        }

        public void RefreshPanelVolume()
        {
            // On a failed read the slider keeps its last value.
            if (_sdkService.GetVolume(devInfo.audEndptUID, out int volume))
            {
                // Setting Value raises ValueChanged at once, so the flag stops the handler from
                // writing the same volume back to the SDK.
                _isRefreshingVolume = true;
                Slider_Volume.Value = volume;
                _isRefreshingVolume = false;
            }
        }

        public void RefreshPanelMute()
        {
            if (_sdkService.GetMute(devInfo.audEndptUID, out bool mute))
            {
                CheckBox_Mute.IsChecked = mute;
            }
        }

        public void RefreshPanelSession()
        {
            List_Sessions.ItemsSource = _sdkService.GetAudioSessions(devInfo.audEndptUID);
        }

        /// <summary>
        /// Refreshes the switch of the property. Called from worker threads.
        /// </summary>
        public void RefreshPanelEffect(string prop)
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so the switches
            // are only touched there.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ForEachEffectSwitch(effectSwitch =>
                {
                    // Every switch whose property name matches is refreshed, not only the first.
                    if (effectSwitch.PropertyName() == prop)
                        effectSwitch.RefreshEffect();
                });
            }));
        }

        public void RefreshLang()
        {
            ForEachEffectSwitch(effectSwitch => effectSwitch.RefeshLang());
        }

        private void Slider_Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The IsLoaded check also drops changes made before the control is loaded, such as the
            // slider taking its initial value.
            if (_isRefreshingVolume || !IsLoaded) return;
            // The slider value is truncated, so 42.9 is sent as 42.
            _sdkService.SetVolume(devInfo.audEndptUID, (int)e.NewValue);
        }

        private void CheckBox_Mute_Click(object sender, RoutedEventArgs e)
        {
            // A null check state counts as not muted.
            _sdkService.SetMute(devInfo.audEndptUID, CheckBox_Mute.IsChecked == true);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging works only when the console sits directly on a Canvas.
            if (!(Parent is Canvas canvas)) return;
            _dragPoint = e.GetPosition(canvas);
            // Capturing the mouse keeps move and up events coming to the header even when the
            // pointer leaves it.
            Panel_Header.CaptureMouse();
            MW.OnEndpointConsoleMoved();
            // Keeps the main window from starting its own drag.
            e.Handled = true;
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragPoint == null || !(Parent is Canvas canvas)) return;
            Point point = e.GetPosition(canvas);
            // The delta is measured from the previous move, not from the press: a move from X 100
            // to 112 shifts the console 12 to the right, and 112 becomes the new reference.
            double delta = point.X - _dragPoint.Value.X;
            _dragPoint = point;
            Canvas.SetLeft(this, Canvas.GetLeft(this) + delta);
            MW.OnEndpointConsoleOrderdChanged(this, delta);
        }

        private void Header_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragPoint == null) return;
            _dragPoint = null;
            Panel_Header.ReleaseMouseCapture();
            // After release the main window is asked to align the consoles.
            MW.AlignConsole();
        }
    }
}

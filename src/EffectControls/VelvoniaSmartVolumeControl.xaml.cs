/*
 * Binds one audio device's adaptive volume settings (an on/off flag, a level and a mode) to a
 * toggle, a slider and two radio buttons through the shared VelvoniaSdkService. Loaded reads each
 * property back into the controls, and user changes write single integers back. _isInitializing is
 * raised around construction and around each refresh so the slider and mode handlers don't echo
 * values the code itself just set.
 */
using OpenTK;
using System;
using System.Collections.Generic;
using ElmeZa.UI.Driver;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ElmeZa.UI.EffectControls
{
    /// <summary>
    /// VelvoniaSmartVolumeControl.xaml 的互動邏輯
    /// </summary>
    public partial class VelvoniaSmartVolumeControl : UserControl, IUsrCtrlProperty
    {
        public List<string> propertyNames { get; set; } = new List<string>();

        private readonly Guid _audioUid;
        private readonly VelvoniaSdkService _sdkService;

        /// <summary>
        /// Starts true so that ValueChanged or Checked events raised while InitializeComponent
        /// builds the controls are ignored rather than written to the device.
        /// </summary>
        private bool _isInitializing = true;

        private const string propertyName_SmartVolume_Enable = "Enable_ADAPTIVEVOLUME_GFX";
        private const string propertyName_SmartVolume_Level = "ADAPTIVEVOLUME_LEVEL";
        private const string propertyName_SmartVolume_Mode = "ADAPTIVEVOLUME_MODE";

        private const int defaultLevel = 70;

        public VelvoniaSmartVolumeControl(Guid audioUid)
        {
            _audioUid = audioUid;
            _sdkService = DriverInstance.getInstance().VelvoniaSdkService;

            InitializeComponent();
            InitPropertyNames();
            _isInitializing = false;
        }

        private void VelvoniaSmartVolumeControl_Loaded(object sender, RoutedEventArgs e)
        {
            _isInitializing = true;
            RefreshAllControls();
            _isInitializing = false;
        }
        public void RefreshAllControls()
        {
            int result = 0;
            // A property the SDK fails to read leaves its control as it was.
            if (_sdkService.GetProperty(_audioUid, propertyName_SmartVolume_Enable,  out  result))
            {
                Btn_Enable.IsChecked = result == 1;
            }
            int level = 0;
            if(_sdkService.GetProperty(_audioUid, propertyName_SmartVolume_Level, out level)){
                Slider_Level.Value = level;
            }
            int mode=0;
            if(_sdkService.GetProperty(_audioUid,propertyName_SmartVolume_Mode, out mode))
            {
                // Mode 0 selects Music and 1 selects Speech; any other value leaves both radio
                // buttons as they are.
                if(mode==0)
                    RadioButton_Music_Mode.IsChecked = true;
                else if(mode==1)
                    RadioButton_Speech_Mode.IsChecked = true;
            }
        }

        public void InitPropertyNames()
        {
            propertyNames.Add(propertyName_SmartVolume_Enable);
            propertyNames.Add(propertyName_SmartVolume_Level);
            propertyNames.Add(propertyName_SmartVolume_Mode);
        }

        private void Btn_Enable_Click(object sender, RoutedEventArgs e)
        {
            int enable = Btn_Enable.IsChecked == true ? 1 : 0;
            _sdkService.SetProperty(_audioUid, propertyName_SmartVolume_Enable, enable);
        }

        private void Slider_Level_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing)
                return;
            // The slider's double is truncated, so 70.9 is sent as 70.
            int level = (int)e.NewValue;
            _sdkService.SetProperty(_audioUid, propertyName_SmartVolume_Level, level);
        }

        private void Btn_Reset_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Setting the slider raises ValueChanged, which sends 70 to the device when the
                // value actually changes and no refresh is running.
                Slider_Level.Value = defaultLevel;
            }));
        }

        private void RadioButton_Mode_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            // The radio button's Tag carries the mode number, matching the 0/1 mapping that
            // RefreshAllControls reads back.
            int mode = Convert.ToInt32((sender as RadioButton).Tag);
            _sdkService.SetProperty(_audioUid, propertyName_SmartVolume_Mode, mode);
        }
    }
}

/*
 * Exposes one on/off property of an audio device as a toggle: Loaded reads the flag through
 * VelvoniaSdkService and sets the button, and each click writes 1 or 0 back.
 */
using System;
using System.Collections.Generic;
using ElmeZa.UI.Driver;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ElmeZa.UI.EffectControls
{
    /// <summary>
    /// VelvoniaSurroundMaxControl.xaml 的互動邏輯
    /// </summary>
    public partial class VelvoniaSurroundMaxControl : UserControl, IUsrCtrlProperty
    {
        /// <summary>
        /// Holds the single property name this control handles, filled by InitPropertyNames during
        /// construction.
        /// </summary>
        public List<string> propertyNames { get; set; } = new List<string>();

        private readonly Guid _audioUid;
        private readonly VelvoniaSdkService _sdkService;

        private const string propertyName_XSM_Enable = "Enable_Channel_COPY_LFX";
        public VelvoniaSurroundMaxControl(Guid audioUid)
        {
            _audioUid = audioUid;
            _sdkService = DriverInstance.getInstance().VelvoniaSdkService;

            InitializeComponent();
            InitPropertyNames();
        }

        private void VelvoniaSurroundMaxControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshAllControls();
        }

        public void RefreshAllControls()
        {
            int result = 0;
            // If the read fails the button keeps its current state; any value other than 1 shows
            // as off.
            if (_sdkService.GetProperty(_audioUid,propertyName_XSM_Enable, out result))
            {
                Btn_Enable.IsChecked = result == 1;
            }
        }

        public void InitPropertyNames()
        {
            propertyNames.Add(propertyName_XSM_Enable);
        }

        private void Btn_Enable_Click(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as off and sends 0.
            int enable = Btn_Enable.IsChecked == true ? 1 : 0;
            _sdkService.SetProperty(_audioUid,propertyName_XSM_Enable, enable);
        }
    }
}

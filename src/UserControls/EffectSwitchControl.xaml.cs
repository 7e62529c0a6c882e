/*
 * Shows an on/off switch for one audio effect on one endpoint, in one of three modes chosen by
 * EffectType: a regular effect read and written as an integer SDK property, Magic Voice II, or the
 * recording effect. The last two are driven through their handlers and their INI settings. The
 * host must set AudioEndpointUID, dataFlow, licenseCategoryObj and EffectType before the control
 * loads, because the Loaded handler uses them to resolve the property key and create the handler.
 * Loading then fills in the localized label, the tooltip and the checkbox state, and each click
 * writes the new state back.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Cmedia.XearSDK;

using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.JackConfig;
using ElmeZa.UI.EffectControls.MagicVoice2;
using ElmeZa.UI.EffectControls.RecordingEffect;
using ElmeZa.UI.Helpers;
using Microsoft.Win32;

namespace ElmeZa.UI.UserControls
{
    /// <summary>
    /// EffectSwitchControl.xaml 的交互逻辑
    /// </summary>
    public partial class EffectSwitchControl : UserControl
    {
        private readonly XearSdkService sdkService;
        private string propertyKeyName;
        const string EffectPrefix = "Effect_ShortName_";

        public Guid AudioEndpointUID { get; set; }
        public CmLicenseCategory licenseCategoryObj { get; set; }
        public CmDataFlow dataFlow { get; set; }
        public EffectSwitchType EffectType { get; set; }

        /// <summary>
        /// Returns the key resolved on load; it stays null before loading and in recording-effect
        /// mode.
        /// </summary>
        public string PropertyName() { return propertyKeyName; }

        // Special effects
        private MagicVoice2Handler magicVoice2Handler;
        /// <summary>
        /// INI helpers shared through the driver instance; they supply the last target or mode to
        /// restore when an effect is switched back on.
        /// </summary>
        private IniFileHelper iniMagicVoice2;
        private RecordingEffectHandler recordingEffectHandler;
        private IniFileHelper iniRecordingEffect;

        public EffectSwitchControl()
        {
            InitializeComponent();
            sdkService = DriverInstance.getInstance().XearSdkService;
        }

        private void EffectSwitchControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (EffectType == EffectSwitchType.Regular)
            {
                // Regular and Magic Voice II modes resolve the SDK property key; recording-effect
                // mode leaves propertyKeyName unset.
                DriverInstance.getInstance().GetPropertyKeyName(dataFlow, licenseCategoryObj, ref propertyKeyName);
            }
            else if (EffectType == EffectSwitchType.MagicVoice2)
            {
                magicVoice2Handler = new MagicVoice2Handler(this.AudioEndpointUID);
                iniMagicVoice2 = DriverInstance.getInstance().iniMagicVoice2;
                DriverInstance.getInstance().GetPropertyKeyName(dataFlow, licenseCategoryObj, ref propertyKeyName);
            }
            else if (EffectType == EffectSwitchType.RecordingEffect)
            {
                recordingEffectHandler = new RecordingEffectHandler(this.AudioEndpointUID);
                iniRecordingEffect = DriverInstance.getInstance().iniRecordingEffect;
            }
            
            // Both refreshes read the fields set above, so they must run after them.
            RefeshLang();
            RefreshEffect();
        }

        public void RefeshLang()
        {
            string effectName = "";
            string effectToolTip = "";
            if (EffectType == EffectSwitchType.Regular)
            {
                // The key is the prefix plus the enum name without its first four characters; e.g.
                // CLC_Equalizer10Bands gives Effect_ShortName_Equalizer10Bands. A missing resource
                // falls back to fixed text.
                var shortNameKey = $"{EffectPrefix}{licenseCategoryObj.ToString().Substring(4)}";
                effectName = this.TryFindResource(shortNameKey)?.ToString() ?? "DefaultEffect";

                // The 10-band equalizer on a capture endpoint uses a microphone-specific tooltip;
                // every other regular effect uses ToolTip_ plus the full enum name.
                if (licenseCategoryObj == CmLicenseCategory.CLC_Equalizer10Bands && dataFlow == CmDataFlow.CDF_Capture)
                {
                    effectToolTip = this.TryFindResource("ToolTip_CLC_Equalizer10Bands_Mic")?.ToString() ?? "Mic_EQ";
                }
                else
                {
                    var toolTipKey = string.Format("ToolTip_{0}", licenseCategoryObj.ToString());
                    effectToolTip = this.TryFindResource(toolTipKey)?.ToString() ?? "DefaultEffect";
                }
            }
            else if (EffectType == EffectSwitchType.MagicVoice2)
            {
                effectName = this.TryFindResource("Effect_ShortName_MagicVoiceII")?.ToString() ?? "MV II";
                effectToolTip = this.TryFindResource("ToolTip_CLC_AIMagicVoice")?.ToString() ?? "Magic Voice II";
            }
            else if (EffectType == EffectSwitchType.RecordingEffect)
            {
                effectName = this.TryFindResource("Effect_ShortName_REC_Effect")?.ToString() ?? "REC Effect";
                effectToolTip = this.TryFindResource("ToolTip_CLC_REC_Effect")?.ToString() ?? "Recording Effect";
            }

            // The labels are set through the dispatcher, so this method can be called off the UI
            // thread.
            this.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    this.Label_EffectName.Content = effectName;
                    this.CheckBox_EffectSwitch.ToolTip = effectToolTip;
                })
           );
        }

        public void RefreshEffect()
        {
            bool isChecked = false;

            if (EffectType == EffectSwitchType.Regular)
            {
                // If the SDK read fails, the switch shows off; only a value of exactly 1 counts as
                // on.
                if (this.sdkService.GetProperty(AudioEndpointUID, propertyKeyName, out int value))
                {
                    isChecked = value == 1;
                }
            }
            else if (EffectType == EffectSwitchType.MagicVoice2)
            {
                // A handler that is still null, as before loading, shows the switch as off.
                isChecked = magicVoice2Handler?.IsEnabled() ?? false;
            }
            else if (EffectType == EffectSwitchType.RecordingEffect)
            {
                isChecked = recordingEffectHandler?.IsEnabled() ?? false;
            }

            this.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    this.CheckBox_EffectSwitch.IsChecked = isChecked;
                })
           );
        }

        private void EffectSwitch_Click(object sender, RoutedEventArgs e)
        {
            // By the time Click fires, the checkbox has already toggled, so this is the new state.
            var isChecked = this.CheckBox_EffectSwitch.IsChecked.Value;

            if (EffectType == EffectSwitchType.Regular)
            {
                int value = isChecked ? 1 : 0;
                // The HID status is updated only after the SDK accepts the value.
                if (this.sdkService.SetProperty(AudioEndpointUID, propertyKeyName, value))
                {
                    DriverInstance.getInstance().SetHIDStatusByAudioUid(AudioEndpointUID, propertyKeyName, (byte)value);
                }
            }
            else if (EffectType == EffectSwitchType.MagicVoice2)
            {
                if (isChecked)
                {
                    // MagicVoice ini
                    string mvLastTarget = iniMagicVoice2.ReadString("LastTarget", "", iniMagicVoice2.ReadString("ProfileName", "Settings", null));

                    // Each known name sets that target before enabling; an empty or unknown name
                    // enables the effect with whatever target the handler already has.
                    switch (mvLastTarget)
                    {
                        case "ManAi":
                            this.magicVoice2Handler.SetTarget(MagicVoice2Target.ManAi);
                            this.magicVoice2Handler.SetEnable(true);
                            break;
                        case "WomanAi":
                            this.magicVoice2Handler.SetTarget(MagicVoice2Target.WomanAi);
                            this.magicVoice2Handler.SetEnable(true);
                            break;
                        case "Cartoon":
                            this.magicVoice2Handler.SetTarget(MagicVoice2Target.Cartoon);
                            this.magicVoice2Handler.SetEnable(true);
                            break;
                        case "Monster":
                            this.magicVoice2Handler.SetTarget(MagicVoice2Target.Monster);
                            this.magicVoice2Handler.SetEnable(true);
                            break;
                        case "Man":
                            this.magicVoice2Handler.SetTarget(MagicVoice2Target.Man);
                            this.magicVoice2Handler.SetEnable(true);
                            break;
                        case "Woman":
                            this.magicVoice2Handler.SetTarget(MagicVoice2Target.Woman);
                            this.magicVoice2Handler.SetEnable(true);
                            break;
                        default:
                            this.magicVoice2Handler.SetEnable(true);
                            break;
                    }
                }
                else
                {
                    this.magicVoice2Handler.SetEnable(false);
                }
            }
            else if (EffectType == EffectSwitchType.RecordingEffect)
            {
                if (isChecked)
                {
                    // The recording effect has no separate enable call: setting a mode turns it on
                    // and None turns it off. An empty or unknown LastMode falls back to
                    // Compressor.
                    string lastMode = iniRecordingEffect.ReadString("LastMode", "", "Settings");
                    
                    if (lastMode == "Compressor")
                    {
                        this.recordingEffectHandler.SetMode(RecordingEffectMode.Compressor);
                    }
                    else if (lastMode == "LDR")
                    {
                        this.recordingEffectHandler.SetMode(RecordingEffectMode.LDR);
                    }
                    else if (lastMode == "AINR")
                    {
                        this.recordingEffectHandler.SetMode(RecordingEffectMode.AINR);
                    }
                    else
                    {
                        this.recordingEffectHandler.SetMode(RecordingEffectMode.Compressor);
                    }
                }
                else
                {
                    this.recordingEffectHandler.SetMode(RecordingEffectMode.None);
                }
            }
        }
    }
}

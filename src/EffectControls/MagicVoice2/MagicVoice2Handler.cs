/*
 * Reads and writes two SDK properties of one endpoint through the shared XearSdkService: an enable
 * flag and a voice target. The enum's declaration order gives the integer written as the target,
 * so ManAi is 0 and Woman is 5.
 */
using System;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.EffectControls.MagicVoice2
{
    public enum MagicVoice2Target
    {
        ManAi,
        WomanAi,
        Cartoon,
        Monster,
        Man,
        Woman
    }

    /// <summary>
    /// The AI Magic Voice effect of one capture endpoint.
    /// </summary>
    public class MagicVoice2Handler
    {
        private const string propertyName_Enable = "Enable_AIMAGICVOICE";
        private const string propertyName_Target = "AIMAGICVOICE_TARGET";

        private readonly Guid _audioUid;
        private readonly XearSdkService _sdkService;

        public MagicVoice2Handler(Guid audioUid)
        {
            _audioUid = audioUid;
            _sdkService = DriverInstance.getInstance().XearSdkService;
        }

        public bool IsEnabled()
        {
            // A failed read counts as disabled; only the value 1 means enabled.
            return _sdkService.GetProperty(_audioUid, propertyName_Enable, out int value) && value == 1;
        }

        public bool SetEnable(bool enable)
        {
            return _sdkService.SetProperty(_audioUid, propertyName_Enable, enable ? 1 : 0);
        }

        public bool SetTarget(MagicVoice2Target target)
        {
            // Writes the enum's position, for example Cartoon as 2, so reordering the enum changes
            // what is sent.
            return _sdkService.SetProperty(_audioUid, propertyName_Target, (int)target);
        }
    }
}

/*
 * Controls one SDK mode property of an endpoint. The enum's order gives the integers written, with
 * None as 0 and AINR as 3.
 */
using System;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.EffectControls.RecordingEffect
{
    public enum RecordingEffectMode
    {
        None,
        Compressor,
        LDR,
        AINR
    }

    /// <summary>
    /// The recording effect of one capture endpoint: off is mode None.
    /// </summary>
    public class RecordingEffectHandler
    {
        private const string propertyName_Mode = "REC_EFFECT_MODE";

        private readonly Guid _audioUid;
        private readonly XearSdkService _sdkService;

        public RecordingEffectHandler(Guid audioUid)
        {
            _audioUid = audioUid;
            _sdkService = DriverInstance.getInstance().XearSdkService;
        }

        public bool IsEnabled()
        {
            // Any mode read other than 0 counts as enabled; a failed read counts as disabled.
            return _sdkService.GetProperty(_audioUid, propertyName_Mode, out int mode) && mode != (int)RecordingEffectMode.None;
        }

        public bool SetMode(RecordingEffectMode mode)
        {
            // Writing None is how the effect is turned off.
            return _sdkService.SetProperty(_audioUid, propertyName_Mode, (int)mode);
        }
    }
}

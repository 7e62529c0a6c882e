using System;

using Cmedia.XearSDK;

namespace ElmeZa.UI.Driver
{
    /// <summary>
    /// What the effect panels call: the SDK's properties and test playback.
    /// </summary>
    public class VelvoniaSdkService
    {
        private readonly XearSdkService _xearSdkService;

        public VelvoniaSdkService(XearSdkService xearSdkService)
        {
            _xearSdkService = xearSdkService;
        }

        public bool GetProperty(Guid audioUid, string propertyName, out int value)
        {
            return _xearSdkService.GetProperty(audioUid, propertyName, out value);
        }

        public bool SetProperty(Guid audioUid, string propertyName, int value)
        {
            return _xearSdkService.SetProperty(audioUid, propertyName, value);
        }

        /// <summary>
        /// Plays a WAV file on the channels of channelMask. The SDK raises CCT_PlaybackEnded when it
        /// ends.
        /// </summary>
        public bool PlayAudio(Guid audioUid, string file, uint channelMask, bool loop)
        {
            return CmXearApi.PlayAudio(audioUid, file, channelMask, loop);
        }

        public bool StopAudio(Guid audioUid)
        {
            return CmXearApi.StopAudio(audioUid);
        }
    }
}

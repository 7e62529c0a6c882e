using System;

using Cmedia.XearSDK;

namespace ElmeZa.UI.Driver.JackConfig
{
    /// <summary>
    /// The on/off property of each effect category. The order is the HID status bit order.
    /// </summary>
    public static class JackPropertyTable
    {
        private static readonly (CmLicenseCategory category, string key, string captureKey)[] entries =
        {
            (CmLicenseCategory.CLC_SpeakerShifter, "Enable_SPEAKERSHIFTER_LFX", null),
            (CmLicenseCategory.CLC_Equalizer10Bands, "Enable_EQ10_GFX", "Enable_MIC_EQ10_GFX"),
            (CmLicenseCategory.CLC_SmartVolume, "Enable_ADAPTIVEVOLUME_GFX", null),
            (CmLicenseCategory.CLC_SurroundMax, "Enable_Channel_COPY_LFX", null),
            (CmLicenseCategory.CLC_SurroundHeadphone, "Enable_CONLAB_HPSPK_LFX", null),
            (CmLicenseCategory.CLC_AIMagicVoice, "Enable_AIMAGICVOICE", null),
        };

        /// <summary>
        /// The property key of the category, or null when the category has none.
        /// </summary>
        public static string GetKey(CmDataFlow dataFlow, CmLicenseCategory category)
        {
            foreach (var entry in entries)
            {
                if (entry.category == category)
                {
                    return dataFlow == CmDataFlow.CDF_Capture && entry.captureKey != null ? entry.captureKey : entry.key;
                }
            }
            return null;
        }

        /// <summary>
        /// The HID status bit of the property, or -1 when it is not in the table.
        /// </summary>
        public static int GetBit(string propertyName)
        {
            return Array.FindIndex(entries, x => x.key == propertyName || x.captureKey == propertyName);
        }
    }
}

/*
 * Lists the three kinds of effect switch that a console can create.
 */
namespace ElmeZa.UI.Driver.JackConfig
{
    public enum EffectSwitchType
    {
        Regular,
        MagicVoice2,
        RecordingEffect
    }
}

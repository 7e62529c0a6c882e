using System.Collections.Generic;

namespace ElmeZa.UI.EffectControls
{
    /// <summary>
    /// An effect panel: the SDK properties it shows, refreshed when one of them changes.
    /// </summary>
    public interface IUsrCtrlProperty
    {
        List<string> propertyNames { get; set; }
        void RefreshAllControls();
        void InitPropertyNames();
    }
}

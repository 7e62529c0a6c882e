/*
 * Wraps one effect control in a grid that is 30 units larger in each dimension, and refreshes the
 * effect controls it holds on request. The refresh is queued on the dispatcher, so it can be
 * requested from any thread and runs after the call returns.
 */
using System.Windows;
using System.Windows.Controls;

using ElmeZa.UI.EffectControls;

namespace ElmeZa.UI.UserControls
{
    /// <summary>
    /// EffectContainerControl.xaml 的交互逻辑
    /// </summary>
    public partial class EffectContainerControl : UserControl
    {
        public EffectContainerControl(UserControl effectControl)
        {
            InitializeComponent();

            // The size comes from the effect control's Width and Height at construction; e.g. 400
            // by 200 gives a 430 by 230 container.
            this.Width = effectControl.Width + 30;
            this.Height = effectControl.Height + 30;

            this.Grid_Content.Children.Add(effectControl);
        }

        public void RefreshEffectPanel(string propName = null)
        {
            this.Dispatcher.BeginInvoke(
            new System.Action(() =>
            {
                // Refresh all EffectControls
                if (propName == null)
                {
                    foreach (UIElement item in this.Grid_Content.Children)
                    {
                        if (item is IUsrCtrlProperty effectCtrl)
                        {
                            effectCtrl.RefreshAllControls();
                        }
                    }
                }
                // Refresh specific EffectControl
                else
                {
                    // With a name, only the first child whose propertyNames contains it is
                    // refreshed, and the loop stops there; without a name, every IUsrCtrlProperty
                    // child is refreshed.
                    foreach (UIElement item in this.Grid_Content.Children)
                    {
                        if (item is IUsrCtrlProperty effectCtrl)
                        {
                            if (effectCtrl.propertyNames.Contains(propName))
                            {
                                effectCtrl.RefreshAllControls();
                                break;
                            }
                        }
                    }
                }
            })
            );
        }
    }
}

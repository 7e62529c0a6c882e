/*
 * Displays tooltip text through a TooltipText dependency property, so the text can come from a
 * binding or style and changes reach the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ElmeZa.UI.UserControls
{
    /// <summary>
    /// EffectTooltip.xaml 的交互逻辑
    /// </summary>
    public partial class EffectTooltip : UserControl
    {
        public string TooltipText
        {
            get { return (string)GetValue(TooltipTextProperty); }
            set { SetValue(TooltipTextProperty, value); }
        }
        /// <summary>
        /// The default is an empty string, so an unset tooltip reads as empty rather than null.
        /// </summary>
        public static readonly DependencyProperty TooltipTextProperty =
            DependencyProperty.Register(nameof(TooltipText), typeof(string), typeof(EffectTooltip), new PropertyMetadata(string.Empty));

        public EffectTooltip()
        {
            InitializeComponent();
        }
    }
}

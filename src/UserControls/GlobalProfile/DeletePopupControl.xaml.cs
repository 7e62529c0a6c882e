/*
 * Asks the user to confirm a deletion and reports the answer through Confirmed: true for OK, false
 * for Cancel. Closing the popup is up to the subscriber.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ElmeZa.UI.UserControls.GlobalProfile
{
    /// <summary>
    /// DeletePopupControl.xaml 的交互逻辑
    /// </summary>
    public partial class DeletePopupControl : UserControl
    {
        public event EventHandler<bool> Confirmed;
        public DeletePopupControl()
        {
            InitializeComponent();
        }

        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            Confirmed?.Invoke(this, true);
        }

        private void Button_Cancel_Click(object sender, RoutedEventArgs e)
        {
            Confirmed?.Invoke(this, false);
        }
    }
}

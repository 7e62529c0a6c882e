/*
 * Runs a three-step overlay guide over the main window. Each left click on the rectangle advances
 * a step counter, swaps the background image and shows that step's message, and after the last
 * step the control raises RequestRemoval so the host can take the overlay away. Loading turns off
 * the main window's auto-sizing, and the checkbox saves whether the guide is disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI.UserControls
{
    /// <summary>
    /// MainGuideControl.xaml 的交互逻辑
    /// </summary>
    public partial class MainGuideControl : UserControl
    {
        private int stepPhase;
        private const int stepPhaseMin = 1;
        private const int stepPhaseMax = 3;

        public event EventHandler RequestRemoval;


        private MainWindow MW => (MainWindow)Application.Current.MainWindow;

        public MainGuideControl()
        {
            InitializeComponent();
            // Step 1's appearance is whatever the XAML shows, because the click handler sets
            // images only for steps 2 and 3.
            this.stepPhase = MainGuideControl.stepPhaseMin;
        }

        private void MainGuideControl_Loaded(object sender, RoutedEventArgs e)
        {
            MW.AutoSize(false);
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The counter goes 1, 2, 3, 4; at 4 all messages are hidden and RequestRemoval fires.
            // The counter is never reset, so each later click raises it again.
            stepPhase += 1;

            // Hiding every message first leaves only the new step's message visible.
            HideAllMsg();

            switch (stepPhase)
            {
                case 2:
                    this.Img_Main_Guide_Bg.Source = (ImageSource)TryFindResource("Img_Guide_02");
                    this.Img_Main_Guide_Msg04.Visibility = Visibility.Visible;
                    break;

                case 3:
                    this.Img_Main_Guide_Bg.Source = (ImageSource)TryFindResource("Img_Guide_03");
                    this.Img_Main_Guide_Msg05.Visibility = Visibility.Visible;
                    break;
            }

            if (stepPhase > stepPhaseMax)
            {
                RequestRemoval?.Invoke(this, EventArgs.Empty);
            }
        }

        private void HideAllMsg()
        {
            this.Img_Main_Guide_Msg01.Visibility = Visibility.Hidden;
            this.Img_Main_Guide_Msg02.Visibility = Visibility.Hidden;
            this.Img_Main_Guide_Msg03.Visibility = Visibility.Hidden;
            this.Img_Main_Guide_Msg04.Visibility = Visibility.Hidden;
            this.Img_Main_Guide_Msg05.Visibility = Visibility.Hidden;
        }

        private void CheckBox_DisableGuide_Click(object sender, RoutedEventArgs e)
        {
            var isChecked = this.CheckBox_DisableGuide.IsChecked.Value;
            DriverInstance.getInstance().SaveIsDisableMainGuide(isChecked);
        }
    }
}

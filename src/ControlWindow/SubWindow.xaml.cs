using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ElmeZa.UI.UserControls;

namespace ElmeZa.UI.ControlWindow
{
    /// <summary>
    /// SubWindow.xaml 的互動邏輯
    /// </summary>
    public partial class SubWindow : Window
    {
        private readonly UserControl _content;
        private readonly bool _needToClose;

        private MainWindow MW => (MainWindow)Application.Current.MainWindow;

        /// <summary>
        /// The window takes its content's size, so its owner can place it before it is shown.
        /// </summary>
        public SubWindow(UserControl content, bool needToClose)
        {
            InitializeComponent();
            _content = content;
            _needToClose = needToClose;
            Content_Host.Content = content;

            var root = (FrameworkElement)this.Content;
            root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Width = root.DesiredSize.Width;
            Height = root.DesiredSize.Height;

            RefreshLang();
        }

        /// <summary>
        /// Whether a device change must close this window.
        /// </summary>
        public bool IsNeedToClosed()
        {
            return _needToClose;
        }

        public void RefreshLang()
        {
            Text_Title.Text = TryFindResource($"Title_{_content.GetType().Name}")?.ToString() ?? "";
        }

        private void SubWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // An effect panel follows the SDK's effect events while it is open.
            if (_content is EffectContainerControl effectContainer)
            {
                MW.RegisterEventRefresh(() => effectContainer.RefreshEffectPanel());
                MW.RegisterEventRefreshEffect(prop => effectContainer.RefreshEffectPanel(prop));
            }
        }

        private void SubWindow_Closed(object sender, EventArgs e)
        {
            if (_content is EffectContainerControl)
            {
                MW.UnregisterEventRefresh();
                MW.UnregisterEventRefreshEffect();
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

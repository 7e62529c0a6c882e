/*
 * Shows one auto-switch entry built from a template: it loads the entry's icon when the control
 * loads, opens a modal settings window for the entry, and deletes it through the driver. Both the
 * settings path and the delete path raise RefreshPanel afterwards, so a listener can rebuild the
 * list. The template is held for the control's lifetime and passed as-is to the driver and to the
 * settings control.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using ElmeZa.UI.ControlWindow;
using ElmeZa.UI.ControlWindow.Content.AutoSwitch;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.Profiles;

namespace ElmeZa.UI.UserControls
{
    /// <summary>
    /// AutoSwitchItemControl.xaml 的交互逻辑
    /// </summary>
    public partial class AutoSwitchItemControl : UserControl
    {
        readonly private AutoSwitchTemplate _template;
        public event EventHandler RefreshPanel;

        public string widgetName { get; set; }
        public string bindingProfileName { get; set; }

        public AutoSwitchItemControl(AutoSwitchTemplate template)
        {
            InitializeComponent();
            // Binding to itself lets the XAML read widgetName and bindingProfileName, which are
            // copied once from the template here.
            this.DataContext = this;

            this._template = template;
            this.widgetName = template.widgetName;
            this.bindingProfileName = template.bindingProfileName;
        }

        private void AutoSwitchItemControl_Loaded(object sender, RoutedEventArgs e)
        {
            // load icon
            string iconPath = DriverInstance.getInstance().LoadAutoSwitchIcon(this._template.icon);
            // If no file exists at the returned path, the Image keeps whatever source the XAML
            // gives it.
            if (File.Exists(iconPath))
            {
                var iconFile = new BitmapImage();
                iconFile.BeginInit();
                // OnLoad reads the whole file during EndInit, and IgnoreImageCache bypasses WPF's
                // image cache, so the file is not held open and a changed icon at the same path is
                // read again; Freeze then makes the bitmap read-only and usable from other
                // threads.
                iconFile.CacheOption = BitmapCacheOption.OnLoad;
                iconFile.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                iconFile.UriSource = new System.Uri(iconPath, System.UriKind.Absolute);
                iconFile.EndInit();
                iconFile.Freeze();

                Image_AppIcon.Source = iconFile;
            }
        }

        private void Button_AutoSwitchSetting_Click(object sender, RoutedEventArgs e)
        {
            Window prntWin = Window.GetWindow(this);
            SubWindow subWindow = new SubWindow(new AutoSwitchSettingControl(this._template, false), false);
            double mainWindowWidth = Application.Current.MainWindow.Width;
            double mainWindowHeight = Application.Current.MainWindow.Height;

            // Centers the dialog over the main window rather than over prntWin; e.g. a main window
            // 800 wide and a dialog 400 wide give an X offset of 200 from the main window's left
            // edge.
            double offsetPosX = (mainWindowWidth - subWindow.Width) / 2;
            double offsetPosY = (mainWindowHeight - subWindow.Height) / 2;
            subWindow.Left = Application.Current.MainWindow.Left + offsetPosX;
            subWindow.Top = Application.Current.MainWindow.Top + offsetPosY;

            subWindow.Owner = prntWin;
            // ShowDialog blocks until the dialog closes, so reactivating the parent and
            // RefreshPanel run only after the settings are done.
            subWindow.ShowDialog();
            subWindow = null;

            prntWin.Activate();
            prntWin.Focus();

            RefreshPanel?.Invoke(this, EventArgs.Empty);
        }

        private void Button_Delete_Click(object sender, RoutedEventArgs e)
        {
            DriverInstance.getInstance().DeleteAutoSwitchConfig(this._template);
            RefreshPanel?.Invoke(this, EventArgs.Empty);
        }
    }
}

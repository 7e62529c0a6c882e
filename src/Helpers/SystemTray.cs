/*
 * Wraps a WinForms NotifyIcon that has a two-item menu, and turns a double-click, Open and Exit
 * into two events for the owner to handle. The owner shows or hides the icon with ShowTray.
 * Dispose hides the icon, then releases the menu and the icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElmeZa.UI.Helpers
{
    /// <summary>
    /// The tray icon: double-click or Open restores the window, Exit closes the program.
    /// </summary>
    public class SystemTray : IDisposable
    {
        private readonly NotifyIcon _notifyIcon;

        public event Action ResumeWindowRequested;
        public event Action CloseWindowRequested;

        public SystemTray()
        {
            var menu = new ContextMenuStrip();
            // With no subscriber, ?.Invoke makes a click do nothing.
            menu.Items.Add("Open", null, (s, e) => ResumeWindowRequested?.Invoke());
            menu.Items.Add("Exit", null, (s, e) => CloseWindowRequested?.Invoke());

            // The tooltip takes the main window's title if a main window exists when the tray is
            // built; otherwise it uses the fallback text.
            _notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = System.Windows.Application.Current.MainWindow?.Title ?? "ElmeZa",
                ContextMenuStrip = menu
            };
            _notifyIcon.DoubleClick += (s, e) => ResumeWindowRequested?.Invoke();
        }

        public void ShowTray(bool show)
        {
            _notifyIcon.Visible = show;
        }

        public void Dispose()
        {
            _notifyIcon.Visible = false;
            _notifyIcon.ContextMenuStrip?.Dispose();
            _notifyIcon.Dispose();
        }
    }
}

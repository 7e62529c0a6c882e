/*
 * Registers each hot key from the driver's list with Windows against a window handle, then hooks
 * that window's messages to catch WM_HOTKEY. Each key's id is 0x4000 plus its list index, so the
 * hook maps an id back to its list entry and passes that entry's profile to the driver.
 * UnregisterHotKey reuses the list and ids stored by RegisterHotKey, so it needs RegisterHotKey to
 * have run first and needs the same handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.Profiles;

namespace ElmeZa.UI.Helpers.Keyboard
{
    /// <summary>
    /// Registers the hot keys that LoadHotKey read; a press applies that key's profile.
    /// </summary>
    public class RegisterHotKeyHelper
    {
        private const int WM_HOTKEY = 0x0312;
        private const int HotKeyIdBase = 0x4000;

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool NativeRegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool NativeUnregisterHotKey(IntPtr hWnd, int id);

        private List<HotKeySetting> _hotKeys = new List<HotKeySetting>();
        private HwndSource _source;

        public void RegisterHotKey(IntPtr hWnd)
        {
            _hotKeys = DriverInstance.getInstance().HotKeyList;
            for (int i = 0; i < _hotKeys.Count; i++)
            {
                // A key that fails to register, for example one another program already holds, is
                // only logged. Its index is still used, so the later keys keep their ids.
                if (!NativeRegisterHotKey(hWnd, HotKeyIdBase + i, _hotKeys[i].modifiers, _hotKeys[i].virtualKey))
                {
                    LogHelper.Warning($"Hot key {_hotKeys[i].modifiers:X}+{_hotKeys[i].virtualKey:X} for {_hotKeys[i].profileName} is taken");
                }
            }
            _source = HwndSource.FromHwnd(hWnd);
            _source?.AddHook(HotKeyHook);
        }

        public void UnregisterHotKey(IntPtr hWnd)
        {
            for (int i = 0; i < _hotKeys.Count; i++)
            {
                NativeUnregisterHotKey(hWnd, HotKeyIdBase + i);
            }
            _source?.RemoveHook(HotKeyHook);
        }

        private IntPtr HotKeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_HOTKEY) return IntPtr.Zero;
            // wParam carries the id given at registration, so id 0x4002 gives index 2.
            long index = wParam.ToInt64() - HotKeyIdBase;
            if (index >= 0 && index < _hotKeys.Count)
            {
                // Passes the entry's profile name to the driver, then refreshes the main window's
                // profile button.
                DriverInstance.getInstance().ProfileChanged(_hotKeys[(int)index].profileName);
                ((MainWindow)Application.Current.MainWindow).RefreshProfileButton();
                // Marks the message handled so that later hooks do not process it.
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}

/*
 * Turns native audio-SDK and HID callbacks into UI updates for the main window. The SDK calls
 * EventCallbackDispatcher on its own thread with this window's handle as user data. It converts
 * the native array and posts each event type to the dispatcher, which calls the handler held in
 * the matching FnPtr slot. Those handlers push work to the thread pool. Device, default-device and
 * profile changes pass through 500 ms debounce timers before consoles, icons or the profile button
 * are rebuilt. HID reports are parsed inline for status, recenter, battery, property and button
 * data, and the endpoint console list, canvas layout and saved order are kept in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Cmedia.CmHidra;
using Cmedia.XearSDK;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.DeviceInfo;
using ElmeZa.UI.Driver.Profiles;
using ElmeZa.UI.Driver.Settings;
using ElmeZa.UI.Helpers;
using ElmeZa.UI.Helpers.Keyboard;
using ElmeZa.UI.UserControls.EndpointControl;
using ElmeZa.UI.UserControls.EndpointControl.PropertyPanel;
using System.Windows.Threading;
using ElmeZa.UI.ControlWindow;
using System.IO;
using Newtonsoft.Json.Linq;

namespace ElmeZa.UI
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Window
        /// <summary>
        /// Raised from a thread-pool task in OnPlaybackEnded, so subscribers added through
        /// RegisterPlaybackEndedTriggered run off the UI thread and must marshal any UI work
        /// themselves.
        /// </summary>
        event EventHandler PlaybackEndedTriggered;
        #endregion

        #region 1. Call Back Functions

        #region 1.a. Callback Function Pointers

        #region Function Pointer Callback Kind
        /// <summary>
        /// Each delegate and field pair below holds one handler, not a list: Register replaces any
        /// earlier handler, Unregister drops it, and the dispatcher skips the call while the field
        /// is null.
        /// </summary>
        public delegate void FuncPtrDeviceState(Guid audEndptUID, CmDeviceState state);
        public void UnregisterEventDeviceState()
        {
            FnPtrDevState = null;
        }
        public void RegisterEventDeviceState(FuncPtrDeviceState fnPtr)
        {
            FnPtrDevState = fnPtr;
        }
        /// <summary>
        /// Read inside the dispatcher lambda at the moment it runs, not when the event is posted,
        /// so a handler cleared between posting and running is not called.
        /// </summary>
        FuncPtrDeviceState FnPtrDevState = null;

        public delegate void FuncPtrDefaultDevice(Guid audEndptUID);
        public void UnregisterEventDefaultDevice()
        {
            FnPtrDefaultDev = null;
        }
        public void RegisterEventDefaultDevice(FuncPtrDefaultDevice fnPtr)
        {
            FnPtrDefaultDev = fnPtr;
        }
        FuncPtrDefaultDevice FnPtrDefaultDev = null;

        public delegate void FuncPtrDefaultFormat(Guid audEndptUID);
        public void UnregisterEventDefaultFormat()
        {
            FnPtrDefaultFmt = null;
        }
        public void RegisterEventDefaultFormat(FuncPtrDefaultFormat fnPtr)
        {
            FnPtrDefaultFmt = fnPtr;
        }
        FuncPtrDefaultFormat FnPtrDefaultFmt = null;

        public delegate void FuncPtrDeviceVolume(Guid audEndptUID);
        public void UnregisterEventDeviceVolume()
        {
            FnPtrDevVol = null;
        }
        public void RegisterEventDeviceVolume(FuncPtrDeviceVolume fnPtr)
        {
            FnPtrDevVol = fnPtr;
        }
        FuncPtrDeviceVolume FnPtrDevVol = null;

        /// <summary>
        /// prop is element 0 of the string array that arrives with CCT_EffectValue.
        /// </summary>
        public delegate void FuncPtrEffectValue(Guid audEndptUID, string prop);
        public void UnregisterEventEffectValue()
        {
            FnPtrEffectVal = null;
        }
        public void RegisterEventEffectValue(FuncPtrEffectValue fnPtr)
        {
            FnPtrEffectVal = fnPtr;
        }
        FuncPtrEffectValue FnPtrEffectVal = null;

        public delegate void FuncPtrAudioSession(Guid audEndptUID);
        public void UnregisterEventAudioSession()
        {
            FnPtrAudSes = null;
        }
        public void RegisterEventAudioSession(FuncPtrAudioSession fnPtr)
        {
            FnPtrAudSes = fnPtr;
        }
        FuncPtrAudioSession FnPtrAudSes = null;

        /// <summary>
        /// info is element 0 of the ProcessInfo array that arrives with CCT_Foreground.
        /// </summary>
        public delegate void FuncPtrForegroundProcessInfo(ProcessInfo info);
        public void DeregisterEventForegroundProcessInfo()
        {
            FnPtrForegndInfo = null;
        }
        public void RegisterEventForegroundProcessInfo(FuncPtrForegroundProcessInfo fnPtr)
        {
            FnPtrForegndInfo = fnPtr;
        }
        FuncPtrForegroundProcessInfo FnPtrForegndInfo = null;

        public delegate void FuncPtrPlaybackEnded(Guid audEndptUID);
        public void DeregisterEventPlaybackEnded()
        {
            FnPtrPlaybackEnded = null;
        }
        public void RegisterEventPlaybackEnded(FuncPtrPlaybackEnded fnPtr)
        {
            FnPtrPlaybackEnded = fnPtr;
        }
        FuncPtrPlaybackEnded FnPtrPlaybackEnded = null;


        #endregion
        #endregion

        #region 1.b. Xear-SDK Callback Function

        /// <summary>
        /// Set once in the constructor and held for the window's lifetime. A delegate handed to
        /// native code must stay referenced from managed code for as long as native code may call
        /// it, and this field does that.
        /// </summary>
        private readonly CmFuncPtrCallback EventCallbackFuncPtr;

        /// <summary>
        /// Effect properties whose change events are dropped at the top of OnEffectValueChanged,
        /// before logging, debouncing or refreshing: the HeadTracking orientation entries and every
        /// SS_*_ANGLE and SS_*_DIST entry.
        /// </summary>
        private static readonly List<string> IgnorePropertyList = new List<string>()
        {
            "HeadTracking_OrientationYaw",
            "HeadTracking_OrientationPitch",
            "HeadTracking_OrientationRoll",
            "SS_LF_ANGLE",
            "SS_RF_ANGLE",
            "SS_LS_ANGLE",
            "SS_RS_ANGLE",
            "SS_LB_ANGLE",
            "SS_RB_ANGLE",
            "SS_C_ANGLE",
            "SS_LFE_ANGLE",
            "SS_LF_DIST",
            "SS_RF_DIST",
            "SS_LS_DIST",
            "SS_RS_DIST",
            "SS_LB_DIST",
            "SS_RB_DIST",
            "SS_C_DIST",
            "SS_LFE_DIST"
        };

        /// <summary>
        /// Built from the list with ordinal comparison, so a name must match exactly, including
        /// case, to be filtered.
        /// </summary>
        private static readonly HashSet<string> IgnorePropertySet = new HashSet<string>(IgnorePropertyList, StringComparer.Ordinal);

        /// <summary>
        /// With doReg true it passes the dispatcher delegate and this window's HWND as UserData.
        /// EnsureHandle creates the handle if the window has not been shown yet. With doReg false
        /// both are cleared to null and IntPtr.Zero, which Window_Closing passes to the SDK on
        /// close.
        /// </summary>
        private EventSettings CreateEventSettings(bool doReg)
        {
            return new EventSettings()
            {
                Callback = doReg ? EventCallbackFuncPtr : null,
                UserData = doReg ?
                new WindowInteropHelper(Window.GetWindow(this)).EnsureHandle() : IntPtr.Zero
            };
        }

        /// <summary>
        /// Fills each dispatcher slot with its handler. Window_Loaded calls this after
        /// SetEventSettings, so an event that arrives between the two calls finds a null slot and
        /// is skipped.
        /// </summary>
        private void RegisterCallbackFunction()
        {
            this.RegisterEventDeviceState(OnDeviceStateChanged);
            this.RegisterEventDefaultDevice(OnDefaultDeviceChanged);
            this.RegisterEventDefaultFormat(OnDefaultFormatChanged);
            this.RegisterEventDeviceVolume(OnDeviceVolumeChanged);
            this.RegisterEventEffectValue(OnEffectValueChanged);
            this.RegisterEventAudioSession(OnAudioSessionChanged);
            this.RegisterEventForegroundProcessInfo(OnForegroundChanged);
            this.RegisterEventPlaybackEnded(OnPlaybackEnded);
        }
        /// <summary>
        /// Runs on whatever thread the SDK calls from. usrDat carries the HWND set by
        /// CreateEventSettings, and HwndSource.FromHwnd maps it back to the window. Nothing happens
        /// if that fails or the root visual is not a MainWindow. Each case posts with InvokeAsync,
        /// so the native thread returns without waiting for UI work.
        /// </summary>
        private void EventCallbackDispatcher(
            CmCallbackType cbType, Guid audEndptUID,
            CmDataType datType, int arrLen, IntPtr arrDat, IntPtr usrDat)
        {
            // A zero handle cannot be mapped to a window, so the event is dropped.
            if (usrDat == IntPtr.Zero) return;
            HwndSource source = HwndSource.FromHwnd(usrDat);
            if (source?.RootVisual is MainWindow wnd)
            {
                // csArrDat is the managed copy of arrDat, and its element type depends on datType.
                // Each case casts it to the type it expects (int[], string[] or ProcessInfo[]) and
                // reads only element 0. A failed conversion drops the event without logging.
                if (_xearSdkService.ToCSWrappedArray(datType, arrLen, arrDat, out object csArrDat))
                {
                    LogHelper.Debug($"EventCallbackDispatcher(): {cbType}");
                    switch (cbType)
                    {
                        // Lighting events are recognized but not forwarded to any handler.
                        case CmCallbackType.CCT_SystemDynamicLighting:
                            break;
                        case CmCallbackType.CCT_DeviceState:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                // The device state arrives as the first int of the array and is
                                // cast straight to CmDeviceState.
                                FnPtrDevState?.Invoke(audEndptUID, (CmDeviceState)((int[])csArrDat)[0]);
                            });
                            break;
                        case CmCallbackType.CCT_DefaultDevice:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                FnPtrDefaultDev?.Invoke(audEndptUID);
                            });
                            break;
                        case CmCallbackType.CCT_DefaultFormat:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                FnPtrDefaultFmt?.Invoke(audEndptUID);
                            });
                            break;
                        case CmCallbackType.CCT_DeviceVolume:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                FnPtrDevVol?.Invoke(audEndptUID);
                            });
                            break;
                        case CmCallbackType.CCT_EffectValue:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                FnPtrEffectVal?.Invoke(audEndptUID, ((string[])csArrDat)[0]);
                            });
                            break;
                        case CmCallbackType.CCT_AudioSession:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                FnPtrAudSes?.Invoke(audEndptUID);
                            });
                            break;
                        case CmCallbackType.CCT_Foreground:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                FnPtrForegndInfo?.Invoke(((ProcessInfo[])csArrDat)[0]);
                            });
                            break;
                        case CmCallbackType.CCT_PlaybackEnded:
                            wnd.Dispatcher.InvokeAsync(() =>
                            {
                                FnPtrPlaybackEnded?.Invoke(audEndptUID);
                            });
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. It first closes a sub window that reports it needs closing, then
        /// arms the device debouncer from the pool, so a burst of state events ends in a single
        /// device rebuild.
        /// </summary>
        private async void OnDeviceStateChanged(Guid audEndptUID, CmDeviceState state)
        {
            // Renew the device infomation
            LogHelper.Debug($"[OnDeviceStateChanged] audEndptUID: {audEndptUID.ToString()}, state: {state.ToString()}");

            //As soon as received the CM84xx connect to PC report, we want to double close this sub window to avoid HID/SDK access conflict
            CloseSubWindowOnDeviceChange();

            await Task.Run(() =>
            {
                DeviceChangedDebouncer();
            });
        }

        /// <summary>
        /// Default-device events are debounced the same way and end in RefreshDefaultDeviceIcon.
        /// </summary>
        private async void OnDefaultDeviceChanged(Guid audEndptUID)
        {
            // Renew the device infomation
            LogHelper.Debug($"[OnDefaultDeviceChanged] audEndptUID: {audEndptUID.ToString()}");

            await Task.Run(() =>
            {
                DefaultDeviceDebouncer();
            });
        }

        /// <summary>
        /// Only asks the open sub window to refresh. RefreshSubWindow posts back to the dispatcher,
        /// so the pool hop only defers the call.
        /// </summary>
        private async void OnDefaultFormatChanged(Guid audEndptUID)
        {
            // Renew the device infomation
            LogHelper.Debug($"[OnDefaultFormatChanged] audEndptUID: {audEndptUID.ToString()}");

            await Task.Run(() =>
            {
                RefreshSubWindow();
            });
        }

        /// <summary>
        /// Refreshes mute and volume on the console for this endpoint only. RefreshEndpointControl
        /// uses Dispatcher.Invoke, so the pool thread waits until the UI update is done.
        /// </summary>
        private async void OnDeviceVolumeChanged(Guid audEndptUID)
        {
            LogHelper.Debug($"[OnDeviceVolumeChanged] audEndptUID: {audEndptUID.ToString()}");

            await Task.Run(() =>
            {
                RefreshEndpointControl(audEndptUID, CmCallbackType.CCT_DeviceVolume);
            });
        }

        /// <summary>
        /// Filtered names return before anything else. The (endpoint, property) pair is queued for
        /// the profile debouncer on the UI thread first. The console panel and sub window are then
        /// refreshed for that single property from the pool.
        /// </summary>
        private async void OnEffectValueChanged(Guid audEndptUID, string prop)
        {
            if (IgnorePropertySet.Contains(prop)) return;

            LogHelper.Debug($"[OnEffectValueChanged] audEndptUID: {audEndptUID.ToString()}, prop: {prop}");
            ProfileChangedDebouncer(audEndptUID, prop);
            await Task.Run(() =>
            {
                RefreshEndpointControl(audEndptUID, prop);
                RefreshSubWindow(prop);
            });
        }

        /// <summary>
        /// Session events refresh only the session panel of the matching console, marshalled the
        /// same way as volume events.
        /// </summary>
        private async void OnAudioSessionChanged(Guid audEndptUID)
        {
            LogHelper.Debug($"[OnAudioSessionChanged] audEndptUID: {audEndptUID.ToString()}");

            await Task.Run(() =>
            {
                RefreshEndpointControl(audEndptUID, CmCallbackType.CCT_AudioSession);
            });
        }

        /// <summary>
        /// Only the file name is logged next to the full path; auto-switch matching uses the full
        /// FilePath.
        /// </summary>
        private async void OnForegroundChanged(ProcessInfo info)
        {
            string processFile = System.IO.Path.GetFileName(info.FilePath);

            LogHelper.Debug($"[OnForegroundChanged] Process Info: {processFile}, Process Path: {info.FilePath}");

            await Task.Run(() =>
            {
                CheckProfileAutoSwitch(info);
            });
        }

        /// <summary>
        /// audioUid is only logged. Subscribers of PlaybackEndedTriggered get EventArgs.Empty, with
        /// this window as sender.
        /// </summary>
        private async void OnPlaybackEnded(Guid audioUid)
        {
            LogHelper.Debug($"[OnPlaybackEnded] Uid: {audioUid}");

            await Task.Run(() =>
            {
                PlaybackEndedTriggered?.Invoke(this, EventArgs.Empty);
            });
        }

        #endregion

        #region 1.c. UI update
        /// <summary>
        /// Called from the default-device debouncer on a timer thread. Dispatcher.Invoke blocks
        /// that thread until every console on the canvas has refreshed its jack information. The
        /// Cast assumes the canvas holds only EndpointConsole children, which RefreshCanvas keeps
        /// true, and ToList iterates a snapshot.
        /// </summary>
        private void RefreshDefaultDeviceIcon()
        {
            RefreshSubWindow();
            Dispatcher.Invoke(() =>
            {
                foreach (EndpointConsole console in EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList())
                {
                    console.RefreshPanelJackInformation();
                }
            });
        }
        
        /// <summary>
        /// Only the volume and session event IDs do anything; any other ID, including the
        /// CCT_Unknown default, returns without effect. It returns early while the canvas is empty.
        /// The console is looked up in epConsoleList, so a hidden console is refreshed too whenever
        /// at least one console is shown.
        /// </summary>
        private void RefreshEndpointControl(Guid audEndptUID, CmCallbackType eventID = CmCallbackType.CCT_Unknown)
        {
            Dispatcher.Invoke(() =>
            {
                if (EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList().Count == 0) return;

                if (eventID == CmCallbackType.CCT_DeviceVolume)
                {
                    var ctrl = GetEndpointConsole(audEndptUID);
                    if(ctrl != null)
                    {
                        ctrl.RefreshPanelMute();
                        ctrl.RefreshPanelVolume();
                    }
                }
                else if (eventID == CmCallbackType.CCT_AudioSession)
                {
                    var ctrl = GetEndpointConsole(audEndptUID);
                    if(ctrl != null)
                    {
                        ctrl.RefreshPanelSession();
                    }
                }
            });
        }

        /// <summary>
        /// Looks the console up by endpoint and has it refresh only the named effect property. No
        /// console for the endpoint means nothing happens.
        /// </summary>
        private void RefreshEndpointControl(Guid audEndptUID, string propName)
        {
            var ctrl = GetEndpointConsole(audEndptUID);
            if (ctrl != null)
            {
                ctrl.RefreshPanelEffect(propName);
            }
        }

        #endregion

        #region Device Removal/Arrival
        /// <summary>
        /// Runs on the device debouncer's timer thread. After a 100 ms blocking pause, one
        /// synchronous dispatcher call rebuilds in dependency order: the driver device list, the
        /// button-state cache, the console list (which also chooses devControl), the canvas, the
        /// sub window, the tray, and finally the LED button and battery panel that depend on
        /// devControl.
        /// </summary>
        private void AudioEndpointRemovalArrivalCallback()
        {
           // Blocks the timer thread, not the UI thread.
           Task.Delay(millisecondsDelay: 100).Wait();
            Dispatcher.Invoke(() =>
            {
                // RebuildEndpointConsoleList reads GetDeviceList, so the driver list must be
                // rebuilt before it.
                DriverInstance.getInstance().RebuildAllDeviceList();
                // Clears the last known button states. The first 5-byte report from a reattached
                // device then starts from None, and a Pressed report fires at once.
                InitCM108ButtonState();

                RebuildEndpointConsoleList();
                RefreshCanvas();
                RefreshSubWindow();

                RefreshSystemTray();
                RefreshDeviceControl();
            });
        }

        #endregion

        #region Profile switch
        /// <summary>
        /// Runs on a pool thread. It finds the first auto-switch entry whose appPath equals
        /// FilePath with ordinal, case-sensitive string equality. No match leaves the current
        /// profile unchanged.
        /// </summary>
        private void CheckProfileAutoSwitch(ProcessInfo info)
        {
            LogHelper.Trace();
            var autoSwitchTemplate = DriverInstance.getInstance().AutoSwitchCollection.Find(x => x.appPath == info.FilePath);

            if (autoSwitchTemplate != null)
            {
                LogHelper.Debug($"FilePath Matched, Auto Switch.");
                DriverInstance.getInstance().ProfileChanged(autoSwitchTemplate.bindingProfileName);
                RefreshProfileButton();
            }
        }
        #endregion

        #region 1.d. Debouncers
        /// <summary>
        /// Each debouncer is a System.Timers.Timer with AutoReset off and is restarted on every
        /// event, so it fires once, 500 ms after the last event. Elapsed runs on a thread-pool
        /// thread and nulls the field, so the next event creates a new timer. The timer fields and
        /// propertyChangedList are only touched under debouncerLock, since events arrive on other
        /// threads too.
        /// </summary>
        private readonly object debouncerLock = new object();
        /// <summary>
        /// Each field is null while no burst is pending; only the debounce methods and their
        /// Elapsed handlers set or clear it.
        /// </summary>
        Timer deviceChangedDebouncer;
        Timer defaultDeviceDebouncer;
        Timer profileChangedDebouncer;

        /// <summary>
        /// Worked example: events at 0, 200 and 450 ms each Stop and Start the same timer, so
        /// Elapsed fires once, at about 950 ms.
        /// </summary>
        private void DeviceChangedDebouncer()
        {
            lock (debouncerLock)
            {
                if (deviceChangedDebouncer == null)
                {
                    deviceChangedDebouncer = new Timer(500);
                    // Elapsed is attached only when the timer is created, so one timer never gets
                    // the handler twice.
                    deviceChangedDebouncer.Elapsed += (s, e) => RefreshDevice();
                    deviceChangedDebouncer.AutoReset = false;
                }

                // Stop followed by Start restarts the full 500 ms interval from now.
                deviceChangedDebouncer.Stop();
                deviceChangedDebouncer.Start();
            }
        }

        /// <summary>
        /// Clears the field under the lock before the rebuild, so an event during the rebuild
        /// creates a new timer instead of restarting this one. The rebuild runs outside the lock,
        /// so incoming events do not wait for it.
        /// </summary>
        private void RefreshDevice()
        {
            lock (debouncerLock)
            {
                deviceChangedDebouncer?.Stop();
                deviceChangedDebouncer = null;
            }
            AudioEndpointRemovalArrivalCallback();
        }

        /// <summary>
        /// Same pattern as DeviceChangedDebouncer, with its own timer, so device and default-device
        /// bursts are timed independently.
        /// </summary>
        private void DefaultDeviceDebouncer()
        {
            lock (debouncerLock)
            {
                if (defaultDeviceDebouncer == null)
                {
                    defaultDeviceDebouncer = new Timer(500);
                    defaultDeviceDebouncer.Elapsed += (s, e) => RefreshDefaultDevice();
                    defaultDeviceDebouncer.AutoReset = false;
                }

                defaultDeviceDebouncer.Stop();
                defaultDeviceDebouncer.Start();
            }
        }

        /// <summary>
        /// Same release-then-work order as RefreshDevice.
        /// </summary>
        private void RefreshDefaultDevice()
        {
            lock (debouncerLock)
            {
                defaultDeviceDebouncer?.Stop();
                defaultDeviceDebouncer = null;
            }
            RefreshDefaultDeviceIcon();
        }

        /// <summary>
        /// Pending (endpoint, property) pairs collected since the profile timer last fired.
        /// Duplicates are kept, so a property changed three times is checked up to three times.
        /// </summary>
        private readonly List<(Guid audEndptUID, string propName)> propertyChangedList = new List<(Guid audEndptUID, string propName)>();
        
        /// <summary>
        /// Unlike the other two debouncers, it also records each change, so the check at the end
        /// sees every property touched during the burst, not only the last one.
        /// </summary>
        private void ProfileChangedDebouncer(Guid audEndptUID, string propertyName)
        {
            lock (debouncerLock)
            {
                if (profileChangedDebouncer == null)
                {
                    profileChangedDebouncer = new Timer(500);
                    profileChangedDebouncer.Elapsed += (s, e) => CheckProfileProperty();
                    profileChangedDebouncer.AutoReset = false;
                }

                propertyChangedList.Add((audEndptUID, propertyName));
                profileChangedDebouncer.Stop();
                profileChangedDebouncer.Start();
            }
        }

        /// <summary>
        /// Runs on the timer thread and holds debouncerLock for the whole scan, so new effect
        /// events wait in ProfileChangedDebouncer until it ends. Pairs are checked in arrival
        /// order, and the first one the driver reports as a profile change refreshes the button
        /// once and stops the scan. Example: [(A,x),(A,y),(B,z)] where only y reports a change
        /// checks x, refreshes on y and never checks z. The list ends empty either way.
        /// </summary>
        private void CheckProfileProperty()
        {
            LogHelper.Trace();
            lock (debouncerLock)
            {
                profileChangedDebouncer?.Stop();
                profileChangedDebouncer = null;

                LogHelper.Debug($"propertyChangedList Count: {propertyChangedList.Count}");

                foreach (var item in propertyChangedList)
                {
                    LogHelper.Debug($"Check Property Name: {item.propName}");
                    if (DriverInstance.getInstance().CheckProfileChanged(item.audEndptUID, item.propName))
                    {
                        RefreshProfileButton();
                        // break follows at once, so the enumerator is not advanced after the list
                        // changes; advancing it would throw.
                        propertyChangedList.Clear();
                        break;
                    }
                }
                propertyChangedList.Clear();
            }
        }

        #endregion
        #endregion

        #region 2. Window Event Hooks

        /// <summary>
        /// Null handlers are ignored. This is a multicast event, unlike the FnPtr slots, so several
        /// subscribers can listen. Each must unregister with the same delegate instance it
        /// registered.
        /// </summary>
        public void RegisterPlaybackEndedTriggered(EventHandler handler)
        {
            if (handler != null)
            {
                PlaybackEndedTriggered += handler;
            }
        }

        public void UnregisterPlaybackEndedTriggered(EventHandler handler)
        {
            if (handler != null)
            {
                PlaybackEndedTriggered -= handler;
            }
        }
        #endregion

        #region 3. HID Event Callback

        /// <summary>
        /// Byte 0 of a report selects the family, either reportID_XearHID or htReportID. Inside the
        /// htReportID family, byte 1 selects the command, battery or coordinate form.
        /// </summary>
        private const byte reportID_XearHID = 237;
        private const byte reportID_XSH = 2;
        private const byte htReportID = 85;
        private const byte htCommandID = 111;
        private const byte htBatteryID = 101;
        private const byte htCoordinateQ4 = 135;
        private const byte htCoordinateRAW = 136;

        /// <summary>
        /// Handles only byte-array data and logs any other type. Each report is logged in hex with
        /// the device's VID and PID, then routed on byte 0. Separately from that routing, every
        /// report whose arrLen is 5 also goes through button-press detection for speaker-shifter
        /// jacks on the same HID device.
        /// </summary>
        private void HIDEventCallback(Guid devUid,
            CmEventType evtType,
            CmDataType2 datType, int arrLen,
            IntPtr arrDat, IntPtr usrDat)
        {
           
            if (_hidSdkService.ToCsWrapArray(datType, arrLen, arrDat, out dynamic csArrDat))
            {
                if (datType == CmDataType2.Byte)
                {
                    if (csArrDat != null)
                    {
                        // The device is found by uid in the driver's HID list, only to put VID and
                        // PID into the log line.
                        HIDDeviceInfo hidDevInfo = DriverInstance.getInstance().GetHIDDeviceList().Find(x => x.uid == devUid);
                        StringBuilder logMsg = new StringBuilder();
                        logMsg.Append($"[HIDCallback] uid: {devUid}, VID: 0x{hidDevInfo.usbVendorID:X4}, PID: 0x{hidDevInfo.usbProductID:X4}\ndata:");
                        // Each byte is written as two uppercase hex digits, for example 10 becomes
                        // 0A.
                        for (int i = 0; i < csArrDat.Length; i++)
                        {
                            logMsg.Append(" " + csArrDat[i].ToString("X2"));
                        }
                        LogHelper.Debug(logMsg.ToString());

                        if (csArrDat[0] == htReportID)
                        {
                            if (csArrDat[1] == htCommandID)
                            {
                                LogHelper.Debug($"Received HID response: 0x{csArrDat[2]:X2}");

                                // Every command response forwards byte 2 to the driver as the
                                // device status.
                                DriverInstance.getInstance().UpdateDeviceStatus(csArrDat[2]);

                                // One response code, with bytes 3 and 4 both 255, also resets head
                                // tracking.
                                if (csArrDat[2] == 201 && csArrDat[3] == 255 && csArrDat[4] == 255)
                                {
                                    LogHelper.Debug("Received Recenter button command");
                                    DriverInstance.getInstance().HeadTrackingReset();
                                }
                            }
                            else if (csArrDat[1] == htCoordinateQ4 || csArrDat[1] == htCoordinateRAW)
                            {
                                // Coordinate reports trigger nothing here; they only stamp
                                // lastHIDTime with Environment.TickCount, a millisecond counter
                                // that wraps.
                                DriverInstance.getInstance().lastHIDTime = Environment.TickCount;
                            }
                            else if (csArrDat[1] == htBatteryID)
                            {
                                LogHelper.Debug($"Received Battery: uid: {devUid}, Percentage: {csArrDat[2]:X2}, ChargingState: {csArrDat[3]:X2}");
                                // Byte 2 goes in as the percentage and byte 3 as the charging
                                // state, widened from byte to int.
                                UpdateBatteryInfoFromDevice(devUid, csArrDat[2], csArrDat[3]);
                            }
                        }
                        else if (csArrDat[0] == reportID_XearHID)
                        {
                            // For this family, byte 1 is handed to OnHID_PropertyChanged along
                            // with the device uid.
                            DriverInstance.getInstance().OnHID_PropertyChanged(devUid, csArrDat[1]);
                        }

                        // The length test uses arrLen from the SDK and does not depend on byte 0,
                        // so a 5-byte report can take a branch above and also be checked here.
                        if(arrLen == 5 )
                        {
                            var devList = DriverInstance.getInstance().FindJacksByHID(devUid);
                            if (devList != null)
                            {
                                foreach (var item in devList)
                                {
                                    // Only jacks licensed for CLC_SpeakerShifter react. The
                                    // string50 substring picks which bit of byte 2 carries the
                                    // button: bit 2 for the first tag, bit 0 for the other two.
                                    if (item.licenseCategoryList.Contains(CmLicenseCategory.CLC_SpeakerShifter))
                                    {
                                        if(item.string50.Contains("CMA130")) 
                                        {
                                            //For CMA130, using headphone detect as switch pressed signal
                                            byte state = csArrDat[2];
                                            // Mask 4 tests bit 2. For example, byte 2 = 0x04 or
                                            // 0x06 gives Pressed, and 0x03 gives Released.
                                            ButtonState currentState;
                                            if ((state & (1 << 2)) == (1 << 2))
                                            {
                                                currentState = ButtonState.Pressed;
                                            }
                                            else if ((state & (1 << 2)) == 0)
                                            {
                                                currentState = ButtonState.Released;
                                            }
                                            else
                                            {
                                                currentState = ButtonState.None;
                                            }

                                            // The first report from a device seeds None, which
                                            // counts as not held.
                                            if (!_lastStateDict.ContainsKey(devUid))
                                            {
                                                _lastStateDict.Add(devUid, ButtonState.None);
                                            }

                                            // Fires only on the transition from Released or None
                                            // to Pressed, so a held button that keeps reporting
                                            // Pressed triggers once. Example: Released, Pressed,
                                            // Pressed, Released, Pressed fires twice.
                                            if (_lastStateDict[devUid] == ButtonState.Released || _lastStateDict[devUid] == ButtonState.None)
                                            {
                                                if (currentState == ButtonState.Pressed)
                                                {
                                                    LogHelper.Debug($"Button pressed, Triggered 7.1 VSS");
                                                    DriverInstance.getInstance().OnHID_PropertyControl(item);
                                                }
                                            }

                                            // The last state is keyed by the HID devUid and shared
                                            // by every jack found for that device.
                                            _lastStateDict[devUid] = currentState;
                                        }
                                        else if (item.string50.Contains("CMA181") || item.string50.Contains("CMA203"))
                                        {
                                            //latest cm84xx uses bitmask to indicate button state
                                            byte state = csArrDat[2];
                                            ButtonState currentState;
                                            // Mask 1 tests bit 0. For example, 0x01 or 0x03 gives
                                            // Pressed, and 0x02 gives Released.
                                            if ((state & (1 << 0)) == (1 << 0))
                                            {
                                                currentState = ButtonState.Pressed;
                                            }
                                            else if ((state & (1 << 0)) == 0)
                                            {
                                                currentState = ButtonState.Released;
                                            }
                                            else
                                            {
                                                currentState = ButtonState.None;
                                            }


                                            if (!_lastStateDict.ContainsKey(devUid))
                                            {
                                                _lastStateDict.Add(devUid, ButtonState.None);
                                            }

                                            if (_lastStateDict[devUid] == ButtonState.Released || _lastStateDict[devUid] == ButtonState.None)
                                            {
                                                if (currentState == ButtonState.Pressed)
                                                {
                                                    LogHelper.Debug($"Button pressed, Triggered 7.1 VSS");
                                                    DriverInstance.getInstance().OnHID_PropertyControl(item);
                                                }
                                            }

                                            _lastStateDict[devUid] = currentState;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogHelper.Debug($"HID Event callback datType: {datType}");
                }
            }
        }
        #endregion

        #region 4. Global profile

        /// <summary>
        /// Single slot for a sub window's full refresh. RefreshSubWindow calls it through the
        /// dispatcher; registering again replaces the earlier handler.
        /// </summary>
        public void RegisterEventRefresh(FuncPtrRefresh fnPtr)
        {
            FnPtrRefresh = fnPtr;
        }
        public void UnregisterEventRefresh()
        {
            FnPtrRefresh = null;
        }
        public delegate void FuncPtrRefresh();
        FuncPtrRefresh FnPtrRefresh = null;


        /// <summary>
        /// Per-property counterpart that RefreshSubWindow(string) calls with the effect name.
        /// </summary>
        public void RegisterEventRefreshEffect(FuncPtrRefreshEffect fnPtr)
        {
            FnPtrRefreshEffect = fnPtr;
        }

        public void UnregisterEventRefreshEffect()
        {
            FnPtrRefreshEffect = null;
        }

        public delegate void FuncPtrRefreshEffect(string prop);
        FuncPtrRefreshEffect FnPtrRefreshEffect = null;

        /// <summary>
        /// Invoke lets tray and single-instance wake-ups call it from any thread. Setting Normal
        /// state, Show and Activate brings back a window that was minimized or hidden.
        /// </summary>
        private void RestoreWindow()
        {
            Dispatcher.Invoke(() =>
            {
                this.WindowState = WindowState.Normal;
                this.Show();
                Activate();
            });
        }

        /// <summary>
        /// Centers the dialog on the application's main window and clamps it into
        /// SystemParameters.WorkArea. Example: main Left 100, Width 730 and dialog Width 500 give
        /// left 100 + 115 = 215; if 215 + 500 passed WorkArea.Right, left would become Right − 500.
        /// ShowDialog blocks until the dialog closes.
        /// </summary>
        public void OpenSubWindow(UserControl userControl)
        {
            subWindow = new SubWindow(userControl, true);

            // 使用主窗口定位彈窗，並確保不會彈出到螢幕外
            Window mainWindow = Application.Current.MainWindow;
            double left = mainWindow.Left + (mainWindow.Width - subWindow.Width) / 2;
            double top = mainWindow.Top + (mainWindow.Height - subWindow.Height) / 2;

            // 使用系統工作區域來檢查邊界
            Rect workingArea = SystemParameters.WorkArea;

            // 確保不會彈出到螢幕外
            if (left < workingArea.Left) left = workingArea.Left;
            if (top < workingArea.Top) top = workingArea.Top;
            if (left + subWindow.Width > workingArea.Right) left = workingArea.Right - subWindow.Width;
            if (top + subWindow.Height > workingArea.Bottom) top = workingArea.Bottom - subWindow.Height;

            subWindow.Left = left;
            subWindow.Top = top;
            // An owned window stays above its owner and is minimized with it.
            subWindow.Owner = this;
            subWindow.ShowDialog();
            // Cleared after close so CloseSubWindowOnDeviceChange and RefreshLang stop reaching a
            // closed dialog; subWindow is non-null only while a dialog is open.
            subWindow = null;

            Activate();
            this.Focus();
        }

        /// <summary>
        /// InvokeAsync returns at once, so pool threads can call this. The slot is read when the
        /// posted work runs.
        /// </summary>
        private void RefreshSubWindow()
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                FnPtrRefresh?.Invoke();
            });
        }

        /// <summary>
        /// Same posting as the overload above, but it passes one effect name to the per-property
        /// slot.
        /// </summary>
        private void RefreshSubWindow(string prop)
        {
            this.Dispatcher.InvokeAsync(() =>
            {
                FnPtrRefreshEffect?.Invoke(prop);
            });
        }

        /// <summary>
        /// 1. New device arrived -> OnDeviceStateChanged event -> SDK will force set SF device here.
        /// 2. User click Device SF Switch when we reopen the sub window.
        /// we will close the sub window at 1, and 2 will be keep reopening the sub window.
        /// </summary>
        private void CloseSubWindowOnDeviceChange()
        {
            // Invoke runs inline when already on the UI thread. Closing the dialog ends ShowDialog
            // in OpenSubWindow, which then clears subWindow.
            Dispatcher.Invoke(() =>
            {
                if (subWindow != null && subWindow.IsNeedToClosed())
                {
                    subWindow.Close();
                }
            });
        }

        /// <summary>
        /// Acts only when HideAppWhenNoDeviceDetected is 1: any device shows the tray; no device
        /// hides the tray and, if the window is in Normal state, the window too. With the setting
        /// at 0 the tray is left as it is.
        /// </summary>
        public void RefreshSystemTray()
        {
            if (DriverInstance.getInstance().configManager.jsonAppConfig.HideAppWhenNoDeviceDetected == 1)
            {
                if (DriverInstance.getInstance().IsAnyCMediaDevice())
                {
                    _systemTray.ShowTray(true);
                }
                else
                {
                    if (WindowState == WindowState.Normal)
                    {
                        Hide();
                    }
                    _systemTray.ShowTray(false);
                }
            }
        }

        public void RefreshProfileButton()
        {
            //Use popup to refresh on demand
            Button_Profile.Refresh();
        }
        #endregion

        #region 4. Connected Device Console

        #region Update Main Control
        /// <summary>
        /// Iterates a snapshot of the canvas children, so hidden consoles that are only in
        /// epConsoleList are not relabelled here.
        /// </summary>
        public void RefreshLang()
        {
            Dispatcher.Invoke(() =>
            {
                //Device console
                foreach (EndpointConsole console in EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList())
                {
                    console.RefreshLang();
                }

                // Sub window
                if (subWindow != null)
                {
                    subWindow.RefreshLang();
                }

            });
        }
        /// <summary>
        /// Fire-and-forget: the tool runs on the pool and the style is set on the dispatcher
        /// afterwards. Only exit codes 1 and 0 change the style; the negative codes from
        /// RunOtaProgramAsync leave it as it is.
        /// </summary>
        private async void RefreshOTA()
        {
            int exitCode = await RunOtaProgramAsync();

            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (exitCode == 1) // 範例：exitCode = 1 代表有新版本
                {
                    Button_OTA.Style = (Style)TryFindResource("Button_OTAnew_Style");
                }
                else if (exitCode == 0)
                {
                    Button_OTA.Style = (Style)TryFindResource("Button_OTA_Style");
                }
            }));
        }

        /// <summary>
        /// devControl is chosen in RebuildEndpointConsoleList. The LED button is enabled only while
        /// devControl is set, and the battery panel is rebuilt to match it.
        /// </summary>
        private void RefreshDeviceControl()
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (devControl == null)
                {
                    Button_LED.IsEnabled = false;

                }
                else
                {
                    Button_LED.IsEnabled = true;

                }

                RefreshBatteryPanel(rebuild: true);
            }));
        }
        /// <summary>
        /// rebuild true replaces the panel and creates a new one, bound to devControl's
        /// HeadTrackingHIDGuid, only when devControl exists. rebuild false only asks an existing
        /// panel to update and does nothing without one. It touches UI elements, so callers run it
        /// on the dispatcher.
        /// </summary>
        private void RefreshBatteryPanel(bool rebuild = false)
        {
            if (rebuild)
            {
                //Clear previous control on rebuild
                Grid_PanelBattery.Children.Clear();
                _panelBattery = null;

                if (devControl != null)
                {
                    _panelBattery = new PanelBattery(devControl.HeadTrackingHIDGuid);

                    Grid_PanelBattery.Children.Add(_panelBattery);
                }
            }
            else
            {
                //Update UI
                if (_panelBattery != null)
                {
                    _panelBattery.OnUpdateUI();
                }
            }
        }

        /// <summary>
        /// Runs the configured update tool hidden, with -s, and returns its exit code. Its own
        /// codes are -1 for no ApplicationAddress, -2 for a missing file, -3 when Process.Start
        /// returns null, and -99 for any exception.
        /// </summary>
        private Task<int> RunOtaProgramAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    var jsonOtaConfig = DriverInstance.getInstance().configManager.LoadFWUpdateConfig();
                    if (string.IsNullOrEmpty(jsonOtaConfig.ApplicationAddress)) return -1;

                    // Path.Combine keeps a rooted second path as is, so an absolute
                    // ApplicationAddress ignores the base directory.
                    string exePath = System.IO.Path.Combine(AppContext.BaseDirectory, jsonOtaConfig.ApplicationAddress);
                    string exeDir = System.IO.Path.GetDirectoryName(exePath);

                    if (!File.Exists(exePath))
                    {
                        LogHelper.Error($"找不到 OTA 工具檔案: {exePath}");
                        return -2;
                    }

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = exeDir,
                        Arguments = "-s",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };

                    // UseShellExecute false is required for RedirectStandardOutput.
                    using (Process process = Process.Start(startInfo))
                    {
                        if (process == null) return -3;

                        // The output is drained so a full pipe cannot block the tool. WaitForExit
                        // has no timeout, so the style is decided only after the tool exits.
                        process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        return process.ExitCode;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"背景執行 OTA 工具時發生例外: {ex.ToString()}");
                    return -99;
                }
            });
        }

        /// <summary>
        /// Stores the values in the driver first, then blocks on the dispatcher while the existing
        /// panel updates without a rebuild.
        /// </summary>
        private void UpdateBatteryInfoFromDevice(Guid uid, int percentage, int charging)
        {
            // Save battery info
            DriverInstance.getInstance().UpdateBatteryInfo(uid,percentage, charging);

            Dispatcher.Invoke(() =>
            {
                RefreshBatteryPanel(rebuild: false);
            });
        }

        /// <summary>
        /// Window message hook added in Window_Loaded. A message with the matching msg and wParam
        /// values sets the OTA button style from lParam: 0 selects Button_OTA_Style and 1 selects
        /// Button_OTAnew_Style. Other messages are left unhandled, and the hook returns
        /// IntPtr.Zero.
        /// </summary>
        private IntPtr OtaPostMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x0401 && wParam.ToInt64() == 0x4A4C && lParam.ToInt32() == 0)
            {
                Dispatcher.InvokeAsync(() => {
                    Button_OTA.Style = (Style)TryFindResource("Button_OTA_Style");
                });
                handled = true;
            }
            else if (msg == 0x0401 && wParam.ToInt64() == 0x4A4C && lParam.ToInt32() == 1)
            {
                Dispatcher.InvokeAsync(() => {
                    Button_OTA.Style = (Style)TryFindResource("Button_OTAnew_Style");
                });
                handled = true;
            }
            return IntPtr.Zero;
        }
        #endregion

        #region EndpointConsoles
        /// <summary>
        /// Recreates every console from the driver device list. devControl becomes the first render
        /// endpoint whose VID and PID equal the configured dmxVid and dmxPid. Each console's
        /// position comes from the saved list of instance IDs, and its visibility from the saved
        /// show setting (-1 nothing saved, 0 hidden, anything else shown). New entries are saved
        /// back.
        /// </summary>
        private void RebuildEndpointConsoleList()
        {
            epConsoleList.Clear();
            devControl = null;
            lock (consoleListLock)
            {

                List<JackDeviceInfo> deviceList = DriverInstance.getInstance().GetDeviceList();
                List<string> orderList = DriverInstance.getInstance().LoadAllOrder();

                int dmxVid = DriverInstance.getInstance().configManager.LoadDeviceVIDPID(isPID: false);
                int dmxPid = DriverInstance.getInstance().configManager.LoadDeviceVIDPID(isPID: true);

                devControl = deviceList.Find(x => x.usbVendorID == dmxVid && x.usbProductID == dmxPid && x.dataFlow == CmDataFlow.CDF_Render);

                //First Time Build
                if (orderList.Count == 0)
                {
                    // With no saved order, the order follows the device list index and visibility
                    // is decided fresh. The configured VID/PID device is shown, as is any device
                    // with more than one license category and any device that shares a
                    // usbDeviceInstanceID with such a multi-license device. Example: device 2 has
                    // one category but shares its USB instance ID with device 0, which has two, so
                    // device 2 is shown.
                    for (int i = 0; i < deviceList.Count; i++)
                    {
                        EndpointConsole endpointControl = new EndpointConsole(deviceList[i]);
                        endpointControl.orderInCanvas = i;

                        if (deviceList[i].usbVendorID == dmxVid && deviceList[i].usbProductID == dmxPid)
                        {
                            //Show as default 
                            endpointControl.isShow = true;
                        }
                        else if (deviceList[i].licenseCategoryList.Count > 1)
                        {
                            //First Time: Show CSS mixer into Main GUI.
                            endpointControl.isShow = true;
                        }
                        else
                        {
                            string usbInstanceID = deviceList[i].usbDeviceInstanceID;
                            for (int j = 0; j < deviceList.Count; j++)
                            {
                                if (j != i)
                                {
                                    if (deviceList[j].usbDeviceInstanceID.Equals(usbInstanceID) && deviceList[j].licenseCategoryList.Count > 1)
                                    {
                                        //device which with same USB Instance ID, will be lock together.
                                        endpointControl.isShow = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // Every device's choice is saved, shown or not, and the order is saved
                        // after the loop, so the next build takes the saved-order branch.
                        DriverInstance.getInstance().SaveEndpointShow(deviceList[i].instanceID, endpointControl.isShow);

                        epConsoleList.Add(endpointControl);
                        orderList.Add(deviceList[i].instanceID);
                    }

                    DriverInstance.getInstance().SaveAllOrder(orderList);
                }
                else
                {
                    // Known instance IDs keep their saved index and unknown ones are appended.
                    // Example: saved [A,B] with devices B and C connected gives B order 1 and C
                    // order 2, and the saved list becomes [A,B,C]. The entry for disconnected A is
                    // kept.
                    for ( int i = 0; i < deviceList.Count; i++)
                    {
                        EndpointConsole endpointControl = new EndpointConsole(deviceList[i]);
                        
                        //New USB added
                        if (!orderList.Contains(deviceList[i].instanceID))
                        {
                            // Appending both sets this console's index and keeps later new devices
                            // after it.
                            endpointControl.orderInCanvas = orderList.Count;
                            orderList.Add(deviceList[i].instanceID);
                        }
                        else
                        {
                            endpointControl.orderInCanvas = orderList.FindIndex(x => x.Equals(deviceList[i].instanceID));
                        }

                        // -1 means nothing is saved for this instance. In that case the
                        // first-build rules apply, except the shared-USB-instance rule.
                        int showSetting = DriverInstance.getInstance().LoadEndpointShow(deviceList[i].instanceID);
                        //First time function & Reset Audio Endpoint Order and Open Endpoint File
                        if (showSetting == -1)
                        {
                            if (deviceList[i].usbVendorID == dmxVid && deviceList[i].usbProductID == dmxPid)
                            {
                                //Show as default 
                                endpointControl.isShow = true;
                            }
                            else if (deviceList[i].licenseCategoryList.Count > 1)
                            {
                                //First Time: Show CSS mixer into Main GUI.
                                endpointControl.isShow = true;
                            }
                            else
                            {
                                endpointControl.isShow = false;
                            }
                            DriverInstance.getInstance().SaveEndpointShow(endpointControl.devInfo.instanceID, endpointControl.isShow);
                          }
                        else if (showSetting == 0)
                        {
                            // A saved hidden setting is overridden for the configured VID/PID
                            // device, which is shown and saved as shown.
                            if (deviceList[i].usbVendorID == dmxVid && deviceList[i].usbProductID == dmxPid)
                            {
                                //Show as default 
                                endpointControl.isShow = true;
                                DriverInstance.getInstance().SaveEndpointShow(endpointControl.devInfo.instanceID, endpointControl.isShow);
                            }
                            else
                            {
                                endpointControl.isShow = false;
                            }
                        }
                        else
                        {
                            endpointControl.isShow = true;
                        }

                       // After the loop the list is sorted by orderInCanvas. Gaps left by
                       // disconnected devices stay in the numbers but do not affect placement.
                       epConsoleList.Add(endpointControl);
                    }

                    //For new audio device connected.
                    DriverInstance.getInstance().SaveAllOrder(orderList);

                    //Resort the list by Canvas order
                    epConsoleList = epConsoleList.OrderBy(child => child.orderInCanvas).ToList();
                }
            }
        }

        /// <summary>
        /// Refresh UI for new console order.
        /// </summary>
        public void RefreshCanvas()
        {
            // Runs synchronously on the UI thread. Only shown consoles are placed, left to right
            // by orderInCanvas, each at the running x plus a 10 px gap. Example: two shown
            // consoles of Width 300 go at x 0 and 310, and the canvas becomes 620 wide. With none
            // shown the width stays 0. AutoSize then picks the window width.
            Dispatcher.Invoke(() =>
            {
                EndpointControlCanvas.Children.Clear();
                EndpointControlCanvas.Width = 0;
                lock (consoleListLock)
                {
                    //Refill Canvas
                    int startPos = 0;
                    epConsoleList = epConsoleList.OrderBy(child => child.orderInCanvas).ToList();
                    for (int i = 0; i < epConsoleList.Count; i++)
                    {
                        if (epConsoleList[i].isShow)
                        {
                            Canvas.SetLeft(epConsoleList[i], startPos);
                            Canvas.SetTop(epConsoleList[i], 0);
                            EndpointControlCanvas.Children.Add(epConsoleList[i]);
                            // The canvas width is set after each placement, so it always ends at
                            // the last console's right edge plus 10.
                            startPos += (int)(epConsoleList[i].Width) + 10;

                            EndpointControlCanvas.Width = startPos; //Resize Canvas width
                        }
                    }
                }
                AutoSize();
            });
        }

        /// <summary>
        /// Fixed slot spacing for AlignConsole and drag reordering. RefreshCanvas instead spaces
        /// consoles by each one's Width plus 10.
        /// </summary>
        public readonly int ControlGap = 320;

        /// <summary>
        /// Triger by UI Control
        /// </summary>
        /// <param name="isShow"></param>
        /// <param name="audEndptUID"></param>
        public void ShowDevice(bool isShow, Guid audEndptUID)
        {
            // Precondition: audEndptUID must belong to a console in epConsoleList, since Find's
            // result is used without a check.
            EndpointConsole endpointControl = epConsoleList.Find(x => x.devInfo.audEndptUID == audEndptUID);
            endpointControl.isShow = isShow;
            //Save to Config
            DriverInstance.getInstance().SaveEndpointShow(endpointControl.devInfo.instanceID, endpointControl.isShow);
            //UI Refresh and Move Canvas Size
            RefreshCanvas();
        }

        /// <summary>
        /// Snaps the displayed consoles to slots i * ControlGap in order; for example, the third
        /// shown console goes to x 640.
        /// </summary>
        public void AlignConsole()
        {
            var displayList = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();
            displayList = displayList.OrderBy(child => child.orderInCanvas).ToList();

            for (int i = 0; i < displayList.Count; i++)
            {
                Canvas.SetLeft(displayList[i], i * ControlGap);
            }
        }

        /// <summary>
        /// Save the array that show to UI
        /// Then check the moved control to see.
        /// note: alway use EndpointControlCanvas.Children to get the list for UI aligment
        /// </summary>
        List<EndpointConsole> tempConsoleList = new List<EndpointConsole>();

        /// <summary>
        /// Snapshot of the displayed consoles sorted by current left position.
        /// OnEndpointConsoleOrderdChanged depends on this left-to-right order when it compares
        /// neighbours.
        /// </summary>
        public void OnEndpointConsoleMoved()
        {
            tempConsoleList.Clear();
            tempConsoleList = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();
            tempConsoleList = tempConsoleList.OrderBy(child => Canvas.GetLeft(child)).ToList();
        }

        /// <summary>
        /// Swaps the dragged console with at most one neighbour once it has passed that neighbour's
        /// left edge. The first console swaps only to the right, with positive movedPixel; the last
        /// swaps only to the left, with negative movedPixel. Middle consoles ignore movedPixel and
        /// test the right neighbour first. Example: orders A=0 and B=1, with A dragged past B,
        /// become A=1 and B=0.
        /// </summary>
        public void OnEndpointConsoleOrderdChanged(EndpointConsole epConsole, double movedPixel)
        {
            if (tempConsoleList.Contains(epConsole))
            {
                EndpointConsole consoleMoved = tempConsoleList.Find(x => x == epConsole);
                int index = tempConsoleList.FindIndex(x => x == epConsole);
                bool isSwapped = false;

                //Prevent have one item
                if (tempConsoleList.Count == 1) return;

                if (index == 0)
                {
                    if (movedPixel > 0 && Canvas.GetLeft(consoleMoved) > Canvas.GetLeft(tempConsoleList[index + 1]))
                    {
                        int temp = consoleMoved.orderInCanvas;
                        consoleMoved.orderInCanvas = tempConsoleList[index + 1].orderInCanvas;
                        tempConsoleList[index + 1].orderInCanvas = temp;
                        isSwapped = true;
                    }
                }
                else if (index == (tempConsoleList.Count - 1))
                {
                    if (movedPixel < 0 && Canvas.GetLeft(tempConsoleList[index - 1]) > Canvas.GetLeft(consoleMoved))
                    {
                        int temp = consoleMoved.orderInCanvas;
                        consoleMoved.orderInCanvas = tempConsoleList[index - 1].orderInCanvas;
                        tempConsoleList[index - 1].orderInCanvas = temp;
                        isSwapped = true;
                    }
                }
                else
                {
                    if (Canvas.GetLeft(consoleMoved) > Canvas.GetLeft(tempConsoleList[index + 1]))
                    {
                        int temp = consoleMoved.orderInCanvas;
                        consoleMoved.orderInCanvas = tempConsoleList[index + 1].orderInCanvas;
                        tempConsoleList[index + 1].orderInCanvas = temp;
                        isSwapped = true;
                    }
                    else if (Canvas.GetLeft(tempConsoleList[index - 1]) > Canvas.GetLeft(consoleMoved))
                    {
                        int temp = consoleMoved.orderInCanvas;
                        consoleMoved.orderInCanvas = tempConsoleList[index - 1].orderInCanvas;
                        tempConsoleList[index - 1].orderInCanvas = temp;
                        isSwapped = true;
                    }
                }

                if (isSwapped)
                {
                    tempConsoleList = tempConsoleList.OrderBy(child => child.orderInCanvas).ToList();

                    for (int i = 0; i < tempConsoleList.Count; i++)
                    {
                        // The dragged console is left where the pointer put it; only the others
                        // snap to their slots.
                        if (tempConsoleList[i] != consoleMoved)
                        {
                            Canvas.SetLeft(tempConsoleList[i], i * ControlGap);
                        }
                    }

                    List<string> orderList = DriverInstance.getInstance().LoadAllOrder();

                    foreach (var item in epConsoleList)
                    {
                        // Indices beyond the saved list are skipped, so this step never adds
                        // entries to the saved order.
                        if (item.orderInCanvas < orderList.Count)
                        {
                            orderList[item.orderInCanvas] = item.devInfo.instanceID;
                        }
                    }

                    DriverInstance.getInstance().SaveAllOrder(orderList);
                }
            }
        }
        #endregion

        /// <summary>
        /// Returns null when no console has that endpoint; callers check for it.
        /// </summary>
        public EndpointConsole GetEndpointConsole(Guid audEndptUID)
        {
            return epConsoleList.Find(x => x.devInfo.audEndptUID == audEndptUID);
        }

        #endregion
    }
}

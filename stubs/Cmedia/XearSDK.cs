// Stand-in for the vendor's audio SDK (Cmedia.XearSDK), which talks to the device driver. It keeps
// the endpoints of the device file and their state in memory and reports changes through the
// registered callback, with the data in unmanaged memory as a driver would.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cmedia.XearSDK
{
    public enum CmCallbackType
    {
        CCT_Unknown,
        CCT_DeviceState,
        CCT_DefaultDevice,
        CCT_DefaultFormat,
        CCT_DeviceVolume,
        CCT_EffectValue,
        CCT_AudioSession,
        CCT_Foreground,
        CCT_PlaybackEnded,
        CCT_SystemDynamicLighting
    }

    public enum CmDeviceState
    {
        CDS_Active = 1,
        CDS_Disabled = 2,
        CDS_NotPresent = 4,
        CDS_Unplugged = 8
    }

    public enum CmDataType
    {
        CDT_None,
        CDT_Int,
        CDT_String,
        CDT_ProcessInfo
    }

    public enum CmDataFlow
    {
        CDF_Render,
        CDF_Capture
    }

    public enum CmLicenseCategory
    {
        CLC_SpeakerShifter,
        CLC_Equalizer10Bands,
        CLC_SmartVolume,
        CLC_SurroundMax,
        CLC_SurroundHeadphone,
        CLC_AIMagicVoice,
        CLC_REC_Effect
    }

    public delegate void CmFuncPtrCallback(CmCallbackType cbType, Guid audEndptUID, CmDataType datType, int arrLen, IntPtr arrDat, IntPtr usrDat);

    public struct EventSettings
    {
        public CmFuncPtrCallback Callback;
        public IntPtr UserData;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProcessInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FilePath;
    }

    public class CmEndpointInfo
    {
        public Guid audEndptUID;
        public string instanceID;
        public string displayName;
        public string controllerDisplayName;
        public int usbVendorID;
        public int usbProductID;
        public string usbDeviceInstanceID;
        public CmDataFlow dataFlow;
        public List<CmLicenseCategory> licenseCategoryList = new List<CmLicenseCategory>();
        public string string50;
    }

    public static class CmXearApi
    {
        private static EventSettings _eventSettings;
        private static readonly Dictionary<Guid, List<(string file, CancellationTokenSource cts)>> _sessions =
            new Dictionary<Guid, List<(string, CancellationTokenSource)>>();
        private static Timer _foregroundTimer;
        private static string _foregroundPath;

        static CmXearApi()
        {
            DeviceFile.Reloaded += previous =>
            {
                List<StubEndpoint> current = DeviceFile.Current.endpoints;
                foreach (var gone in previous.endpoints.Where(o => current.All(n => n.audEndptUID != o.audEndptUID)))
                    Raise(CmCallbackType.CCT_DeviceState, gone.audEndptUID, (int)CmDeviceState.CDS_NotPresent);
                foreach (var endpoint in current)
                {
                    var old = previous.endpoints.FirstOrDefault(o => o.audEndptUID == endpoint.audEndptUID);
                    if (old == null)
                        Raise(CmCallbackType.CCT_DeviceState, endpoint.audEndptUID, (int)CmDeviceState.CDS_Active);
                    if ((old?.isDefault ?? false) != endpoint.isDefault)
                        Raise(CmCallbackType.CCT_DefaultDevice, endpoint.audEndptUID);
                }
            };
        }

        /// <summary>Reads the device file and forgets the state kept in memory.</summary>
        public static void Open()
        {
            DeviceFile.Open();
        }

        public static CmEndpointInfo[] GetEndpoints()
        {
            lock (DeviceFile.Lock)
            {
                return DeviceFile.Current.endpoints.ToArray<CmEndpointInfo>();
            }
        }

        private static StubEndpoint Find(Guid uid)
        {
            return DeviceFile.Current.endpoints.FirstOrDefault(e => e.audEndptUID == uid);
        }

        /// <summary>A property that was never set reads 0; an unknown endpoint fails.</summary>
        public static bool GetIntProperty(Guid uid, string name, out int value)
        {
            value = 0;
            lock (DeviceFile.Lock)
            {
                var endpoint = Find(uid);
                if (endpoint == null || name == null) return false;
                endpoint.properties.TryGetValue(name, out value);
                return true;
            }
        }

        public static bool SetIntProperty(Guid uid, string name, int value)
        {
            lock (DeviceFile.Lock)
            {
                var endpoint = Find(uid);
                if (endpoint == null || name == null) return false;
                endpoint.properties[name] = value;
            }
            Raise(CmCallbackType.CCT_EffectValue, uid, name);
            return true;
        }

        public static bool GetVolume(Guid uid, out int percent, out bool mute)
        {
            percent = 0;
            mute = false;
            lock (DeviceFile.Lock)
            {
                var endpoint = Find(uid);
                if (endpoint == null) return false;
                percent = endpoint.volume;
                mute = endpoint.mute;
                return true;
            }
        }

        public static bool SetVolume(Guid uid, int percent)
        {
            lock (DeviceFile.Lock)
            {
                var endpoint = Find(uid);
                if (endpoint == null) return false;
                endpoint.volume = Math.Max(0, Math.Min(100, percent));
            }
            Raise(CmCallbackType.CCT_DeviceVolume, uid);
            return true;
        }

        public static bool SetMute(Guid uid, bool mute)
        {
            lock (DeviceFile.Lock)
            {
                var endpoint = Find(uid);
                if (endpoint == null) return false;
                endpoint.mute = mute;
            }
            Raise(CmCallbackType.CCT_DeviceVolume, uid);
            return true;
        }

        public static bool IsDefaultDevice(Guid uid)
        {
            lock (DeviceFile.Lock)
            {
                return Find(uid)?.isDefault ?? false;
            }
        }

        /// <summary>The file names of the endpoint's test playbacks.</summary>
        public static string[] GetAudioSessions(Guid uid)
        {
            lock (_sessions)
            {
                return _sessions.TryGetValue(uid, out var list) ? list.Select(s => s.file).ToArray() : new string[0];
            }
        }

        /// <summary>Plays a WAV file on the channels of the mask; it ends when the file's length has passed.</summary>
        public static bool PlayAudio(Guid uid, string file, uint channelMask, bool loop)
        {
            lock (DeviceFile.Lock)
            {
                if (Find(uid) == null || channelMask == 0) return false;
            }
            int durationMs = WavDurationMs(file);
            if (durationMs < 0) return false;

            var cts = new CancellationTokenSource();
            var session = (Path.GetFileName(file), cts);
            lock (_sessions)
            {
                if (!_sessions.TryGetValue(uid, out var list)) _sessions[uid] = list = new List<(string, CancellationTokenSource)>();
                list.Add(session);
            }
            Raise(CmCallbackType.CCT_AudioSession, uid);
            Task.Delay(durationMs, cts.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled) EndSession(uid, session);
            }, TaskScheduler.Default);
            return true;
        }

        public static bool StopAudio(Guid uid)
        {
            List<(string file, CancellationTokenSource cts)> stopped;
            lock (_sessions)
            {
                stopped = _sessions.TryGetValue(uid, out var list) ? list.ToList() : new List<(string, CancellationTokenSource)>();
            }
            foreach (var session in stopped)
            {
                session.cts.Cancel();
                EndSession(uid, session);
            }
            return true;
        }

        private static void EndSession(Guid uid, (string file, CancellationTokenSource cts) session)
        {
            lock (_sessions)
            {
                if (!_sessions.TryGetValue(uid, out var list) || !list.Remove(session)) return;
            }
            Raise(CmCallbackType.CCT_AudioSession, uid);
            Raise(CmCallbackType.CCT_PlaybackEnded, uid);
        }

        /// <summary>The length of a WAV file from its fmt and data chunks, or -1.</summary>
        private static int WavDurationMs(string file)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    if (new string(reader.ReadChars(4)) != "RIFF") return -1;
                    reader.ReadInt32();
                    if (new string(reader.ReadChars(4)) != "WAVE") return -1;
                    int byteRate = 0;
                    while (reader.BaseStream.Position <= reader.BaseStream.Length - 8)
                    {
                        string id = new string(reader.ReadChars(4));
                        int size = reader.ReadInt32();
                        if (id == "fmt ")
                        {
                            reader.ReadBytes(8);
                            byteRate = reader.ReadInt32();
                            reader.BaseStream.Seek(size - 12, SeekOrigin.Current);
                        }
                        else if (id == "data")
                        {
                            return byteRate > 0 ? (int)(size * 1000L / byteRate) : -1;
                        }
                        else
                        {
                            reader.BaseStream.Seek(size, SeekOrigin.Current);
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return -1;
        }

        public static void SetEventSettings(EventSettings settings)
        {
            _eventSettings = settings;
            _foregroundTimer?.Dispose();
            _foregroundTimer = null;
            if (settings.Callback != null && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                _foregroundTimer = new Timer(_ => CheckForeground(), null, 0, 500);
        }

        /// <summary>No licence server answers this stand-in: every activation is refused.</summary>
        public static bool ActivateLicense(string licenseGuid)
        {
            return false;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        private static void CheckForeground()
        {
            string path;
            try
            {
                GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
                using (var process = Process.GetProcessById((int)pid))
                    path = process.MainModule.FileName;
            }
            catch (Exception)
            {
                return; // the foreground program can be gone, or closed to this user
            }
            if (path == _foregroundPath) return;
            _foregroundPath = path;
            Raise(CmCallbackType.CCT_Foreground, new ProcessInfo { FilePath = path });
        }

        private static void Raise(CmCallbackType type, Guid uid, params int[] data)
        {
            Dispatch(type, uid, data.Length == 0 ? CmDataType.CDT_None : CmDataType.CDT_Int, data.Length, () =>
            {
                IntPtr ptr = Marshal.AllocHGlobal(sizeof(int) * data.Length);
                Marshal.Copy(data, 0, ptr, data.Length);
                return (ptr, new IntPtr[0]);
            });
        }

        private static void Raise(CmCallbackType type, Guid uid, string text)
        {
            Dispatch(type, uid, CmDataType.CDT_String, 1, () =>
            {
                IntPtr str = Marshal.StringToHGlobalUni(text);
                IntPtr ptr = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(ptr, str);
                return (ptr, new[] { str });
            });
        }

        private static void Raise(CmCallbackType type, ProcessInfo info)
        {
            Dispatch(type, Guid.Empty, CmDataType.CDT_ProcessInfo, 1, () =>
            {
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<ProcessInfo>());
                Marshal.StructureToPtr(info, ptr, false);
                return (ptr, new IntPtr[0]);
            });
        }

        // Calls back from a worker thread, as the driver does, and frees the data after the call.
        private static void Dispatch(CmCallbackType type, Guid uid, CmDataType datType, int arrLen, Func<(IntPtr data, IntPtr[] more)> alloc)
        {
            EventSettings settings = _eventSettings;
            if (settings.Callback == null) return;
            Task.Run(() =>
            {
                var (data, more) = alloc();
                try
                {
                    settings.Callback(type, uid, datType, arrLen, arrLen == 0 ? IntPtr.Zero : data, settings.UserData);
                }
                finally
                {
                    foreach (IntPtr ptr in more) Marshal.FreeHGlobal(ptr);
                    Marshal.FreeHGlobal(data);
                }
            });
        }
    }
}

/*
 * Wraps the static CmXearApi so that the rest of the program reaches the audio SDK through one
 * instance. The constructor opens the SDK, so an instance must exist before the other calls here
 * are used. Most methods pass an endpoint GUID straight through to the SDK. GetJackDeviceList
 * copies the SDK's endpoints into JackDeviceInfo objects, and ToCSWrappedArray turns the raw
 * buffers of SDK callbacks into managed arrays. Volume and mute both come from the one SDK
 * GetVolume call, and each getter discards the other output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Cmedia.XearSDK;
using ElmeZa.UI.Driver.DeviceInfo;
using ElmeZa.UI.Helpers;

namespace ElmeZa.UI.Driver
{
    /// <summary>
    /// The program's access to the audio SDK.
    /// </summary>
    public class XearSdkService
    {
        public XearSdkService()
        {
            CmXearApi.Open();
        }

        public List<JackDeviceInfo> GetJackDeviceList()
        {
            // Builds a new list of new JackDeviceInfo objects on each call, assigning each field
            // from the SDK endpoint.
            return CmXearApi.GetEndpoints().Select(x => new JackDeviceInfo
            {
                audEndptUID = x.audEndptUID,
                instanceID = x.instanceID,
                displayName = x.displayName,
                controllerDisplayName = x.controllerDisplayName,
                usbVendorID = x.usbVendorID,
                usbProductID = x.usbProductID,
                usbDeviceInstanceID = x.usbDeviceInstanceID,
                dataFlow = x.dataFlow,
                licenseCategoryList = x.licenseCategoryList,
                string50 = x.string50
            }).ToList();
        }

        public void SetEventSettings(EventSettings eventSettings)
        {
            CmXearApi.SetEventSettings(eventSettings);
        }

        /// <summary>
        /// Turns the callback's data into int[], string[] or ProcessInfo[]. Events without data
        /// (length 0) give an empty array. False for an unknown type or missing data.
        /// </summary>
        public bool ToCSWrappedArray(CmDataType datType, int arrLen, IntPtr arrDat, out object csArrDat)
        {
            csArrDat = null;
            // Rejects a negative length and a positive length with a null pointer. A length of 0
            // with a null pointer is accepted and gives an empty array for every known type.
            if (arrLen < 0 || (arrLen > 0 && arrDat == IntPtr.Zero)) return false;

            switch (datType)
            {
                case CmDataType.CDT_None:
                    // Ignores arrLen and arrDat: the result for this type is always an empty
                    // object[].
                    csArrDat = new object[0];
                    return true;
                case CmDataType.CDT_Int:
                    int[] ints = new int[arrLen];
                    // Marshal.Copy is skipped at length 0, so a null pointer is never passed to
                    // it.
                    if (arrLen > 0) Marshal.Copy(arrDat, ints, 0, arrLen);
                    csArrDat = ints;
                    return true;
                case CmDataType.CDT_String:
                    string[] strings = new string[arrLen];
                    for (int i = 0; i < arrLen; i++)
                    {
                        // arrDat points to an array of pointers, one per string. Element i sits i
                        // * IntPtr.Size bytes in (16 for i = 2 in a 64-bit process), and each
                        // element points to a UTF-16 string; a null element gives null.
                        strings[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(arrDat, i * IntPtr.Size));
                    }
                    csArrDat = strings;
                    return true;
                case CmDataType.CDT_ProcessInfo:
                    int size = Marshal.SizeOf<ProcessInfo>();
                    ProcessInfo[] infos = new ProcessInfo[arrLen];
                    for (int i = 0; i < arrLen; i++)
                    {
                        // The structures lie back to back, so with a structure size of, say, 24
                        // bytes, element 2 is read from arrDat + 48.
                        infos[i] = Marshal.PtrToStructure<ProcessInfo>(arrDat + i * size);
                    }
                    csArrDat = infos;
                    return true;
                default:
                    LogHelper.Warning($"ToCSWrappedArray(): unknown data type {datType}");
                    return false;
            }
        }

        public bool GetProperty(Guid audEndptUID, string propertyName, out int value)
        {
            return CmXearApi.GetIntProperty(audEndptUID, propertyName, out value);
        }

        public bool SetProperty(Guid audEndptUID, string propertyName, int value)
        {
            bool result = CmXearApi.SetIntProperty(audEndptUID, propertyName, value);
            // Only the setter logs a failure; GetProperty returns false without logging.
            if (!result) LogHelper.Warning($"SetProperty({audEndptUID}, {propertyName}, {value}) failed");
            return result;
        }

        /// <summary>
        /// The volume in percent.
        /// </summary>
        public bool GetVolume(Guid audEndptUID, out int volume)
        {
            // The mute output is discarded here; GetMute makes the same call and keeps only the
            // mute flag.
            return CmXearApi.GetVolume(audEndptUID, out volume, out _);
        }

        public bool SetVolume(Guid audEndptUID, int volume)
        {
            return CmXearApi.SetVolume(audEndptUID, volume);
        }

        public bool GetMute(Guid audEndptUID, out bool mute)
        {
            return CmXearApi.GetVolume(audEndptUID, out _, out mute);
        }

        public bool SetMute(Guid audEndptUID, bool mute)
        {
            return CmXearApi.SetMute(audEndptUID, mute);
        }

        public bool IsDefaultDevice(Guid audEndptUID)
        {
            return CmXearApi.IsDefaultDevice(audEndptUID);
        }

        public string[] GetAudioSessions(Guid audEndptUID)
        {
            return CmXearApi.GetAudioSessions(audEndptUID);
        }

        public bool ActivateLicense(string licenseGuid)
        {
            return CmXearApi.ActivateLicense(licenseGuid);
        }
    }
}

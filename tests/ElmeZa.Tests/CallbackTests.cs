/*
 * Checks that events from the stubbed SDKs reach the callbacks registered through the driver, and
 * that the driver turns unmanaged callback data into managed arrays. The first two tests wait on a
 * BlockingCollection because the stubs call back from worker threads. The third feeds hand-built
 * unmanaged buffers straight to the converters.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

using Cmedia.CmHidra;
using Cmedia.XearSDK;
using ElmeZa.UI.Driver;
using Xunit;

namespace ElmeZa.Tests
{
    public class CallbackTests
    {
        [Fact]
        public void EffectChangeReachesTheCallbackAsItsPropertyName()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                var received = new BlockingCollection<(CmCallbackType, Guid, object)>();
                CmFuncPtrCallback callback = (type, uid, datType, len, data, usr) =>
                {
                    // Runs on the stub's worker thread, where a failed Assert does not reach
                    // xUnit; it only shows up as TryTake timing out below.
                    Assert.True(driver.XearSdkService.ToCSWrappedArray(datType, len, data, out object array));
                    received.Add((type, uid, array));
                };
                driver.XearSdkService.SetEventSettings(new EventSettings { Callback = callback, UserData = new IntPtr(1) });
                try
                {
                    driver.XearSdkService.SetProperty(TestDevices.Render, "Enable_EQ10_GFX", 1);
                    // The stub raises CCT_EffectValue with the property name as a one-element
                    // string array, which the two asserts below expect.
                    Assert.True(received.TryTake(out var evt, 5000));
                    Assert.Equal((CmCallbackType.CCT_EffectValue, TestDevices.Render), (evt.Item1, evt.Item2));
                    Assert.Equal(new[] { "Enable_EQ10_GFX" }, (string[])evt.Item3);
                }
                finally
                {
                    // The stub keeps event settings in static state, so clearing them stops this
                    // closure from getting later tests' events and disposes the stub's
                    // foreground-window timer.
                    driver.XearSdkService.SetEventSettings(new EventSettings());
                }
            }
        }

        [Fact]
        public void BatteryReportReachesTheHidCallback()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                var received = new BlockingCollection<byte[]>();
                driver.SetHIDEventCallback((uid, evt, datType, len, data, usr) =>
                {
                    Assert.True(driver.HidSdkService.ToCsWrapArray(datType, len, data, out dynamic bytes));
                    received.Add((byte[])bytes);
                });
                // Registering is the only trigger: the stub sends each device's battery report as
                // soon as a callback is registered, as report ID 85, battery ID 101, the battery
                // value, then the charging value.
                Assert.True(received.TryTake(out byte[] report, 5000));
                Assert.Equal(new byte[] { 85, 101, 42, 1 }, report);
            }
        }

        [Fact]
        public void CallbackDataConverts()
        {
            var sdk = new XearSdkService();

            // Room for two ints, filled with 4 and 7 below; the HID check at the end reads the
            // same buffer as bytes.
            IntPtr ints = Marshal.AllocHGlobal(8);
            IntPtr text = Marshal.StringToHGlobalUni("Enable_AIMAGICVOICE");
            // A CDT_String payload is an array of pointers to UTF-16 strings, the layout the
            // stub's string Raise builds; here it holds one pointer, to text.
            IntPtr strings = Marshal.AllocHGlobal(IntPtr.Size);
            IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<ProcessInfo>());
            try
            {
                Marshal.Copy(new[] { 4, 7 }, 0, ints, 2);
                Assert.True(sdk.ToCSWrappedArray(CmDataType.CDT_Int, 2, ints, out object intArray));
                Assert.Equal(new[] { 4, 7 }, (int[])intArray);

                Marshal.WriteIntPtr(strings, text);
                Assert.True(sdk.ToCSWrappedArray(CmDataType.CDT_String, 1, strings, out object stringArray));
                Assert.Equal(new[] { "Enable_AIMAGICVOICE" }, (string[])stringArray);

                Marshal.StructureToPtr(new ProcessInfo { FilePath = @"C:\Games\game.exe" }, info, false);
                Assert.True(sdk.ToCSWrappedArray(CmDataType.CDT_ProcessInfo, 1, info, out object infoArray));
                Assert.Equal(@"C:\Games\game.exe", ((ProcessInfo[])infoArray)[0].FilePath);

                // Default-device and volume events carry no data and must still dispatch.
                Assert.True(sdk.ToCSWrappedArray(CmDataType.CDT_None, 0, IntPtr.Zero, out object none));
                Assert.Empty((Array)none);
                Assert.True(sdk.ToCSWrappedArray(CmDataType.CDT_Int, 0, IntPtr.Zero, out object noInts));
                Assert.Empty((int[])noInts);

                // A non-zero length with a null pointer, and an unknown data type, must both be
                // refused rather than read.
                Assert.False(sdk.ToCSWrappedArray(CmDataType.CDT_Int, 1, IntPtr.Zero, out _));
                Assert.False(sdk.ToCSWrappedArray((CmDataType)99, 1, ints, out _));

                var hid = new HidSdkService();
                Assert.True(hid.ToCsWrapArray(CmDataType2.Byte, 2, ints, out dynamic bytes));
                // The int 4 is stored little-endian as 04 00 00 00, so the first two bytes read
                // back as 4 and 0.
                Assert.Equal(new byte[] { 4, 0 }, (byte[])bytes);
                Assert.False(hid.ToCsWrapArray(CmDataType2.Byte, 3, IntPtr.Zero, out _));
            }
            finally
            {
                Marshal.FreeHGlobal(ints);
                Marshal.FreeHGlobal(text);
                Marshal.FreeHGlobal(strings);
                Marshal.FreeHGlobal(info);
            }
        }
    }
}

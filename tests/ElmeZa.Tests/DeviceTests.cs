/*
 * Drives a DriverInstance against the stubbed devices that TestDevices sets up and checks its
 * device logic. It covers which jacks share a HID, saved order and show settings, and how effect
 * properties map to HID status bits. It also covers the hardware button, head-tracking reset,
 * property key names and INI reading. The default device file gives three jacks: Render and
 * Capture on one HID, and Other with none. Results are read back through the stub, as the last HID
 * output report or as endpoint properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cmedia.CmHidra;
using Cmedia.XearSDK;
using ElmeZa.UI.Helpers;
using ElmeZa.UI.Driver.Settings;
using Xunit;

namespace ElmeZa.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void JacksOfOneUsbDeviceShareItsHid()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();

                var jacks = driver.GetDeviceList();
                Assert.Equal(3, jacks.Count);
                Assert.Equal(TestDevices.Hid, jacks.Single(x => x.audEndptUID == TestDevices.Render).HeadTrackingHIDGuid);
                Assert.Equal(TestDevices.Hid, jacks.Single(x => x.audEndptUID == TestDevices.Capture).HeadTrackingHIDGuid);
                // Other has no HID, shown as Guid.Empty, yet FindJacksByHID(Guid.Empty) below
                // finds nothing, so an empty GUID is not matched against it.
                Assert.Equal(Guid.Empty, jacks.Single(x => x.audEndptUID == TestDevices.Other).HeadTrackingHIDGuid);
                Assert.Equal(new[] { TestDevices.Render, TestDevices.Capture }, driver.FindJacksByHID(TestDevices.Hid).Select(x => x.audEndptUID));
                Assert.Empty(driver.FindJacksByHID(Guid.Empty));
                Assert.True(driver.IsAnyCMediaDevice());
            }
            // A device file of just braces gives no endpoints, so no device is found.
            using (var none = new TestDevices("{}"))
            {
                Assert.False(none.NewDriver().IsAnyCMediaDevice());
            }
        }

        [Fact]
        public void OrderShowAndGuideAreKeptAcrossInstances()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                Assert.Empty(driver.LoadAllOrder());
                // -1 means the endpoint's show flag was never saved; saved values read back as 1
                // for true and 0 for false.
                Assert.Equal(-1, driver.LoadEndpointShow("render"));

                var order = new List<string> { "other", "render" };
                driver.SaveAllOrder(order);
                // Changing the list after saving must not change what a new driver reads back.
                order.Add("changed by the caller");
                driver.SaveEndpointShow("render", true);
                driver.SaveEndpointShow("other", false);
                driver.SaveIsDisableMainGuide(true);

                var reopened = devices.NewDriver();
                Assert.Equal(new[] { "other", "render" }, reopened.LoadAllOrder());
                Assert.Equal(1, reopened.LoadEndpointShow("render"));
                Assert.Equal(0, reopened.LoadEndpointShow("other"));
                Assert.Equal(-1, reopened.LoadEndpointShow("capture"));
                Assert.True(reopened.LoadIsDisableMainGuide());
            }
        }

        [Fact]
        public void HidStatusBitsFollowThePropertiesBothWays()
        {
            // Starts the render jack with Enable_EQ10_GFX already on in the device file, so the
            // status byte carries the EQ as well as the speaker shifter.
            string eqOn = TestDevices.DefaultDevices.Replace("'instanceID': 'render',", "'instanceID': 'render', 'properties': { 'Enable_EQ10_GFX': 1 },");
            using (var devices = new TestDevices(eqOn))
            {
                var driver = devices.NewDriver();

                driver.XearSdkService.SetProperty(TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX", 1);
                driver.SetHIDStatusByAudioUid(TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX", 1);
                // The assertions imply bit 0 is the speaker shifter and bit 1 the EQ: 0b11 with
                // both on, 0b10 once the shifter is off.
                Assert.Equal(new byte[] { 237, 0b11 }, CmHidApi.GetLastOutputReport(TestDevices.Hid));
                driver.XearSdkService.SetProperty(TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX", 0);
                driver.SetHIDStatusByAudioUid(TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX", 0);
                Assert.Equal(new byte[] { 237, 0b10 }, CmHidApi.GetLastOutputReport(TestDevices.Hid));
                // A property name outside the table leaves the last report as it was.
                driver.SetHIDStatusByAudioUid(TestDevices.Render, "NOT_IN_TABLE", 1);
                Assert.Equal(new byte[] { 237, 0b10 }, CmHidApi.GetLastOutputReport(TestDevices.Hid));

                // The reverse direction: status 0b101 turns on the shifter (bit 0) and adaptive
                // volume (bit 2) of the render jack and clears the EQ the file had on; the capture
                // jack's mic EQ reads 0.
                driver.OnHID_PropertyChanged(TestDevices.Hid, 0b101);
                Assert.Equal(1, Property(driver, TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX"));
                Assert.Equal(0, Property(driver, TestDevices.Render, "Enable_EQ10_GFX"));
                Assert.Equal(1, Property(driver, TestDevices.Render, "Enable_ADAPTIVEVOLUME_GFX"));
                Assert.Equal(0, Property(driver, TestDevices.Capture, "Enable_MIC_EQ10_GFX"));
            }
        }

        [Fact]
        public void HardwareButtonTogglesSpeakerShifter()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                var render = driver.GetDeviceList().Single(x => x.audEndptUID == TestDevices.Render);

                // Each press flips the shifter, 0 to 1 and back; with the EQ off, the status byte
                // is just bit 0.
                driver.OnHID_PropertyControl(render);
                Assert.Equal(1, Property(driver, TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX"));
                Assert.Equal(new byte[] { 237, 1 }, CmHidApi.GetLastOutputReport(TestDevices.Hid));

                driver.OnHID_PropertyControl(render);
                Assert.Equal(0, Property(driver, TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX"));
                Assert.Equal(new byte[] { 237, 0 }, CmHidApi.GetLastOutputReport(TestDevices.Hid));
            }
        }

        [Fact]
        public void HeadTrackingResetRecentersOnlyJacksWithHid()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                driver.XearSdkService.SetProperty(TestDevices.Render, "HeadTracking_OrientationYaw", 30);
                driver.XearSdkService.SetProperty(TestDevices.Other, "HeadTracking_OrientationYaw", 30);

                // Render has a HID and is reset to yaw 0; Other has none and keeps its 30.
                driver.HeadTrackingReset();

                Assert.Equal(0, Property(driver, TestDevices.Render, "HeadTracking_OrientationYaw"));
                Assert.Equal(30, Property(driver, TestDevices.Other, "HeadTracking_OrientationYaw"));
            }
        }

        [Fact]
        public void PropertyKeyNamesFollowTheTable()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                string key = null;
                driver.GetPropertyKeyName(CmDataFlow.CDF_Render, CmLicenseCategory.CLC_Equalizer10Bands, ref key);
                Assert.Equal("Enable_EQ10_GFX", key);
                driver.GetPropertyKeyName(CmDataFlow.CDF_Capture, CmLicenseCategory.CLC_Equalizer10Bands, ref key);
                Assert.Equal("Enable_MIC_EQ10_GFX", key);
                // Capture REC_Effect maps to the same key as the capture equalizer.
                driver.GetPropertyKeyName(CmDataFlow.CDF_Capture, CmLicenseCategory.CLC_REC_Effect, ref key);
                Assert.Equal("Enable_MIC_EQ10_GFX", key);
            }
        }

        [Fact]
        public void IniSectionComesFromTheKeysBeforeTheFirstSection()
        {
            using (var devices = new TestDevices())
            {
                string path = System.IO.Path.Combine(devices.Folder, "MagicVoice2.ini");
                Assert.Equal("Settings", new IniFileHelper(path).ReadString("ProfileName", "Settings", null));

                // One key before the first section, then two sections with the same key; the
                // spaces around = must be trimmed for Custom and Cartoon to match.
                System.IO.File.WriteAllText(path, "ProfileName = Custom\n[Settings]\nLastTarget=Man\n; note\n[Custom]\nLastTarget = Cartoon\n");
                var ini = new IniFileHelper(path);
                string section = ini.ReadString("ProfileName", "Settings", null);
                Assert.Equal("Custom", section);
                Assert.Equal("Cartoon", ini.ReadString("LastTarget", "", section));
                Assert.Equal("Man", ini.ReadString("LastTarget", "", "Settings"));
                // A null section reads only the keys before the first section, which have no
                // LastTarget, so the default comes back.
                Assert.Equal("", ini.ReadString("LastTarget", "", null));
            }
        }

        [Fact]
        public void SettingsAreReadFromTheShippedFiles()
        {
            // Builds no TestDevices, so the expected values are whatever configuration
            // ConfigManager loads on its own; changing those files changes these numbers.
            var config = new ConfigManager();
            Assert.Equal(0x0D8C, config.LoadDeviceVIDPID(isPID: false));
            Assert.Equal(0x017E, config.LoadDeviceVIDPID(isPID: true));
            Assert.Equal("", config.jsonAppConfig.LicenseGUID);
            Assert.Equal("FWUpdater.exe", config.LoadFWUpdateConfig().ApplicationAddress);
        }

        /// <summary>
        /// Fails the test if the read fails, then returns the value; a property never set reads 0
        /// in the stub, so 0 does not prove it was written.
        /// </summary>
        internal static int Property(ElmeZa.UI.Driver.DriverInstance driver, Guid uid, string name)
        {
            Assert.True(driver.XearSdkService.GetProperty(uid, name, out int value));
            return value;
        }
    }
}

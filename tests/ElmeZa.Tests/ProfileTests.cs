using System.IO;
using System.Linq;

using ElmeZa.UI.Driver.Profiles;
using ElmeZa.UI.EffectControls.RecordingEffect;
using Xunit;
using static ElmeZa.Tests.DeviceTests;

namespace ElmeZa.Tests
{
    public class ProfileTests
    {
        [Fact]
        public void AppliedProfileRestoresItsValues()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                var sdk = driver.XearSdkService;
                sdk.SetProperty(TestDevices.Render, "Enable_EQ10_GFX", 1);
                sdk.SetProperty(TestDevices.Capture, "Enable_MIC_EQ10_GFX", 1);
                driver.SaveProfile("Game");

                sdk.SetProperty(TestDevices.Render, "Enable_EQ10_GFX", 0);
                sdk.SetProperty(TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX", 1);
                sdk.SetProperty(TestDevices.Capture, "Enable_MIC_EQ10_GFX", 0);
                Assert.True(driver.CheckProfileChanged(TestDevices.Render, "Enable_EQ10_GFX"));
                Assert.True(driver.IsCurrentProfileChanged);

                Assert.True(driver.ProfileChanged("Game"));
                Assert.Equal(1, Property(driver, TestDevices.Render, "Enable_EQ10_GFX"));
                Assert.Equal(0, Property(driver, TestDevices.Render, "Enable_SPEAKERSHIFTER_LFX"));
                Assert.Equal(1, Property(driver, TestDevices.Capture, "Enable_MIC_EQ10_GFX"));
                Assert.Equal("Game", driver.CurrentProfileName);
                Assert.False(driver.IsCurrentProfileChanged);
                Assert.False(driver.ProfileChanged("Unknown"));
            }
        }

        [Fact]
        public void OnlyADifferingTablePropertyOfTheEndpointChangesTheProfile()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                var sdk = driver.XearSdkService;
                driver.SaveProfile("Music");

                // Equal to the profile, outside the table, or not a category of the endpoint.
                Assert.False(driver.CheckProfileChanged(TestDevices.Render, "Enable_EQ10_GFX"));
                sdk.SetProperty(TestDevices.Render, "ADAPTIVEVOLUME_LEVEL", 30);
                Assert.False(driver.CheckProfileChanged(TestDevices.Render, "ADAPTIVEVOLUME_LEVEL"));
                sdk.SetProperty(TestDevices.Render, "Enable_Channel_COPY_LFX", 1);
                Assert.False(driver.CheckProfileChanged(TestDevices.Render, "Enable_Channel_COPY_LFX"));
                Assert.False(driver.IsCurrentProfileChanged);

                sdk.SetProperty(TestDevices.Capture, "Enable_MIC_EQ10_GFX", 1);
                Assert.True(driver.CheckProfileChanged(TestDevices.Capture, "Enable_MIC_EQ10_GFX"));
                Assert.True(driver.IsCurrentProfileChanged);
            }
        }

        [Fact]
        public void ProfilesEntriesHotKeysAndLanguageSurviveANewInstance()
        {
            using (var devices = new TestDevices())
            {
                var driver = devices.NewDriver();
                Assert.False(driver.LoadHotKey());
                driver.SaveProfile("Game");
                driver.SaveProfile("Movie");
                driver.DeleteProfile("Movie");
                var game = new AutoSwitchTemplate { widgetName = "Game", appPath = @"C:\game.exe", icon = "game.png", bindingProfileName = "Game" };
                var chat = new AutoSwitchTemplate { widgetName = "Chat", appPath = @"C:\chat.exe", icon = "chat.png", bindingProfileName = "Game" };
                driver.SaveAutoSwitchConfig(game);
                driver.SaveAutoSwitchConfig(chat);
                game.bindingProfileName = "Edited";
                driver.SaveAutoSwitchConfig(game);
                driver.DeleteAutoSwitchConfig(chat);
                driver.SaveLanguage("zh-TW");

                var reopened = devices.NewDriver();
                Assert.Equal(new[] { "Game" }, reopened.GetProfileNames());
                var entry = Assert.Single(reopened.AutoSwitchCollection);
                Assert.Equal((@"C:\game.exe", "Edited"), (entry.appPath, entry.bindingProfileName));
                Assert.Equal(Path.Combine(devices.Folder, "AutoSwitchIcons", "game.png"), reopened.LoadAutoSwitchIcon(entry.icon));
                Assert.Equal("zh-TW", reopened.LoadLanguage());

                File.WriteAllText(Path.Combine(devices.Folder, "UserData.json"),
                    "{ 'HotKeys': [ { 'modifiers': 2, 'virtualKey': 112, 'profileName': 'Game' } ] }");
                var withHotKey = devices.NewDriver();
                Assert.True(withHotKey.LoadHotKey());
                Assert.Equal("Game", withHotKey.HotKeyList.Single().profileName);
            }
        }

        [Fact]
        public void RecordingEffectIsOffOnlyInModeNone()
        {
            using (var devices = new TestDevices())
            {
                devices.NewDriver();
                var handler = new RecordingEffectHandler(TestDevices.Capture);
                Assert.False(handler.IsEnabled());
                handler.SetMode(RecordingEffectMode.AINR);
                Assert.True(handler.IsEnabled());
                handler.SetMode(RecordingEffectMode.None);
                Assert.False(handler.IsEnabled());
            }
        }
    }
}

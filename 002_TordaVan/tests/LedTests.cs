using System;
using System.IO;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.CmLED;
using TordaVan.Driver.Settings;
using Xunit;
using static Zalrerel.CmLED;

namespace TordaVan.Tests
{
    /// <summary>LedSdkService over CmLEDSDK and the cmled stand-in (default device 0D8C:0337).</summary>
    public class LedTests
    {
        [Fact]
        public void DisableLed_TurnsOffTheDeviceOfTheVid()
        {
            var sdk = new CmLEDSDK();
            using (var led = new LedSdkService(() => "0x0D8C", () => sdk))
            {
                Assert.True(led.GetDevice(out Guid[] devUids));
                Guid devUid = Assert.Single(devUids);
                Assert.True(sdk.EnableLedSolidColorMode(devUid, 0x20A0FF));
                Assert.True(led.GetProperty(devUid, "Mode", out int[] mode));
                Assert.Equal((int)CmLedMode.SolidColor, mode[0]);

                Assert.True(led.DisableLed(devUid));
                Assert.True(led.GetProperty(devUid, "Mode", out mode));
                Assert.Equal((int)CmLedMode.Off, mode[0]);
            }
        }

        [Fact]
        public void AVidWithoutDevices_GivesAnEmptyListAndNoLed()
        {
            using (var led = new LedSdkService(() => "1234"))
            {
                Assert.False(led.GetDevice(out Guid[] devUids));
                Assert.Empty(devUids);
                Assert.False(led.DisableLed(Guid.Empty));
            }
        }

        [Fact]
        public void LedConfig_IsKeptInLedJson()
        {
            string configDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tv-led-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                new ConfigManager(configDir, configDir).SaveLEDConfig(new JsonLEDConfig { Enable = 1, ColorR = 255, ColorB = 64, Mode = 2, Speed = 80 });
                var loaded = new ConfigManager(configDir, configDir).LoadLEDConfig();
                Assert.True(File.Exists(Path.Combine(configDir, "LED.json")));
                Assert.Equal(new[] { 1, 255, 0, 64, 2, 80 }, new[] { loaded.Enable, loaded.ColorR, loaded.ColorG, loaded.ColorB, loaded.Mode, loaded.Speed });
            }
            finally
            {
                Directory.Delete(configDir, true);
            }
        }
    }
}

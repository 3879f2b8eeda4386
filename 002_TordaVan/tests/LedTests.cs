/*
 * Checks LedSdkService against the native CmLED library: finding the device of a VID, turning its
 * LED off, and reading back the mode, dwell time and colours the library keeps. Two tests pass a
 * single CmLEDSDK instance as the factory's result. The test can then set modes directly on the
 * SDK and read them through the service's GetProperty for the same device.
 */
using System;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Driver.CmLED;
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
                // Solid colour is set first, so the Off read after DisableLed shows a change made
                // by the service.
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
                // The VID 1234 lists no device, so GetDevice fails and still returns an empty
                // array rather than null.
                Assert.False(led.GetDevice(out Guid[] devUids));
                Assert.Empty(devUids);
                Assert.False(led.DisableLed(Guid.Empty));
            }
        }

        /// <summary>LEDControl's sequential mode: the steps from black up to the colour, each held for the dwell time.</summary>
        [Fact]
        public void SequentialMode_KeepsTheStepsFromBlackAndTheDwellTime()
        {
            var sdk = new CmLEDSDK();
            using (var led = new LedSdkService(() => "0D8C", () => sdk))
            {
                Assert.True(led.GetDevice(out Guid[] devUids));
                // GetLedColorLerp yields the steps between two colours with both ends included,
                // and only the ends are checked here.
                Assert.True(sdk.GetLedColorLerp(0x000000, 0xFF0000, out int[] colors));
                Assert.Equal(new[] { 0x000000, 0xFF0000 }, new[] { colors[0], colors[colors.Length - 1] });
                Assert.True(sdk.EnableLedSequentialMode(devUids[0], 510, colors));
                Assert.True(led.GetProperty(devUids[0], "Mode", out int[] mode));
                Assert.True(led.GetProperty(devUids[0], "DwellTime", out int[] dwell));
                Assert.True(led.GetProperty(devUids[0], "Colors", out int[] kept));
                Assert.Equal(new[] { (int)CmLedMode.Sequential, 510 }, new[] { mode[0], dwell[0] });
                // The whole colour array is kept in order, not just its first and last entries.
                Assert.Equal(colors, kept);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using TordaVan.Driver.Settings;
using Xunit;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.Tests
{
    /// <summary>
    /// Runs alone: other tests expect the CmXearSDK stand-in afresh after their Deinitialize.
    /// </summary>
    [CollectionDefinition("CmXearSDK alone", DisableParallelization = true)]
    public class CmXearSDKAloneCollection { }

    /// <summary>
    /// DriverInstance over the CmXearSDK and CmHIDSDK stand-ins (their default devices: one USB
    /// device with a render and a capture endpoint, a Xear HID endpoint and a head tracker).
    /// </summary>
    [Collection("CmXearSDK alone")]
    public class DriverInstanceTests : IDisposable
    {
        private static readonly DriverInstance driver = DriverInstance.getInstance();
        private static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tv-drv-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Both stand-ins start afresh for each test (their state goes with the last Deinitialize).
        /// </summary>
        public DriverInstanceTests()
        {
            XearSDK.Initialize(out CmErr err);
            driver.HIDSDKInit();
            driver.RebuildAllDeviceList();
            driver.configManager = new ConfigManager(baseDir, tempDir);
        }

        public void Dispose()
        {
            driver.HIDSDKUninit();
            XearSDK.Deinitialize(out CmErr err);
            Directory.Delete(tempDir, true);
        }

        private static JackDeviceInfo Device(CmDataFlow dataFlow)
        {
            return driver.GetDeviceList().Single(x => x.dataFlow == dataFlow);
        }

        private static int Read(JackDeviceInfo dev, string prop)
        {
            Assert.True(XearSDK.GetProperty(dev.audEndptUID, prop, out int value, out CmErr err));
            return value;
        }

        private static byte HIDStatus(IntPtr hidObj, CMHIDCategory category)
        {
            Assert.True(HIDSDK.GetStatus(hidObj, category, out byte value, out HIDSDK.CmHIDErr err));
            return value;
        }

        [Fact]
        public void DeviceList_HasTheSdkFieldsAndTheHIDHandlesOfItsUsbDevice()
        {
            var render = Device(CmDataFlow.CDF_Render);
            var capture = Device(CmDataFlow.CDF_Capture);
            Assert.Equal(2, driver.GetDeviceList().Count);
            Assert.Equal("Headphones", render.displayName);
            Assert.Equal(CmJackType.CJT_Headphone, render.jackType);
            Assert.Equal(0x0D8C, render.usbVendorID);
            Assert.Equal("CMA196", render.string50);
            Assert.Equal(2, render.channelCount);
            Assert.StartsWith("SWD\\MMDEVAPI\\", render.instanceID);
            Assert.Contains(CmLicenseCategory.CLC_HeadTracking, render.licenseCategoryList);
            Assert.Equal(1, capture.channelCount);

            Assert.NotEqual(IntPtr.Zero, render.ZalreRelHIDObj);
            Assert.Equal(render.ZalreRelHIDObj, render.ZalreRelLEDObj);
            Assert.NotEqual(IntPtr.Zero, render.HeadTrackingHIDObj);
            Assert.NotEqual(render.ZalreRelHIDObj, render.HeadTrackingHIDObj);
            Assert.Equal(IntPtr.Zero, render.ZalreRel108DHIDObj);
            Assert.Equal(render.HeadTrackingHIDObj, capture.HeadTrackingHIDObj);
            Assert.Equal(new byte[] { 3, 4, 5 }, driver.GetSupportedList(render.ZalreRelHIDObj));
            Assert.Empty(driver.GetSupportedList(render.HeadTrackingHIDObj));
        }

        [Fact]
        public void OrderAndShow_AreKeptForTheNextStart()
        {
            driver.SaveAllOrder(new List<string> { "B", "A" });
            driver.SaveEndpointShow("A", false);
            driver.SaveEndpointShow("B", true);

            driver.configManager = new ConfigManager(baseDir, tempDir);
            Assert.Equal(new List<string> { "B", "A" }, driver.LoadAllOrder());
            Assert.Equal(0, driver.LoadEndpointShow("A"));
            Assert.Equal(1, driver.LoadEndpointShow("B"));
            Assert.Equal(-1, driver.LoadEndpointShow("C"));
        }

        [Fact]
        public void SupportedEffects_FollowTheScreenOrderAndNeedAnEnableProperty()
        {
            var dev = new JackDeviceInfo { dataFlow = CmDataFlow.CDF_Capture };
            dev.licenseCategoryList.AddRange(new[] { CmLicenseCategory.CLC_AINoiseReduction, CmLicenseCategory.CLC_NoiseGate,
                CmLicenseCategory.CLC_AIMagicVoice, CmLicenseCategory.CLC_Equalizer10Bands });
            var list = new List<CmLicenseCategory>();
            driver.GetOrderedSupportedEffectList(dev, ref list);
            Assert.Equal(new[] { CmLicenseCategory.CLC_Equalizer10Bands, CmLicenseCategory.CLC_AIMagicVoice,
                CmLicenseCategory.CLC_AINoiseReduction }, list.ToArray());
        }

        [Fact]
        public void HIDStatus_GoesToTheDeviceAndComesBackToTheDriver()
        {
            var render = Device(CmDataFlow.CDF_Render);
            IntPtr hid = render.ZalreRelHIDObj;

            Assert.True(driver.SetHIDStatus(render.audEndptUID, "HeadTracking_Enable", 1));
            Assert.Equal(1, HIDStatus(hid, CMHIDCategory.CMHID_HT));
            Assert.False(driver.SetHIDStatus(hid, "Enable_EQ_LFX", 1));

            // A report of the device: the licensed endpoint takes the device's status.
            Assert.Equal(0, Read(render, "HeadTracking_Enable"));
            driver.OnHID_PropertyChanged(hid, (byte)CMHIDCategory.CMHID_HT);
            Assert.Equal(1, Read(render, "HeadTracking_Enable"));

            // The driver's surround switch is sent on a report of the device.
            XearSDK.SetProperty(render.audEndptUID, "Enable_CONLAB_HPSPK_LFX", 1, out CmErr cmErr);
            driver.UpdateDeviceStatus((byte)CMHIDCategory.CMHID_Surround);
            Assert.Equal(1, HIDStatus(hid, CMHIDCategory.CMHID_Surround));
        }

        [Fact]
        public void HIDButton_TogglesTheSurroundAndTellsTheDevice()
        {
            var render = Device(CmDataFlow.CDF_Render);
            int before = Read(render, "Enable_CONLAB_HPSPK_LFX");
            driver.OnHID_PropertyChanged(render.ZalreRelHIDObj);
            int after = Read(render, "Enable_CONLAB_HPSPK_LFX");
            Assert.Equal(before == 1 ? 0 : 1, after);
            Assert.Equal(after, HIDStatus(render.ZalreRelHIDObj, CMHIDCategory.CMHID_Surround));
        }

        [Fact]
        public void BatteryRequest_IsAnsweredThroughTheHIDCallback()
        {
            var render = Device(CmDataFlow.CDF_Render);
            byte[] report = null;
            HIDSDK.fp_NotifyEventHIDData callback = (sdkObj, hidObj, eventID, data, size, userData) =>
            {
                report = new byte[size];
                Marshal.Copy(data, report, 0, size);
            };
            driver.RegisterHIDCallBack(new HIDSDK.CmValueEventCallbackHIDData { callback = callback, userData = IntPtr.Zero });

            Assert.False(driver.RequestBattery(render.ZalreRelHIDObj));
            Assert.Null(report);
            Assert.True(driver.RequestBattery(render.HeadTrackingHIDObj));
            Assert.Equal(new byte[] { 0x55, 0x65, 80, (byte)XearBatteryState.CHARGING }, report.Take(4));
            driver.RegisterHIDCallBack(new HIDSDK.CmValueEventCallbackHIDData());
            GC.KeepAlive(callback);
        }

        [Fact]
        public void HeadTrackingReset_RecentresTheLicensedEndpoints()
        {
            var render = Device(CmDataFlow.CDF_Render);
            XearSDK.SetProperty(render.audEndptUID, "HeadTracking_Reset", 0, out CmErr err);
            driver.HeadTrackingReset();
            Assert.Equal(1, Read(render, "HeadTracking_Reset"));
            Assert.False(XearSDK.GetProperty(Device(CmDataFlow.CDF_Capture).audEndptUID, "HeadTracking_Reset", out int value, out err));
        }

        [Fact]
        public void HeadTrackingJson_Loads()
        {
            Assert.True(driver.LoadHotKey());
            Assert.Equal(0x0D8C, driver.LoadFWUpdateVid());

            File.WriteAllText(Path.Combine(tempDir, "HeadTracking.json"), "{\"HotKey\":0,\"DetectionTime\":7,\"FadingTime\":2," +
                "\"YawShiftThreshold\":4,\"YawPathThreshold\":30,\"AutoReset\":0,\"TestSound\":\"a.wav\",\"FWVid\":\"0x1234\",\"FWPid\":\"0xABCD\"}");
            driver.configManager = new ConfigManager(tempDir, tempDir);
            double acceleration = 0, gyroscope = 0, nodRatio = 0, turnRatio = 0;
            bool enabled = true;
            driver.LoadRecenterConfig(ref acceleration, ref gyroscope, ref nodRatio, ref turnRatio, ref enabled);
            Assert.Equal(new[] { 7.0, 2, 4, 30 }, new[] { acceleration, gyroscope, nodRatio, turnRatio });
            Assert.False(enabled);
            Assert.False(driver.LoadHotKey());
            Assert.Equal("a.wav", driver.LoadTestSoundFileName());
            Assert.Equal(0x1234, driver.LoadFWUpdateVid());
            Assert.Equal(0xABCD, driver.LoadFWUpdatePid());
        }

        [Fact]
        public void Language_ListAndChangeAreKept()
        {
            Assert.Equal(new[] { "System", "en-US", "zh-TW" }, driver.existLanguages.Keys);
            var raised = new List<string>();
            Action<string> handler = raised.Add;
            driver.LanguageChanged += handler;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                driver.ChangeLanguage("zh-TW");
                driver.configManager = new ConfigManager(baseDir, tempDir);
                Assert.Equal("zh-TW", driver.GetCurrentLang());

                driver.ChangeLanguage("System");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
                Assert.Equal("zh-TW", driver.GetCurrentCulture());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal("en-US", driver.GetCurrentCulture());
                Assert.Equal("zh-TW", raised[0]);
                Assert.Equal(2, raised.Count);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = uiCulture;
                driver.LanguageChanged -= handler;
            }
        }

        [Fact]
        public void Licence_TheGuidOfThePluginIsRefusedAndLogged()
        {
            var log = new StringWriter();
            var stdout = Console.Out;
            Console.SetOut(log);
            try
            {
                driver.ActivateGUIDLicense();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("License activation refused: 64AC409B-FF3E-45BC-9B86-F98DF342F801 (LicenseError)", log.ToString());
            Assert.DoesNotContain("License activated", log.ToString());
        }
    }
}

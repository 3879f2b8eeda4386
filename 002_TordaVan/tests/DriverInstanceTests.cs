/*
 * Exercises the shared DriverInstance singleton against the CmXearSDK and CmHIDSDK, which each
 * test starts and stops. The tests cover device discovery, HID handle matching, status flowing
 * between endpoint properties and HID devices, saved settings, volume, events, jack formats,
 * firmware, battery, language and licence. Because the driver is static, the constructor restarts
 * both SDKs, rebuilds the device list and gives the driver a ConfigManager over a fresh temp
 * directory, and Dispose stops the SDKs in reverse order.
 */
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
        /// <summary>
        /// One process-wide instance shared by every test, which is why the collection runs them
        /// one at a time.
        /// </summary>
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
            // Settings that a test writes land in its own temp directory, so saved order, show
            // flags and language start empty.
            driver.configManager = new ConfigManager(baseDir, tempDir);
        }

        public void Dispose()
        {
            // Reverse of the constructor's order: the HID side is stopped before the Xear SDK.
            driver.HIDSDKUninit();
            XearSDK.Deinitialize(out CmErr err);
            Directory.Delete(tempDir, true);
        }

        private static JackDeviceInfo Device(CmDataFlow dataFlow)
        {
            // Single throws unless exactly one endpoint has this flow. UseX1Devices creates two
            // render endpoints, so tests that call it pick the render one by index.
            return driver.GetDeviceList().Single(x => x.dataFlow == dataFlow);
        }

        private static int Read(JackDeviceInfo dev, string prop)
        {
            // Asserting success makes an absent property fail the test instead of reading as 0.
            Assert.True(XearSDK.GetProperty(dev.audEndptUID, prop, out int value, out CmErr err));
            return value;
        }

        private static byte HIDStatus(IntPtr hidObj, CMHIDCategory category)
        {
            Assert.True(HIDSDK.GetStatus(hidObj, category, out byte value, out HIDSDK.CmHIDErr err));
            return value;
        }

        /// <summary>
        /// Restarts both stand-ins on a 6646X1 device (a render and a capture endpoint, a Xear HID
        /// and a CM108D HID) and a render endpoint of a second device.
        /// </summary>
        private void UseX1Devices()
        {
            // Both SDKs are stopped first, so their next Initialize reads the files named by the
            // environment variables.
            driver.HIDSDKUninit();
            XearSDK.Deinitialize(out CmErr err);
            string xear = Path.Combine(tempDir, "xear.txt"), hid = Path.Combine(tempDir, "hid.txt");
            const string x1 = "USBDeviceInstanceID=USB\\VID_0D8C&PID_0012\\1;VerboseName=6646X1;";
            // One endpoint per line, written as semicolon-separated key=value pairs. The lines
            // give the first device's render and capture endpoints, then a render endpoint of a
            // second device with two channels, 16 and 24 bits, and two rates.
            File.WriteAllText(xear, "DataFlow=0;" + x1 + "LicenseCategory=1,2,3,17;Enable_ENV_LFX=0;Enable_SS_LFX=0;AI_Playback_NR_Enable=0\n" +
                "DataFlow=1;" + x1 + "LicenseCategory=17;AI_NR_Enable=0\n" +
                "DataFlow=0;USBDeviceInstanceID=USB\\VID_0D8C&PID_0013\\2;ChannelCount=2;Bits=16,24;Rates=48000,96000\n");
            // Both HID lines carry the first device's instance ID, which is how the driver
            // attaches two separate HID handles to that device's endpoints.
            File.WriteAllText(hid, "USB\\VID_0D8C&PID_0012\\1 0D8C 0012 0100 X 1,2,3,4 0 0\n" +
                "USB\\VID_0D8C&PID_0012\\1 0D8C 0012 0100 D 2 0 0\n");
            Environment.SetEnvironmentVariable("CMXEAR_ENDPOINTS", xear);
            Environment.SetEnvironmentVariable("CMHID_ENDPOINTS", hid);
            try
            {
                XearSDK.Initialize(out err);
                driver.HIDSDKInit();
                driver.RebuildAllDeviceList();
            }
            finally
            {
                // Cleared in finally, so later Initialize calls fall back to the default devices
                // even if a step here fails.
                Environment.SetEnvironmentVariable("CMXEAR_ENDPOINTS", null);
                Environment.SetEnvironmentVariable("CMHID_ENDPOINTS", null);
            }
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
            Assert.Equal("CMA196", render.verboseName);
            Assert.Equal(2, render.channelCount);
            Assert.StartsWith("SWD\\MMDEVAPI\\", render.instanceID);
            Assert.Contains(CmLicenseCategory.CLC_HeadTracking, render.licenseCategoryList);
            Assert.Equal(1, capture.channelCount);

            // The LED handle is the Xear HID handle itself. The head tracker is a separate handle
            // shared by both endpoints, and with no 108D HID that handle stays IntPtr.Zero.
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

            // A new ConfigManager over the same directories stands for a restart, so these values
            // must come from disk.
            driver.configManager = new ConfigManager(baseDir, tempDir);
            Assert.Equal(new List<string> { "B", "A" }, driver.LoadAllOrder());
            Assert.Equal(0, driver.LoadEndpointShow("A"));
            Assert.Equal(1, driver.LoadEndpointShow("B"));
            // Unknown names read back as -1, saved false as 0, and saved true as 1.
            Assert.Equal(-1, driver.LoadEndpointShow("C"));
        }

        [Fact]
        public void SupportedEffects_FollowTheScreenOrderAndNeedAnEnableProperty()
        {
            var dev = new JackDeviceInfo { dataFlow = CmDataFlow.CDF_Capture };
            dev.licenseCategoryList.AddRange(new[] { CmLicenseCategory.CLC_AINoiseReduction, CmLicenseCategory.CLC_NoiseGate,
                CmLicenseCategory.CLC_AIMagicVoice, CmLicenseCategory.CLC_Equalizer10Bands });
            var list = new List<CmLicenseCategory>();
            // The input order is AI noise reduction, noise gate, AI magic voice, ten-band EQ. The
            // result reorders three of them and leaves the noise gate out.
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
            // One overload takes an endpoint GUID and a property, the other a HID handle; the
            // handle overload refuses the EQ switch.
            Assert.False(driver.SetHIDStatus(hid, "Enable_EQ_LFX", 1));

            // A report of the device: the licensed endpoint takes the device's status.
            Assert.Equal(0, Read(render, "HeadTracking_Enable"));
            // Copies the device's head-tracking status, set to 1 above, into the endpoint's
            // property, so the 0 just read becomes 1.
            driver.OnHID_PropertyChanged(hid, (byte)CMHIDCategory.CMHID_HT);
            Assert.Equal(1, Read(render, "HeadTracking_Enable"));

            // The driver's surround switch is sent on a report of the device.
            XearSDK.SetProperty(render.audEndptUID, "Enable_CONLAB_HPSPK_LFX", 1, out CmErr cmErr);
            // The reverse direction: the driver property set to 1 is pushed to the device's
            // surround status.
            driver.UpdateDeviceStatus((byte)CMHIDCategory.CMHID_Surround);
            Assert.Equal(1, HIDStatus(hid, CMHIDCategory.CMHID_Surround));
        }

        /// <summary>
        /// EndpointConsole.InitHIDEffect's rules: the speaker shifter goes to the CM108D HID, EMU
        /// never, noise reduction only from the 6646X1 capture endpoint, both ways.
        /// </summary>
        [Fact]
        public void HIDStatus_GoesWhereInitHIDEffectSendsIt()
        {
            UseX1Devices();
            // Index 0 is the first device's render endpoint; Device(CDF_Render) would throw here
            // because there are two render endpoints.
            var render = driver.GetDeviceList()[0];
            var capture = Device(CmDataFlow.CDF_Capture);
            IntPtr xear = render.ZalreRelHIDObj, d108 = render.ZalreRel108DHIDObj;
            Assert.NotEqual(xear, d108);

            Assert.True(driver.SetHIDStatus(render.audEndptUID, "Enable_SS_LFX", 1));
            // The speaker shifter lands on the 108D handle as 1, while the Xear handle's CMSS
            // status stays 0.
            Assert.Equal(new[] { 1, 0 }, new int[] { HIDStatus(d108, CMHIDCategory.CMHID_CMSS), HIDStatus(xear, CMHIDCategory.CMHID_CMSS) });
            Assert.False(driver.SetHIDStatus(render.audEndptUID, "Enable_ENV_LFX", 1));
            Assert.False(driver.SetHIDStatus(render.audEndptUID, "AI_Playback_NR_Enable", 1));
            // The refused playback noise reduction left the device's NR status untouched.
            Assert.Equal(0, HIDStatus(xear, CMHIDCategory.CMHID_NR));

            XearSDK.SetProperty(capture.audEndptUID, "AI_NR_Enable", 1, out CmErr err);
            driver.UpdateDeviceStatus((byte)CMHIDCategory.CMHID_NR);
            // The capture endpoint's AI_NR_Enable, now 1, reaches the Xear handle's NR status.
            Assert.Equal(1, HIDStatus(xear, CMHIDCategory.CMHID_NR));

            XearSDK.SetProperty(capture.audEndptUID, "AI_NR_Enable", 0, out err);
            driver.OnHID_PropertyChanged(xear, (byte)CMHIDCategory.CMHID_NR);
            driver.OnHID_PropertyChanged(d108, (byte)CMHIDCategory.CMHID_CMSS);
            // The capture property was reset to 0, yet the report brings the device's 1 back into
            // it. The render playback switch stays 0, and the 108D report sets the speaker shifter
            // to 1.
            Assert.Equal(new[] { 1, 0, 1 }, new[] { Read(capture, "AI_NR_Enable"), Read(render, "AI_Playback_NR_Enable"), Read(render, "Enable_SS_LFX") });
        }

        /// <summary>The console's volume (PanelVolumeViewModel) and its dB readout, through XearSdkService.</summary>
        [Fact]
        public void ConsoleVolume_IsSetAndReadBackWithItsDecibels()
        {
            var render = Device(CmDataFlow.CDF_Render);
            var sdk = driver.XearSdkService;
            Assert.True(sdk.SetProperty(render.audEndptUID, "VolumeLevelScalar", new ChannelVolume { Channel = -1, Volume = 0.35f }));
            // Channel -1 is used for the write and for both reads; each read returns an array with
            // one element.
            Assert.True(sdk.GetProperty(render.audEndptUID, "VolumeLevelScalar", out float[] scalar, new[] { -1 }));
            Assert.True(sdk.GetProperty(render.audEndptUID, "VolumeLevel", out float[] db, new[] { -1 }));
            Assert.Equal(0.35f, scalar[0]);
            // A scalar of 0.35 reads back unchanged, and as -42.4 dB after rounding to one
            // decimal.
            Assert.Equal(-42.4, Math.Round(db[0], 1));
        }

        /// <summary>MainWindow's event callback: a changed effect arrives with its property name.</summary>
        [Fact]
        public void DriverEvent_CarriesTheChangedPropertyName()
        {
            var render = Device(CmDataFlow.CDF_Render);
            var events = new List<string>();
            CmFuncPtrCallback callback = (cbType, uid, datType, arrLen, arrDat, usrDat) =>
            {
                // Calls are recorded only when UserData is non-zero and the native array converts.
                // For effect-value events the first string is the changed property name; other
                // events record the endpoint GUID.
                if (usrDat != IntPtr.Zero && ToCSWrappedArray(datType, arrLen, arrDat, out dynamic csArrDat))
                    events.Add(cbType + " " + (cbType == CmCallbackType.CCT_EffectValue ? ((string[])csArrDat)[0] : uid.ToString()));
            };
            Assert.True(SetEventSettings(new EventSettings { Callback = callback, UserData = new IntPtr(1) }, out CmErr err));
            XearSDK.SetProperty(render.audEndptUID, "Enable_EQ_LFX", 1, out err);
            // Unregistering before the second SetProperty means that change must produce no entry,
            // leaving exactly one event.
            SetEventSettings(new EventSettings { Callback = null, UserData = IntPtr.Zero }, out err);
            XearSDK.SetProperty(render.audEndptUID, "Enable_EQ_LFX", 0, out err);
            Assert.Equal(new[] { "CCT_EffectValue Enable_EQ_LFX" }, events);
            // Keeps the delegate reachable until after it is unregistered, so the garbage
            // collector cannot collect it while native code may still call it.
            GC.KeepAlive(callback);
        }

        /// <summary>JackSetting: the supported formats, the default format and the default roles.</summary>
        [Fact]
        public void JackSettings_FormatsAndRolesAreSetAndReadBack()
        {
            UseX1Devices();
            // Index 2 is the second device's render endpoint, from the third line of the file that
            // UseX1Devices writes.
            Guid first = driver.GetDeviceList()[0].audEndptUID, second = driver.GetDeviceList()[2].audEndptUID;
            var fmts = new[] { new AudioFormat { Channels = 2, BitDepth = 24, SampleRate = 96000 }, new AudioFormat { Channels = 2, BitDepth = 32, SampleRate = 96000 } };
            Assert.True(GetProperty(second, "IsFormatSupported", out int[] supported, out CmErr err, fmts));
            // The endpoint lists 16 and 24 bits, so the 24-bit format is supported (1) and the
            // 32-bit one is not (0).
            Assert.Equal(new[] { 1, 0 }, supported);
            Assert.True(SetProperty(second, "DefaultFormat", fmts[0], out err));
            Assert.True(GetProperty(second, "DefaultFormat", out AudioFormat fmt, out err));
            Assert.Equal(new[] { 2, 24, 96000 }, new[] { fmt.Channels, fmt.BitDepth, fmt.SampleRate });

            Assert.True(SetProperty(second, "DefaultDevice", CmDefaultRole.CDR_Communication, out err));
            var roles = new[] { CmDefaultRole.CDR_Multimedia, CmDefaultRole.CDR_Communication };
            Assert.True(GetProperty(second, "DefaultDevice", out int[] secondRoles, out err, roles));
            Assert.True(GetProperty(first, "DefaultDevice", out int[] firstRoles, out err, roles));
            // Flags come per role, multimedia then communication. The second endpoint becomes the
            // communication default (0, 1), while the first keeps multimedia and loses
            // communication (1, 0).
            Assert.Equal(new[] { 0, 1, 1, 0 }, secondRoles.Concat(firstRoles));
        }

        /// <summary>FirmwareUpdateWindow: the image goes to the head tracker of the device HeadTracking.json names.</summary>
        [Fact]
        public void Firmware_GoesToTheHeadTrackerOfTheConfiguredDevice()
        {
            // Picks the device whose IDs match LoadFWUpdateVid and LoadFWUpdatePid and which has a
            // head tracker; First throws if none does.
            var device = driver.GetDeviceList().First(x => x.usbVendorID == driver.LoadFWUpdateVid() &&
                x.usbProductID == driver.LoadFWUpdatePid() && x.HeadTrackingHIDObj != IntPtr.Zero);
            var progress = new List<int>();
            HIDSDK.fp_FirmwareProgress callback = (hidObj, percent, userData) => progress.Add(percent);
            Assert.True(HIDSDK.DownloadFirmware(device.HeadTrackingHIDObj, new byte[100], callback, IntPtr.Zero, out HIDSDK.CmHIDErr err));
            // A 100-byte image reports progress in steps of ten, up to 100.
            Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 }, progress);
        }

        [Fact]
        public void HIDButton_TogglesTheSurroundAndTellsTheDevice()
        {
            var render = Device(CmDataFlow.CDF_Render);
            int before = Read(render, "Enable_CONLAB_HPSPK_LFX");
            // The one-argument overload toggles the surround switch, turning 1 into 0 and 0 into
            // 1, and writes the result to the device's surround status too.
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

            // The Xear HID handle refuses the request and the callback is not called; the head
            // tracker answers through the callback.
            Assert.False(driver.RequestBattery(render.ZalreRelHIDObj));
            Assert.Null(report);
            Assert.True(driver.RequestBattery(render.HeadTrackingHIDObj));
            Assert.Equal(new byte[] { 0x55, 0x65, 80, (byte)XearBatteryState.CHARGING }, report.Take(4));
            // Registering an empty callback structure removes this test's delegate before later
            // tests run.
            driver.RegisterHIDCallBack(new HIDSDK.CmValueEventCallbackHIDData());
            GC.KeepAlive(callback);
        }

        [Fact]
        public void HeadTrackingReset_RecentresTheLicensedEndpoints()
        {
            var render = Device(CmDataFlow.CDF_Render);
            // Set to 0 first, so the 1 read afterwards can only come from HeadTrackingReset.
            XearSDK.SetProperty(render.audEndptUID, "HeadTracking_Reset", 0, out CmErr err);
            driver.HeadTrackingReset();
            Assert.Equal(1, Read(render, "HeadTracking_Reset"));
            // The capture endpoint has no such property, so the reset reaches the licensed render
            // endpoint alone.
            Assert.False(XearSDK.GetProperty(Device(CmDataFlow.CDF_Capture).audEndptUID, "HeadTracking_Reset", out int value, out err));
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
                // A fresh ConfigManager shows that the choice was saved, not just held in memory.
                driver.configManager = new ConfigManager(baseDir, tempDir);
                Assert.Equal("zh-TW", driver.GetCurrentLang());

                driver.ChangeLanguage("System");
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
                Assert.Equal("zh-TW", driver.GetCurrentCulture());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                // With System chosen, the thread's UI culture decides: zh-TW is listed and kept,
                // while fr-FR is not listed and falls back to en-US.
                Assert.Equal("en-US", driver.GetCurrentCulture());
                Assert.Equal("zh-TW", raised[0]);
                Assert.Equal(2, raised.Count);
            }
            finally
            {
                // The culture and the handler are restored because the driver and the thread
                // outlive this test.
                Thread.CurrentThread.CurrentUICulture = uiCulture;
                driver.LanguageChanged -= handler;
            }
        }

        [Fact]
        public void Licence_TheGuidOfThePluginIsRefusedAndLogged()
        {
            var log = new StringWriter();
            var stdout = Console.Out;
            // LogHelper writes with Console.WriteLine, so redirecting Console.Out captures the
            // activation log.
            Console.SetOut(log);
            try
            {
                driver.ActivateGUIDLicense();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            // The refusal is logged with the GUID and the error name, and no success line follows.
            Assert.Contains("License activation refused: 64AC409B-FF3E-45BC-9B86-F98DF342F801 (LicenseError)", log.ToString());
            Assert.DoesNotContain("License activated", log.ToString());
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ElmeZa.Contracts;
using ElmeZa.UI.Driver;
using TordaVan.Driver.DeviceInfo;
using TordaVan.Driver.Settings;
using TordaVan.Helpers;
using static TordaVan.Driver.HIDSDK;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.Driver
{
    /// <summary>
    /// 驅動程式實例 (單例)：端點裝置清單、HID 裝置、設定檔與語言。
    /// </summary>
    public class DriverInstance
    {
        private static DriverInstance instance;
        private static readonly object instanceLock = new object();

        /// <summary>
        /// The licence category whose enable property each HID effect category switches.
        /// </summary>
        private static readonly Dictionary<CMHIDCategory, CmLicenseCategory> hidCategoryLicense = new Dictionary<CMHIDCategory, CmLicenseCategory>
        {
            { CMHIDCategory.CMHID_EMU, CmLicenseCategory.CLC_EnvironmentEffects },
            { CMHIDCategory.CMHID_CMSS, CmLicenseCategory.CLC_SpeakerShifter },
            { CMHIDCategory.CMHID_Surround, CmLicenseCategory.CLC_XearSurroundHeadphone },
            { CMHIDCategory.CMHID_NR, CmLicenseCategory.CLC_AINoiseReduction },
            { CMHIDCategory.CMHID_HT, CmLicenseCategory.CLC_HeadTracking },
        };

        /// <summary>
        /// The on-screen order of the effects; a category missing here is no effect of its own.
        /// </summary>
        private static readonly CmLicenseCategory[] effectOrder =
        {
            CmLicenseCategory.CLC_Equalizer10Bands,
            CmLicenseCategory.CLC_SpeakerShifter,
            CmLicenseCategory.CLC_XearSurroundHeadphone,
            CmLicenseCategory.CLC_EnvironmentEffects,
            CmLicenseCategory.CLC_XearSingFX_KeyShifting,
            CmLicenseCategory.CLC_XearSingFX_VocalFading,
            CmLicenseCategory.CLC_XearAudioBrilliant,
            CmLicenseCategory.CLC_XearDynamicBass,
            CmLicenseCategory.CLC_XearSmartVolume,
            CmLicenseCategory.CLC_XearVoiceClarity,
            CmLicenseCategory.CLC_SurroundMax,
            CmLicenseCategory.CLC_XearSingFX_Echo,
            CmLicenseCategory.CLC_NoiseReduction,
            CmLicenseCategory.CLC_XearSingFX_MagicVoice,
            CmLicenseCategory.CLC_AIMagicVoice,
            CmLicenseCategory.CLC_AINoiseReduction,
            CmLicenseCategory.CLC_HeadTracking,
        };

        private List<JackDeviceInfo> deviceList = new List<JackDeviceInfo>();
        private List<HIDDeviceInfo> hidDeviceList = new List<HIDDeviceInfo>();

        /// <summary>
        /// Config folder = the program's folder; temp folder = Path.json's path, else one under
        /// LocalApplicationData (ConfigManager records it in Path.json).
        /// </summary>
        public ConfigManager configManager;
        /// <summary>
        /// Environment.TickCount of the last head tracker coordinate report.
        /// </summary>
        public int lastHIDTime;
        /// <summary>
        /// Raised by ChangeLanguage with the culture whose dictionary the screens load.
        /// </summary>
        public event Action<string> LanguageChanged;

        public XearSdkService XearSdkService { get; } = new XearSdkService();

        /// <summary>
        /// 語言代碼與顯示名稱 (LanguageDisplayName.json)。
        /// </summary>
        public Dictionary<string, string> existLanguages => configManager.GetLangDisplay();

        public static DriverInstance getInstance()
        {
            lock (instanceLock)
            {
                return instance ?? (instance = new DriverInstance());
            }
        }

        private DriverInstance()
        {
            string configPath = AppDomain.CurrentDomain.BaseDirectory;
            string tempPath = new JsonConfigHelper().Load<JsonTempPathConfig>(Path.Combine(configPath, "Path.json")).Path;
            if (string.IsNullOrEmpty(tempPath))
                tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaVan");
            Directory.CreateDirectory(tempPath);
            configManager = new ConfigManager(configPath, tempPath);
        }

        #region 裝置清單
        /// <summary>
        /// Reads every audio endpoint from the Xear SDK and gives each the handles of the HID
        /// endpoints with the same USB device instance id.
        /// </summary>
        public void RebuildAllDeviceList()
        {
            var list = new List<JackDeviceInfo>();
            GetAudioEndpoint(CmDataFlow.CDF_All, out Guid[] uids, out CmErr err);
            foreach (Guid uid in uids)
            {
                list.Add(ReadJackDeviceInfo(uid));
            }

            var hidList = new List<HIDDeviceInfo>();
            GetEndpoints(out CmHIDEndpointInfo[] endpoints, out CmHIDErr hidErr);
            foreach (var ep in endpoints)
            {
                var hid = new HIDDeviceInfo
                {
                    vendorID = ep.vendorID,
                    productID = ep.productID,
                    usbDeviceInstanceID = ep.usbDeviceInstanceID,
                    revisionNumber = ep.revisionNumber,
                    inputReportByteLength = ep.inputReportByteLength,
                    outputReportByteLength = ep.outputReportByteLength,
                    featureReportByteLength = ep.featureReportByteLength,
                    hidEndpointObj = ep.hidEndpointObj,
                    isSupportCM108DHID = ep.isSupportCM108DHID,
                    isSupportXearHID = ep.isSupportXearHID,
                    isSupportXearLED = ep.isSupportXearLED,
                    isSupportHeadTrackingHID = ep.isSupportHeadTrackingHID,
                };
                GetSupportedEffect(ep.hidEndpointObj, out hid.supportedHIDEffect, out hidErr);
                hidList.Add(hid);

                foreach (var dev in list.Where(x => string.Equals(x.usbDeviceInstanceID, hid.usbDeviceInstanceID, StringComparison.OrdinalIgnoreCase)))
                {
                    if (hid.isSupportXearHID) dev.ZalreRelHIDObj = hid.hidEndpointObj;
                    if (hid.isSupportCM108DHID) dev.ZalreRel108DHIDObj = hid.hidEndpointObj;
                    if (hid.isSupportXearLED) dev.ZalreRelLEDObj = hid.hidEndpointObj;
                    if (hid.isSupportHeadTrackingHID) dev.HeadTrackingHIDObj = hid.hidEndpointObj;
                }
            }
            hidDeviceList = hidList;
            deviceList = list;
        }

        private static JackDeviceInfo ReadJackDeviceInfo(Guid uid)
        {
            CmErr err;
            var dev = new JackDeviceInfo { audEndptUID = uid };
            GetProperty(uid, "DisplayName", out dev.displayName, out err);
            GetProperty(uid, "ControllerDisplayName", out dev.controllerDisplayName, out err);
            if (GetProperty(uid, "DataFlow", out int dataFlow, out err))
                dev.dataFlow = (CmDataFlow)dataFlow;
            if (GetProperty(uid, "JackType", out int jackType, out err))
                dev.jackType = (CmJackType)jackType;
            GetProperty(uid, "EndpointID", out dev.endpointID, out err);
            GetProperty(uid, "InstanceID", out dev.instanceID, out err);
            GetProperty(uid, "USBVendorID", out dev.usbVendorID, out err);
            GetProperty(uid, "USBProductID", out dev.usbProductID, out err);
            GetProperty(uid, "USBDeviceInstanceID", out dev.usbDeviceInstanceID, out err);
            GetProperty(uid, "DriverVersion", out dev.driverVersion, out err);
            GetProperty(uid, "USBRevisionNumber", out dev.usbRevisionNumber, out err);
            GetProperty(uid, "ChannelCount", out dev.channelCount, out err);
            GetProperty(uid, "VerboseName", out dev.verboseName, out err);
            GetProperty(uid, "LicenseCategory", out int[] categories, out err);
            dev.licenseCategoryList = categories.Select(x => (CmLicenseCategory)x).ToList();
            return dev;
        }

        public List<JackDeviceInfo> GetDeviceList()
        {
            return deviceList;
        }

        /// <summary>
        /// The device's licensed effects that have an enable property for its data flow, in
        /// on-screen order.
        /// </summary>
        public void GetOrderedSupportedEffectList(JackDeviceInfo devInfo, ref List<CmLicenseCategory> effectList)
        {
            effectList = effectOrder.Where(x => devInfo.licenseCategoryList.Contains(x) &&
                EffectProperty.GetEnableName(x, devInfo.dataFlow) != null).ToList();
        }

        public List<string> LoadAllOrder()
        {
            return configManager.LoadEndpointListOrder();
        }

        public void SaveAllOrder(List<string> orderList)
        {
            configManager.SaveEndpointListOrder(orderList);
        }

        /// <summary>
        /// -1 when nothing is saved for the endpoint, else 0 (hidden) or 1 (shown).
        /// </summary>
        public int LoadEndpointShow(string instanceID)
        {
            return configManager.LoadEndpointListShow().TryGetValue(instanceID, out int show) ? show : -1;
        }

        public void SaveEndpointShow(string instanceID, bool isShow)
        {
            var showList = configManager.LoadEndpointListShow();
            showList[instanceID] = isShow ? 1 : 0;
            configManager.SaveEndpointListShow(showList);
        }
        #endregion

        #region 設定檔
        public bool LoadIsDisableMainGuide()
        {
            return configManager.jsonTempConfig.DisableMainGuide == 1;
        }

        public string GetCurrentLang()
        {
            return configManager.jsonTempConfig.Language;
        }

        /// <summary>
        /// The saved language, or for "System" the machine's UI culture; en-US when that is none of
        /// the languages.
        /// </summary>
        public string GetCurrentCulture()
        {
            string lang = GetCurrentLang();
            if (lang == "System")
                lang = CultureInfo.CurrentUICulture.Name;
            return existLanguages.ContainsKey(lang) ? lang : "en-US";
        }

        public void ChangeLanguage(string lang)
        {
            configManager.jsonTempConfigAutoSave.Update(x => x.Language = lang);
            LanguageChanged?.Invoke(GetCurrentCulture());
        }

        /// <summary>
        /// True when HeadTracking.json names a hotkey ((modifiers &lt;&lt; 16) | virtual key).
        /// </summary>
        public bool LoadHotKey()
        {
            return configManager.jsonHeadTrackingConfig.HotKey != 0;
        }

        public void LoadRecenterConfig(ref double detectionTime, ref double fadingTime, ref double yawShiftThreshold,
            ref double yawPathThreshold, ref bool isEnabled)
        {
            var config = configManager.jsonHeadTrackingConfig;
            detectionTime = config.DetectionTime;
            fadingTime = config.FadingTime;
            yawShiftThreshold = config.YawShiftThreshold;
            yawPathThreshold = config.YawPathThreshold;
            isEnabled = config.AutoReset == 1;
        }

        public string LoadTestSoundFileName()
        {
            return configManager.jsonHeadTrackingConfig.TestSound;
        }

        public int LoadFWUpdateVid()
        {
            return Convert.ToInt32(configManager.jsonHeadTrackingConfig.FWVid, 16);
        }

        public int LoadFWUpdatePid()
        {
            return Convert.ToInt32(configManager.jsonHeadTrackingConfig.FWPid, 16);
        }
        #endregion

        #region HID
        public bool HIDSDKInit()
        {
            return HIDSDK.Initialize(out CmHIDErr err);
        }

        public void HIDSDKUninit()
        {
            HIDSDK.Deinitialize(out CmHIDErr err);
        }

        public void RegisterHIDCallBack(CmValueEventCallbackHIDData value)
        {
            RegisterCallback(value, out CmHIDErr err);
        }

        public void SetHIDEventCallbackValue(CmValueEventCallbackHIDRemovalArrival value)
        {
            SetEventCallbackValue(value, out CmHIDErr err);
        }

        /// <summary>
        /// The CMHIDCategory values the HID endpoint supports (empty for an unknown handle).
        /// </summary>
        public byte[] GetSupportedList(IntPtr hidObj)
        {
            return hidDeviceList.Find(x => x.hidEndpointObj == hidObj)?.supportedHIDEffect ?? Array.Empty<byte>();
        }

        /// <summary>
        /// Sends an effect's enable value to the HID endpoint, under the HID category whose
        /// licence category has that enable property.
        /// </summary>
        public bool SetHIDStatus(IntPtr hidObj, string propertyName, byte value)
        {
            foreach (var item in hidCategoryLicense)
            {
                if (propertyName == EffectProperty.GetEnableName(item.Value, CmDataFlow.CDF_Render) ||
                    propertyName == EffectProperty.GetEnableName(item.Value, CmDataFlow.CDF_Capture))
                {
                    return SetStatus(hidObj, item.Key, value, out CmHIDErr err);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the value to the HID endpoint that takes this effect of the audio endpoint (HIDOf).
        /// </summary>
        public bool SetHIDStatus(Guid audEndptUID, string propertyName, byte value)
        {
            var dev = deviceList.Find(x => x.audEndptUID == audEndptUID);
            if (dev == null)
                return false;
            foreach (var item in hidCategoryLicense)
            {
                IntPtr hidObj = HIDOf(dev, item.Key);
                if (hidObj != IntPtr.Zero && propertyName == EffectProperty.GetEnableName(item.Value, dev.dataFlow))
                    return SetStatus(hidObj, item.Key, value, out CmHIDErr err);
            }
            return false;
        }

        /// <summary>
        /// The HID endpoint that takes the audio endpoint's status of a HID category, by the rules of
        /// EndpointConsole.InitHIDEffect (IntPtr.Zero for none): the licence is needed; the speaker
        /// shifter (CMSS) goes to the CM108D HID; the Xear HID takes only the categories it lists,
        /// never EMU, and noise reduction only from a 6646X1 capture or a CMA196 render endpoint.
        /// </summary>
        private IntPtr HIDOf(JackDeviceInfo dev, CMHIDCategory category)
        {
            if (!hidCategoryLicense.TryGetValue(category, out CmLicenseCategory licence) || !dev.licenseCategoryList.Contains(licence))
                return IntPtr.Zero;
            if (category == CMHIDCategory.CMHID_CMSS)
                return dev.ZalreRel108DHIDObj;
            if (category == CMHIDCategory.CMHID_EMU || !GetSupportedList(dev.ZalreRelHIDObj).Contains((byte)category))
                return IntPtr.Zero;
            if (category == CMHIDCategory.CMHID_NR &&
                !(dev.verboseName == "6646X1" && dev.dataFlow == CmDataFlow.CDF_Capture) &&
                !(dev.verboseName == "CMA196" && dev.dataFlow == CmDataFlow.CDF_Render))
                return IntPtr.Zero;
            return dev.ZalreRelHIDObj;
        }

        /// <summary>
        /// Asks the head tracker for its battery; true when the request was sent. The answer comes
        /// through the HID data callback.
        /// </summary>
        public bool RequestBattery(IntPtr hidObj)
        {
            return HIDSDK.RequestBattery(hidObj, out CmHIDErr err);
        }

        /// <summary>
        /// Sends the driver's enable value of one HID category of every audio endpoint to the HID
        /// endpoint that takes it (HIDOf). Unknown categories send nothing.
        /// </summary>
        public void UpdateDeviceStatus(byte category)
        {
            if (!hidCategoryLicense.TryGetValue((CMHIDCategory)category, out CmLicenseCategory licence))
                return;
            foreach (var dev in deviceList)
            {
                IntPtr hidObj = HIDOf(dev, (CMHIDCategory)category);
                if (hidObj != IntPtr.Zero &&
                    GetProperty(dev.audEndptUID, EffectProperty.GetEnableName(licence, dev.dataFlow), out int value, out CmErr err))
                {
                    SetStatus(hidObj, (CMHIDCategory)category, (byte)value, out CmHIDErr hidErr);
                }
            }
        }

        /// <summary>
        /// Sends the driver's enable values of every HID category.
        /// </summary>
        public void UpdateDeviceStatus()
        {
            foreach (var category in hidCategoryLicense.Keys)
            {
                UpdateDeviceStatus((byte)category);
            }
        }

        /// <summary>
        /// The HID device changed one category: its status is read from the device and written to
        /// the enable property of the audio endpoints whose status of it this HID endpoint takes (HIDOf).
        /// </summary>
        public void OnHID_PropertyChanged(IntPtr hidObj, byte category)
        {
            if (!hidCategoryLicense.TryGetValue((CMHIDCategory)category, out CmLicenseCategory licence) ||
                !GetStatus(hidObj, (CMHIDCategory)category, out byte value, out CmHIDErr hidErr))
                return;
            foreach (var dev in deviceList.Where(x => hidObj != IntPtr.Zero && HIDOf(x, (CMHIDCategory)category) == hidObj))
            {
                SetProperty(dev.audEndptUID, EffectProperty.GetEnableName(licence, dev.dataFlow), value, out CmErr err);
            }
        }

        /// <summary>
        /// The HID device's button toggles the surround headphone (7.1 virtual surround) of the
        /// audio endpoints behind it and tells the device the new state.
        /// </summary>
        public void OnHID_PropertyChanged(IntPtr hidObj)
        {
            const CmLicenseCategory surround = CmLicenseCategory.CLC_XearSurroundHeadphone;
            foreach (var dev in DevicesOfHID(hidObj).Where(x => x.licenseCategoryList.Contains(surround)))
            {
                string prop = EffectProperty.GetEnableName(surround, dev.dataFlow);
                if (GetProperty(dev.audEndptUID, prop, out int value, out CmErr err))
                {
                    value = (value == 1) ? 0 : 1;
                    SetProperty(dev.audEndptUID, prop, value, out err);
                    SetHIDStatus(dev.audEndptUID, prop, (byte)value);
                }
            }
        }

        private IEnumerable<JackDeviceInfo> DevicesOfHID(IntPtr hidObj)
        {
            return deviceList.Where(x => hidObj != IntPtr.Zero && (x.ZalreRelHIDObj == hidObj || x.ZalreRel108DHIDObj == hidObj));
        }

        /// <summary>
        /// Recentres head tracking on every audio endpoint licensed for it.
        /// </summary>
        public void HeadTrackingReset()
        {
            foreach (var dev in deviceList.Where(x => x.licenseCategoryList.Contains(CmLicenseCategory.CLC_HeadTracking)))
            {
                SetProperty(dev.audEndptUID, "HeadTracking_Reset", 1, out CmErr err);
            }
        }
        #endregion

        #region 授權
        /// <summary>
        /// Offers every GUID of every IGuidProvider in Plugins/*.dll (beside the program) to the
        /// SDK's licence activation and logs each answer.
        /// </summary>
        public void ActivateGUIDLicense()
        {
            string pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            if (!Directory.Exists(pluginPath))
            {
                LogHelper.Warning("No plug-in folder: " + pluginPath);
                return;
            }
            foreach (string file in Directory.GetFiles(pluginPath, "*.dll"))
            {
                var providers = Assembly.LoadFrom(file).GetTypes()
                    .Where(x => typeof(IGuidProvider).IsAssignableFrom(x) && !x.IsAbstract);
                foreach (Type type in providers)
                {
                    foreach (string guid in ((IGuidProvider)Activator.CreateInstance(type)).GetGuid())
                    {
                        if (ActivateLicense(new Guid(guid), out CmErr err))
                            LogHelper.Info("License activated: " + guid);
                        else
                            LogHelper.Warning(string.Format("License activation refused: {0} ({1})", guid, err));
                    }
                }
            }
        }
        #endregion
    }
}

using System.Collections.Generic;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.Driver.DeviceInfo
{
    /// <summary>
    /// 端點裝置資訊。
    /// </summary>
    public class JackDeviceInfo
    {
        /// <summary>
        /// 音頻端點設備的GUID。
        /// </summary>
        public System.Guid audEndptUID;
        /// <summary>
        /// 裝置的顯示名稱, Ex : Bose OE2。
        /// </summary>
        public string displayName;
        /// <summary>
        /// XEAR One設備的顯示名稱。
        /// </summary>
        public string controllerDisplayName;
        /// <summary>
        /// 使用端口的用途。未知, 輸出端口 或 輸入端口。
        /// </summary>
        public CmDataFlow dataFlow;
        /// <summary>
        /// 裝置針腳類型。
        /// </summary>
        public CmJackType jackType;
        /// <summary>
        /// 外部端口終端ID, Ex : {0.0.0.00000000}.{f7d306b2-07f2-41b7-af01-192b1438a0bf}。
        /// </summary>
        public string endpointID;
        /// <summary>
        /// 外部端口實體ID, Ex : SWD\MMDEVAPI\{0.0.0.00000000}.{81401692-3890-435e-875e-997b07ec5731}。
        /// </summary>
        public string instanceID;
        /// <summary>
        /// USB 設備供應商id。
        /// </summary>
        public int usbVendorID;
        /// <summary>
        /// USB 設備產品id。
        /// </summary>
        public int usbProductID;
        /// <summary>
        /// USB 設備實例id。
        /// </summary>
        public string usbDeviceInstanceID;
        /// <summary>
        /// 目前裝置內部的驅動器版本。
        /// </summary>
        public string driverVersion;
        /// <summary>
        /// 硬體版本號。
        /// </summary>
        public string usbRevisionNumber;
        /// <summary>
        /// 通道數。
        /// </summary>
        public int channelCount;
        /// <summary>
        /// 目前裝置的verboseName -> 舊的端點名稱。
        /// </summary>
        public string verboseName;
        /// <summary>
        /// 支援的授權類別。
        /// </summary>
        public List<CmLicenseCategory> licenseCategoryList;
        /// <summary>
        /// HID 結構。
        /// </summary>
        public System.IntPtr ZalreRelHIDObj;
        /// <summary>
        /// CM108D9 HID 結構。
        /// </summary>
        public System.IntPtr ZalreRel108DHIDObj;
        /// <summary>
        /// LED HID 結構。
        /// </summary>
        public System.IntPtr ZalreRelLEDObj;
        /// <summary>
        /// 頭部追蹤 HID 結構。
        /// </summary>
        public System.IntPtr HeadTrackingHIDObj;
        /// <summary>
        /// 初始化端點裝置的新實例。
        /// </summary>
        public JackDeviceInfo() 
        {
            // Every string starts empty and the list starts non-null, so callers can read or
            // append without null checks.
            audEndptUID = System.Guid.Empty;
            displayName = string.Empty;
            controllerDisplayName = string.Empty;
            dataFlow = CmDataFlow.CDF_Unknown;
            jackType = CmJackType.CJT_Unknown;
            endpointID = string.Empty;
            instanceID = string.Empty;
            usbVendorID = 0;
            usbProductID = 0;
            usbDeviceInstanceID = string.Empty;
            driverVersion = string.Empty;
            usbRevisionNumber = string.Empty;
            channelCount = 0;
            verboseName = string.Empty;
            // The list starts empty rather than null, so it can be filled or enumerated without
            // first being created.
            licenseCategoryList = new List<CmLicenseCategory>();
            // IntPtr.Zero in each HID field stands for "no handle set". It is the only way to tell
            // an unset handle from a real one.
            ZalreRelHIDObj = System.IntPtr.Zero;
            ZalreRel108DHIDObj = System.IntPtr.Zero;
            ZalreRelLEDObj = System.IntPtr.Zero;
            HeadTrackingHIDObj = System.IntPtr.Zero;
        }
    }
    /// <summary>
    /// HID 裝置資訊。
    /// </summary>
    public class HIDDeviceInfo
    {
        /// <summary>
        /// USB 設備供應商id。
        /// </summary>
        public int vendorID;
        /// <summary>
        /// USB 設備產品id。
        /// </summary>
        public int productID;
        /// <summary>
        /// USB 設備實例id。
        /// </summary>
        public string usbDeviceInstanceID;
        /// <summary>
        /// 硬體版本號。
        /// </summary>
        public int revisionNumber;
        /// <summary>
        /// 輸入報告字節長度。
        /// </summary>
        public int inputReportByteLength;
        /// <summary>
        /// 輸出報告字節長度。
        /// </summary>
        public int outputReportByteLength;
        /// <summary>
        /// 特徵報告字節長度。
        /// </summary>
        public int featureReportByteLength;
        /// <summary>
        /// HID 結構的指針。
        /// </summary>
        public System.IntPtr hidEndpointObj;
        /// <summary>
        /// 是否支援 CM108D HID。
        /// </summary>
        public bool isSupportCM108DHID;
        /// <summary>
        /// 是否支援 Xear HID。
        /// </summary>
        public bool isSupportXearHID;
        /// <summary>
        /// 是否支援 Xear LED。
        /// </summary>
        public bool isSupportXearLED;
        /// <summary>
        /// 是否支援頭部追蹤 HID。
        /// </summary>
        public bool isSupportHeadTrackingHID;
        /// <summary>
        /// 支援的 HID 效果。
        /// </summary>
        public byte[] supportedHIDEffect;
        /// <summary>
        /// 初始化 HID 裝置的新實例。
        /// </summary>
        public HIDDeviceInfo()
        {
            // Numeric ids and report lengths start at zero, so zero is what a field reads until it
            // is filled in.
            vendorID = 0;
            productID = 0;
            usbDeviceInstanceID = string.Empty;
            revisionNumber = 0;
            inputReportByteLength = 0;
            outputReportByteLength = 0;
            featureReportByteLength = 0;
            // A zero pointer means no HID endpoint handle has been assigned.
            hidEndpointObj = System.IntPtr.Zero;
            // All support flags start false, so a capability counts only once something sets it.
            isSupportXearHID = false;
            isSupportXearLED = false;
            isSupportHeadTrackingHID = false;
            isSupportCM108DHID = false;
            // This starts as an empty array rather than null, so its Length can be read at once.
            supportedHIDEffect = new byte[] { };
        }
    }
}

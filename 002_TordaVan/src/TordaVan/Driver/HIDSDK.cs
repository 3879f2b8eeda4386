using System;
using System.Runtime.InteropServices;

namespace TordaVan.Driver
{
    /// <summary>
    /// HID 效果類別 (HID 報告中的類別位元組)。
    /// </summary>
    public enum CMHIDCategory : byte
    {
        CMHID_EMU = 0x01,
        CMHID_CMSS = 0x02,
        CMHID_Surround = 0x03,
        CMHID_NR = 0x04,
        CMHID_HT = 0x05
    }

    /// <summary>
    /// 電池報告 (0x55, 0x65, 百分比, 狀態) 的狀態位元組。
    /// </summary>
    public enum XearBatteryState
    {
        NORMAL = 0,
        FULL = 1,
        CHARGING = 2,
        NO_BATTERY = 3
    }

    /// <summary>
    /// Provides an interface to Zalrerel's HID library (CmHIDSDK).
    /// </summary>
    /// <remarks>
    /// A HID endpoint is addressed by the handle (hidEndpointObj) the library hands out; the
    /// handles stay valid until Deinitialize.
    /// </remarks>
    public static class HIDSDK
    {
        /// <summary>
        /// The name of the HID library.
        /// </summary>
        public const string DllPath = "CmHIDSDK.dll";

        /// <summary>
        /// Defines the possible error codes.
        /// </summary>
        public enum CmHIDErr
        {
            OK,
            UnknownError,
            ParameterError,
            DeviceError,
            NotSupportedError,
            ReportError
        }

        /// <summary>
        /// Defines the events the library reports.
        /// </summary>
        public enum CmHIDEventID
        {
            CHE_Unknown,
            CHE_InputReport,
            CHE_Arrival,
            CHE_Removal
        }

        /// <summary>
        /// One HID endpoint as the library describes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CmHIDEndpointInfo
        {
            public IntPtr hidEndpointObj;
            public int vendorID;
            public int productID;
            public int revisionNumber;
            public int inputReportByteLength;
            public int outputReportByteLength;
            public int featureReportByteLength;
            [MarshalAs(UnmanagedType.Bool)] public bool isSupportCM108DHID;
            [MarshalAs(UnmanagedType.Bool)] public bool isSupportXearHID;
            [MarshalAs(UnmanagedType.Bool)] public bool isSupportXearLED;
            [MarshalAs(UnmanagedType.Bool)] public bool isSupportHeadTrackingHID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string usbDeviceInstanceID;
        }

        /// <summary>
        /// Defines the delegate the library calls with each input report (data, dataSize bytes).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void fp_NotifyEventHIDData(IntPtr sdkObj, IntPtr hidEndpointObj,
            CmHIDEventID eventID, IntPtr data, int dataSize, IntPtr userData);

        /// <summary>
        /// Defines the delegate the library calls when a HID endpoint arrives or is removed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void fp_NotifyEventHIDRemovalArrival(IntPtr sdkObj, IntPtr hidEndpointObj,
            CmHIDEventID eventID, IntPtr userData);

        /// <summary>
        /// Defines the delegate the library calls while a firmware image is downloaded (0–100).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void fp_FirmwareProgress(IntPtr hidEndpointObj, int percent, IntPtr userData);

        /// <summary>
        /// The callback is not kept alive here; the caller must hold the delegate as long as the
        /// library may call it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CmValueEventCallbackHIDData
        {
            public fp_NotifyEventHIDData callback;
            public IntPtr userData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CmValueEventCallbackHIDRemovalArrival
        {
            public fp_NotifyEventHIDRemovalArrival callback;
            public IntPtr userData;
        }

        [DllImport(DllPath, EntryPoint = "CmHIDInit", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDInit();

        [DllImport(DllPath, EntryPoint = "CmHIDDeinit", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDDeinit();

        [DllImport(DllPath, EntryPoint = "CmHIDGetEndpointCount", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDGetEndpointCount(out int count);

        [DllImport(DllPath, EntryPoint = "CmHIDGetEndpointInfo", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDGetEndpointInfo(int index, out CmHIDEndpointInfo info);

        [DllImport(DllPath, EntryPoint = "CmHIDGetSupportedEffect", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDGetSupportedEffect(IntPtr hidEndpointObj,
            [Out] byte[] buf, int bufLen, out int count);

        [DllImport(DllPath, EntryPoint = "CmHIDSetStatus", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDSetStatus(IntPtr hidEndpointObj, byte category, byte value);

        [DllImport(DllPath, EntryPoint = "CmHIDGetStatus", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDGetStatus(IntPtr hidEndpointObj, byte category, out byte value);

        [DllImport(DllPath, EntryPoint = "CmHIDRequestBattery", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDRequestBattery(IntPtr hidEndpointObj);

        [DllImport(DllPath, EntryPoint = "CmHIDRegisterCallback", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDRegisterCallback(CmValueEventCallbackHIDData value);

        [DllImport(DllPath, EntryPoint = "CmHIDSetEventCallbackValue", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDSetEventCallbackValue(CmValueEventCallbackHIDRemovalArrival value);

        [DllImport(DllPath, EntryPoint = "CmHIDDownloadFirmware", CallingConvention = CallingConvention.StdCall)]
        private static extern CmHIDErr CmHIDDownloadFirmware(IntPtr hidEndpointObj, byte[] image, int size,
            fp_FirmwareProgress progress, IntPtr userData);

        /// <summary>
        /// Initializes the HID library and enumerates the HID endpoints.
        /// </summary>
        public static bool Initialize(out CmHIDErr err)
        {
            err = CmHIDInit();
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Deinitializes the HID library; every handle it gave out becomes invalid.
        /// </summary>
        public static bool Deinitialize(out CmHIDErr err)
        {
            err = CmHIDDeinit();
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Retrieves every HID endpoint. On failure the array is empty.
        /// </summary>
        public static bool GetEndpoints(out CmHIDEndpointInfo[] endpoints, out CmHIDErr err)
        {
            endpoints = Array.Empty<CmHIDEndpointInfo>();
            err = CmHIDGetEndpointCount(out int count);
            if (err != CmHIDErr.OK)
                return false;
            var list = new CmHIDEndpointInfo[count];
            for (int i = 0; i < count; i++)
            {
                err = CmHIDGetEndpointInfo(i, out list[i]);
                if (err != CmHIDErr.OK)
                    return false;
            }
            endpoints = list;
            return true;
        }

        /// <summary>
        /// Retrieves the CMHIDCategory values the HID endpoint supports.
        /// </summary>
        public static bool GetSupportedEffect(IntPtr hidEndpointObj, out byte[] effects, out CmHIDErr err)
        {
            // The list fits one 64-byte HID report.
            byte[] buf = new byte[64];
            err = CmHIDGetSupportedEffect(hidEndpointObj, buf, buf.Length, out int count);
            effects = (err == CmHIDErr.OK) ? new byte[Math.Min(count, buf.Length)] : Array.Empty<byte>();
            Array.Copy(buf, effects, effects.Length);
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Sends the status (0 off, 1 on) of one CMHIDCategory to the HID endpoint.
        /// </summary>
        public static bool SetStatus(IntPtr hidEndpointObj, CMHIDCategory category, byte value, out CmHIDErr err)
        {
            err = CmHIDSetStatus(hidEndpointObj, (byte)category, value);
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Reads the status of one CMHIDCategory from the HID endpoint.
        /// </summary>
        public static bool GetStatus(IntPtr hidEndpointObj, CMHIDCategory category, out byte value, out CmHIDErr err)
        {
            err = CmHIDGetStatus(hidEndpointObj, (byte)category, out value);
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Asks the head tracker for its battery; the answer comes later as an input report
        /// (0x55, 0x65, percent, XearBatteryState) through the registered data callback.
        /// </summary>
        public static bool RequestBattery(IntPtr hidEndpointObj, out CmHIDErr err)
        {
            err = CmHIDRequestBattery(hidEndpointObj);
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Sets the input report callback; a null callback stops the reports.
        /// </summary>
        public static bool RegisterCallback(CmValueEventCallbackHIDData value, out CmHIDErr err)
        {
            err = CmHIDRegisterCallback(value);
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Sets the arrival/removal callback; a null callback stops the events.
        /// </summary>
        public static bool SetEventCallbackValue(CmValueEventCallbackHIDRemovalArrival value, out CmHIDErr err)
        {
            err = CmHIDSetEventCallbackValue(value);
            return (err == CmHIDErr.OK);
        }

        /// <summary>
        /// Downloads a firmware image to the HID endpoint. The call blocks until the download ends,
        /// calling progress (0–100) on the calling thread, so call it off the UI thread.
        /// </summary>
        public static bool DownloadFirmware(IntPtr hidEndpointObj, byte[] image, fp_FirmwareProgress progress,
            IntPtr userData, out CmHIDErr err)
        {
            err = CmHIDDownloadFirmware(hidEndpointObj, image, image.Length, progress, userData);
            return (err == CmHIDErr.OK);
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace Zalrerel
{
    /// <summary>
    /// Provides an interface to Zalrerel's LED library.
    /// </summary>
    /// <remarks>
    /// All types, constants, and methods are direct
    /// mappings to the underlying library. Colours are 0xRRGGBB integers.
    /// </remarks>
    public static class CmLED
    {
        /// <summary>
        /// The name of the LED library.
        /// </summary>
        public const string DllPath = "cmled.dll";

        /// <summary>
        /// Defines the supported data types.
        /// </summary>
        public enum CmLedDataType
        {
            None,
            Guid,
            Int32,
            CmWString
        }

        /// <summary>
        /// Defines the possible error codes.
        /// </summary>
        public enum CmLedErr
        {
            Ok,
            UnknownError,
            NotInitializedError,
            DeviceError,
            ParameterError,
            PropertyError
        }

        /// <summary>
        /// Defines the LED modes; the "Mode" property reads back the one last set.
        /// </summary>
        public enum CmLedMode
        {
            Off,
            SolidColor,
            Sequential,
            Zigzag,
            AudioReactive
        }

        [DllImport(DllPath, EntryPoint = "CmLedInit", CallingConvention = CallingConvention.StdCall)]
        private static extern CmLedErr CmLedInit(Int32 vid);

        [DllImport(DllPath, EntryPoint = "CmLedDeinit", CallingConvention = CallingConvention.StdCall)]
        private static extern CmLedErr CmLedDeinit();

        [DllImport(DllPath, EntryPoint = "CmLedGetDevice", CallingConvention = CallingConvention.StdCall)]
        private static extern CmLedErr CmLedGetDevice(ref CmLedDataType datType, ref Int32 arrLen, out IntPtr arrDat);

        [DllImport(DllPath, EntryPoint = "CmLedGetProperty", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmLedErr CmLedGetProperty(Guid devUid,
            [MarshalAs(UnmanagedType.LPWStr)] string prop, CmLedDataType inDatType, Int32 inArrLen,
            Int32[] inArrDat, ref CmLedDataType outDatType, ref Int32 outArrLen, out IntPtr outArrDat);

        [DllImport(DllPath, EntryPoint = "CmLedSetMode", CallingConvention = CallingConvention.StdCall)]
        private static extern CmLedErr CmLedSetMode(Guid devUid, CmLedMode mode, Int32 dwellTime,
            Int32 colorLen, Int32[] colors);

        [DllImport(DllPath, EntryPoint = "CmLedColorLerp", CallingConvention = CallingConvention.StdCall)]
        private static extern CmLedErr CmLedColorLerp(Int32 color1, Int32 color2, ref Int32 arrLen, out IntPtr arrDat);

        /// <summary>
        /// Must be given the same type, length and pointer that the library returned.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "CmLedFreeData", CallingConvention = CallingConvention.StdCall)]
        private static extern CmLedErr CmLedFreeData(CmLedDataType datType, Int32 arrLen, IntPtr arrDat);

        /// <summary>
        /// Initializes the LED library for the devices of one vendor ID.
        /// </summary>
        public static bool Initialize(Int32 vid, out CmLedErr cmErr)
        {
            cmErr = CmLedInit(vid);
            return (cmErr == CmLedErr.Ok);
        }

        /// <summary>
        /// Deinitializes the LED library; the devices keep the mode last set.
        /// </summary>
        public static bool Deinitialize(out CmLedErr cmErr)
        {
            cmErr = CmLedDeinit();
            return (cmErr == CmLedErr.Ok);
        }

        /// <summary>
        /// Retrieves the LED devices of the vendor ID given at initialization.
        /// </summary>
        public static bool GetDevice(out Guid[] devUid, out CmLedErr cmErr)
        {
            CmLedDataType datType = CmLedDataType.None;
            Int32 arrLen = 0;
            cmErr = CmLedGetDevice(ref datType, ref arrLen, out IntPtr arrDat);
            return ToCsArray(cmErr, datType, arrLen, arrDat, out devUid);
        }

        /// <summary>
        /// Retrieves a device property that contains an array of integers.
        /// </summary>
        public static bool GetProperty(Guid devUid, string prop, out Int32[] dat, out CmLedErr cmErr)
        {
            return GetPropertyInternal(devUid, prop, null, out dat, out cmErr);
        }

        /// <summary>
        /// Retrieves a device property that contains strings; inDat, when given, is sent with
        /// the request.
        /// </summary>
        public static bool GetProperty(Guid devUid, string prop, out string[] dat, out CmLedErr cmErr,
            params Int32[] inDat)
        {
            return GetPropertyInternal(devUid, prop, inDat, out dat, out cmErr);
        }

        /// <summary>
        /// Turns the LEDs off.
        /// </summary>
        public static bool DisableLed(Guid devUid, out CmLedErr cmErr)
        {
            cmErr = CmLedSetMode(devUid, CmLedMode.Off, 0, 0, null);
            return (cmErr == CmLedErr.Ok);
        }

        /// <summary>
        /// Lights the LEDs in one colour.
        /// </summary>
        public static bool EnableLedSolidColorMode(Guid devUid, Int32 color, out CmLedErr cmErr)
        {
            cmErr = CmLedSetMode(devUid, CmLedMode.SolidColor, 0, 1, new[] { color });
            return (cmErr == CmLedErr.Ok);
        }

        /// <summary>
        /// Steps through the colours, holding each for dwellTime milliseconds.
        /// </summary>
        public static bool EnableLedSequentialMode(Guid devUid, Int32 dwellTime, Int32[] colors, out CmLedErr cmErr)
        {
            cmErr = CmLedSetMode(devUid, CmLedMode.Sequential, dwellTime, colors.Length, colors);
            return (cmErr == CmLedErr.Ok);
        }

        /// <summary>
        /// Steps through the colours forth and back, holding each for dwellTime milliseconds.
        /// </summary>
        public static bool EnableLedZigzagMode(Guid devUid, Int32 dwellTime, Int32[] colors, out CmLedErr cmErr)
        {
            cmErr = CmLedSetMode(devUid, CmLedMode.Zigzag, dwellTime, colors.Length, colors);
            return (cmErr == CmLedErr.Ok);
        }

        /// <summary>
        /// Lights the colours by the audio level, the first for the lowest.
        /// </summary>
        public static bool EnableLedAudioReactiveMode(Guid devUid, Int32[] colors, out CmLedErr cmErr)
        {
            cmErr = CmLedSetMode(devUid, CmLedMode.AudioReactive, 0, colors.Length, colors);
            return (cmErr == CmLedErr.Ok);
        }

        /// <summary>
        /// Retrieves the colour steps from color1 to color2, both included, one per LED.
        /// </summary>
        public static bool GetLedColorLerp(Int32 color1, Int32 color2, out Int32[] colors, out CmLedErr cmErr)
        {
            Int32 arrLen = 0;
            cmErr = CmLedColorLerp(color1, color2, ref arrLen, out IntPtr arrDat);
            return ToCsArray(cmErr, CmLedDataType.Int32, arrLen, arrDat, out colors);
        }

        private static bool GetPropertyInternal<T>(Guid devUid, string prop, Int32[] inDat, out T[] dat,
            out CmLedErr cmErr)
        {
            CmLedDataType outDatType = CmLedDataType.None;
            Int32 outArrLen = 0;
            cmErr = CmLedGetProperty(devUid, prop, inDat != null ? CmLedDataType.Int32 : CmLedDataType.None,
                inDat?.Length ?? 0, inDat, ref outDatType, ref outArrLen, out IntPtr outArrDat);
            return ToCsArray(cmErr, outDatType, outArrLen, outArrDat, out dat);
        }

        /// <summary>
        /// Copies what the library returned into a managed array and frees it. A result of another
        /// type than asked gives an empty array.
        /// </summary>
        private static bool ToCsArray<T>(CmLedErr cmErr, CmLedDataType datType, Int32 arrLen, IntPtr arrDat,
            out T[] dat)
        {
            dat = Array.Empty<T>();
            if (cmErr != CmLedErr.Ok)
                return false;

            object arr = null;
            switch (datType)
            {
                case CmLedDataType.Guid:
                    var guids = new Guid[arrLen];
                    for (int i = 0; i < arrLen; ++i)
                        guids[i] = Marshal.PtrToStructure<Guid>(arrDat + i * 16);
                    arr = guids;
                    break;
                case CmLedDataType.Int32:
                    var integers = new Int32[arrLen];
                    for (int i = 0; i < arrLen; ++i)
                        integers[i] = Marshal.ReadInt32(arrDat, i * 4);
                    arr = integers;
                    break;
                case CmLedDataType.CmWString:
                    var strs = new string[arrLen];
                    for (int i = 0; i < arrLen; ++i)
                        strs[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(arrDat, i * IntPtr.Size)) ?? string.Empty;
                    arr = strs;
                    break;
            }
            if (arr is T[] typed)
                dat = typed;
            CmLedFreeData(datType, arrLen, arrDat);
            return true;
        }
    }
}

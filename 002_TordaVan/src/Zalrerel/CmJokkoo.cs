using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Zalrerel
{
    /// <summary>
    /// Provides an interface to Zalrerel's JkAPI library.
    /// </summary>
    /// <remarks>
    /// All types, constants, and methods are direct
    /// mappings to the underlying library.
    /// </remarks>
    public static class CmJokkoo
    {
        /// <summary>
        /// The name of the JkAPI library.
        /// </summary>
        public const string DllPath = "cmjokkoo.dll";

        /// <summary>
        /// Defines the supported ZalreRel data types.
        /// </summary>
        public enum CmDataType2
        {
            None = 0X0000,
            Guid = 0X0001,
            Int32 = 0X0002,
            Float = 0X0003,
            Byte = 0X0004,
            CmWString = 0X0005,
            /// <summary>
            /// The RGB value is separated from the basic types, and ToCmDataArray has no case for
            /// it, so arrays of this type fail conversion.
            /// </summary>
            CmRgb8 = 0x7D0
        }

        /// <summary>
        /// Defines the possible error codes.
        /// </summary>
        public enum CmErr2
        {
            /// <summary>
            /// Ok must stay zero and first; every wrapper's success check compares against it.
            /// </summary>
            Ok,
            // General
            UnknownError,
            LicenseError,
            NotSupportedError,
            DeviceError,
            ParameterError,
            PropertyError,
            EventError,
            ResourceBusyError,
            FileError,
            // HID
            HidUnknownError = 1000,
            HidReportError
        }

        /// <summary>
        /// Defines the possible types of logging modes.
        /// </summary>
        public enum CmLogType
        {
            None,
            Stdout,
            DebugConsole,
            File,
            Callback
        }

        /// <summary>
        /// Defines the possible logging levels.
        /// </summary>
        public enum CmLogLevel
        {
            None,
            Error,
            Warn,
            Info,
            Debug,
            Trace
        }

        /// <summary>
        /// Defines the possible device states.
        /// </summary>
        public enum CmDeviceEvent
        {
            Added,
            Removed,
            Notified
        }

        /// <summary>
        /// Defines the delegate to use for the logging callback mode.
        /// </summary>
        /// <param name="level">The logging level.</param>
        /// <param name="threadId">The thread identifier.</param>
        /// <param name="time">The logging time.</param>
        /// <param name="msg">The actual log message.</param>
        /// <param name="usrDat">A user reference object.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall,
            CharSet = CharSet.Unicode)]
        public delegate void CmLogCallback(CmLogLevel level, UInt64 threadId,
            [MarshalAs(UnmanagedType.LPWStr)] string time,
            [MarshalAs(UnmanagedType.LPWStr)] string msg, IntPtr usrDat);

        /// <summary>
        /// Defines the delegate to use for the event callback mode.
        /// </summary>
        /// <param name="devEvt">The device event.</param>
        /// <param name="uid">The corresponding device UID.</param>
        /// <param name="featId">The corresponding featId.</param>
        /// <param name="paramId">The corresponding paramId</param>
        /// <param name="data">The corresponding data.</param>
        /// <param name="utf8Str">The corresponding UTF-8 encoded string pointer.</param>
        /// <param name="usrDat">A user reference object.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CmEventCallback(CmDeviceEvent devEvt, Guid uid,
            Int32 featId, Int32 paramId, Int32 data, IntPtr utf8Str, IntPtr usrDat);

        [DllImport(DllPath, EntryPoint = "CmDisableLog",
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmDisableLog();

        /// <summary>
        /// Disables logging of the JkAPI library.
        /// </summary>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool DisableLog(out CmErr2 cmErr)
        {
            cmErr = CmDisableLog();
            return (cmErr == CmErr2.Ok);
        }

        /// <summary>
        /// The delegate passed as logCallback is not kept alive here; the caller must hold a
        /// reference for as long as callback logging is active, or it may be collected while the
        /// library still calls it.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "CmEnableLog",
            CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmEnableLog(CmLogType logType,
            [MarshalAs(UnmanagedType.LPWStr)] string logPath, CmLogCallback logCallback,
            IntPtr usrDat);

        /// <summary>
        /// Enables logging for the JkAPI library.
        /// </summary>
        /// <param name="logType">Defines the desired logging mode</param>
        /// <param name="logPath">The target path for file logging.
        /// You should leave this value to an empty string if the
        /// selected log mode is not <see cref="CmLogType.File"/>.</param>
        /// <param name="logCallback">Defines the delegate instance to use
        /// for callback logging. Leave this value to null if the selected
        /// log mode is not <see cref="CmLogType.Callback"/>.</param>
        /// <param name="usrDat">An optional user reference object for callback
        /// logging. Leave this value to <see cref="IntPtr.Zero"/> if the
        /// selected log mode is not <see cref="CmLogType.Callback"/> or no
        /// additional reference object is desired.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool EnableLog(CmLogType logType, string logPath,
            CmLogCallback logCallback, IntPtr usrDat, out CmErr2 cmErr)
        {
            cmErr = CmEnableLog(logType, logPath, logCallback, usrDat);
            return (cmErr == CmErr2.Ok);
        }

        /// <summary>
        /// Must be given the same type, length and pointer that the library returned, so it can
        /// release each kind of data correctly.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "CmFreeData", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmFreeData(CmDataType2 datType, Int32 arrLen, IntPtr arrDat);

        [DllImport(DllPath, EntryPoint = "CmDeinit", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmDeinit();

        /// <summary>
        /// Deinitializes the JkAPI library.
        /// </summary>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool Deinitialize(out CmErr2 cmErr)
        {
            cmErr = CmDeinit();
            return (cmErr == CmErr2.Ok);
        }

        [DllImport(DllPath, EntryPoint = "CmInit",
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmInit(Int32 vid);

        /// <summary>
        /// Initializes the JkAPI library.
        /// </summary>
        /// <param name="vid">Defines the target vendor ID for the device filter.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool Initialize(Int32 vid, out CmErr2 cmErr)
        {
            cmErr = CmInit(vid);
            return (cmErr == CmErr2.Ok);
        }

        [DllImport(DllPath, EntryPoint = "CmGetDevice",
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmGetDevice(ref CmDataType2 datType, ref Int32 arrLen,
            out IntPtr arrDat);

        /// <summary>
        /// Retrieves the available devices.
        /// </summary>
        /// <param name="devUid">The corresponding device UIDs.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool GetDevice(out Guid[] devUid, out CmErr2 cmErr)
        {
            bool bRet = false;
            devUid = Array.Empty<Guid>();
            CmDataType2 datType = CmDataType2.None;
            Int32 arrLen = 0;
            cmErr = CmGetDevice(ref datType, ref arrLen, out IntPtr arrDat);
            if (cmErr == CmErr2.Ok)
            {
                // Free only after copying: ToCsWrapArray reads the native buffer into managed
                // arrays, and the native data must be released on success even when conversion
                // fails or yields no array.
                if (ToCsWrapArray(datType, arrLen, arrDat, out object csArrDat) && csArrDat != null)
                    devUid = (Guid[])csArrDat;
                // The result of CmFreeData is ignored, so a failed release never turns a
                // successful listing into a failure.
                CmFreeData(datType, arrLen, arrDat);
                bRet = true;
            }
            return bRet;
        }

        [DllImport(DllPath, EntryPoint = "CmGetProperty", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmGetProperty(Guid devUid,
            [MarshalAs(UnmanagedType.LPWStr)] string prop, CmDataType2 inDatType, Int32 inArrLen,
            IntPtr inArrDat, ref CmDataType2 outDatType, ref Int32 outArrLen, out IntPtr outArrDat);

        /// <summary>
        /// Retrieves the value of a device property with the given identifier name
        /// that contains an array of integers.
        /// </summary>
        /// <param name="devUid">The corresponding device UID.</param>
        /// <param name="prop">Defines the property identifier name to get.</param>
        /// <param name="dat">The corresponding data.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool GetProperty(Guid devUid, string prop, out Int32[] dat,
            out CmErr2 cmErr)
        {
            // The Int32 and string overloads make the same native call; the cast below throws
            // InvalidCastException if the property's returned type does not match the overload
            // chosen.
            bool bRet = GetPropertyInternal(devUid, prop, CmDataType2.None, null,
                out object csArr, out cmErr);
            // On success with no data (the library returned type None), the result is an empty
            // array rather than null.
            dat = (cmErr == CmErr2.Ok && csArr != null) ? (int[])csArr : Array.Empty<int>();
            return bRet;
        }

        /// <summary>
        /// Retrieves the value of a device property with the given identifier name
        /// that contains a string.
        /// </summary>
        /// <param name="devUid">The corresponding device UID.</param>
        /// <param name="prop">Defines the property identifier name to get.</param>
        /// <param name="dat">The corresponding data.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool GetProperty(Guid devUid, string prop, out string[] dat,
            out CmErr2 cmErr)
        {
            // The string overload relies on the library returning CmWString data, which
            // ToCsWrapArray has already turned into a managed string array.
            bool bRet = GetPropertyInternal(devUid, prop, CmDataType2.None, null,
                out object csArr, out cmErr);
            // A null entry pointer has already been mapped to string.Empty, so the array never
            // holds null elements.
            dat = (cmErr == CmErr2.Ok && csArr != null) ? (string[])csArr : Array.Empty<string>();
            return bRet;
        }

        [DllImport(DllPath, EntryPoint = "CmDeregisterEvent",
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmDeregisterEvent();

        /// <summary>
        /// Removes the event callback mechanism.
        /// </summary>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool DeregisterEvent(out CmErr2 cmErr)
        {
            cmErr = CmDeregisterEvent();
            return (cmErr == CmErr2.Ok);
        }

        /// <summary>
        /// The same lifetime rule applies to evtCallback: the caller must keep the delegate
        /// referenced until DeregisterEvent succeeds.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "CmRegisterEvent",
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmRegisterEvent(CmEventCallback evtCallback,
            IntPtr usrDat);

        /// <summary>
        /// Sets a custom event callback mechanism.
        /// </summary>
        /// <param name="evtCallback">The corresponding delegate to use
        /// for the event callback mode</param>
        /// <param name="usrDat">An optional user reference object.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool RegisterEvent(CmEventCallback evtCallback, IntPtr usrDat, out CmErr2 cmErr)
        {
            cmErr = CmRegisterEvent(evtCallback, usrDat);
            return (cmErr == CmErr2.Ok);
        }

        [DllImport(DllPath, EntryPoint = "CmSendFeature",
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr2 CmSendFeature(Guid devUid, Int32 featId, Int32 paramId,
            Int32 data, IntPtr utf8Str);

        /// <summary>
        /// Sends a device feature to a device with the given UID.
        /// </summary>
        /// <remarks>
        /// The types of the data parameters are determined by the value
        /// of the parameter identifier (<paramref name="paramId"/>).
        /// </remarks>
        /// <param name="devUid">The corresponding device UID.</param>
        /// <param name="featId">The corresponding feature identifier.</param>
        /// <param name="paramId">The corresponding parameter identifier.</param>
        /// <param name="data">The corresponding value.</param>
        /// <param name="utf8Str">The corresponding optional UTF-8 encoded string.
        /// Leave this value to an empty string if not needed.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the operation was successful.
        /// </returns>
        public static bool SendFeature(Guid devUid, Int32 featId, Int32 paramId, Int32 data,
            string utf8Str, out CmErr2 cmErr)
        {
            // A null string passes a null pointer to the library, while an empty string still
            // passes a valid pointer to a single zero byte; the two are not the same call.
            if (utf8Str != null)
            {
                // The buffer is allocated with AllocHGlobal, so it must be released with
                // FreeHGlobal in the finally block, even if the native call throws.
                IntPtr unmanagedUtf8Ptr = StringToUtf8Ptr(utf8Str);
                try
                {
                    cmErr = CmSendFeature(devUid, featId, paramId, data, unmanagedUtf8Ptr);
                }
                finally
                {
                    if (unmanagedUtf8Ptr != IntPtr.Zero)
                        Marshal.FreeHGlobal(unmanagedUtf8Ptr);
                }
            }
            else
            {
                cmErr = CmSendFeature(devUid, featId, paramId, data, IntPtr.Zero);
            }
            return (cmErr == CmErr2.Ok);
        }

        // UTF-8 string helper methods

        /// <summary>
        /// Converts an unmanaged UTF-8 string pointer into a managed string.
        /// </summary>
        /// <param name="utf8Ptr">The corresponding pointer to unmanaged heap.</param>
        /// <returns>
        /// The corresponding converted managed string.
        /// </returns>
        /// <remarks>
        /// This method does not call CoTaskMemFree.
        /// </remarks>
        public static string Utf8PtrToString(IntPtr utf8Ptr)
        {
            if (utf8Ptr == IntPtr.Zero)
                return null;

            int iLen = 0;
            // The scan stops at the first zero byte, so the pointer must reference a
            // zero-terminated buffer; embedded zero bytes end the string early.
            while (Marshal.ReadByte(utf8Ptr, iLen) != 0)
                ++iLen;
            if (iLen == 0)
                return string.Empty;

            byte[] buf = new byte[iLen];
            Marshal.Copy(utf8Ptr, buf, 0, iLen);
            // UTF8Encoding(false) only disables BOM emission; invalid byte sequences are decoded
            // to replacement characters rather than throwing.
            return new UTF8Encoding(false).GetString(buf);
        }

        /// <summary>
        /// Converts a managed string into an unmanaged UTF-8 string pointer.
        /// </summary>
        /// <param name="str">The managed string</param>
        /// <returns>
        /// A pointer to unmanaged UTF-8 string pointer.
        /// </returns>
        /// <remarks>
        /// You are responsible for freeing the pointer via
        /// Marshal.FreeHGlobal.
        /// </remarks>
        public static IntPtr StringToUtf8Ptr(string str)
        {
            // GetBytes does not add a terminator, so one extra byte is allocated and zeroed below;
            // for example "abc" needs 3 bytes plus 1, which is 4.
            var buf = new UTF8Encoding(false).GetBytes(str);
            // Throws ArgumentNullException before any allocation if str is null; SendFeature
            // checks for null before calling this.
            IntPtr ptr = Marshal.AllocHGlobal(buf.Length + 1);
            Marshal.Copy(buf, 0, ptr, buf.Length);
            Marshal.WriteByte(ptr, buf.Length, (byte)0);
            return ptr;
        }

        /// <summary>
        /// Converts an unmanaged data array into a managed
        /// data array.
        /// </summary>
        /// <param name="cmDatType">The corresponding JkAPI data type.</param>
        /// <param name="arrLen">The length of the array.</param>
        /// <param name="arrDat">The corresponding pointer to the array
        /// on the unmanaged heap.</param>
        /// <param name="csArrDat">An object representation of the managed data array.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates
        /// whether the conversion was successful.
        /// </returns>
        /// <remarks>
        /// The method should only be called to convert data arrays as
        /// returned from the JkAPI library.
        /// </remarks>
        public static bool ToCsWrapArray(CmDataType2 cmDatType, Int32 arrLen, IntPtr arrDat, out object csArrDat)
        {
            // A type of None succeeds with a null array; an unknown type code such as CmRgb8 fails
            // and leaves csArrDat null.
            bool bRet = ToCmDataArray(cmDatType, arrLen, arrDat, out object cmArrDat);
            if (bRet && cmArrDat != null)
            {
                if (cmDatType == CmDataType2.CmWString)
                {
                    // CmWString entries are UTF-16 pointers (PtrToStringUni), unlike the UTF-8
                    // text used by SendFeature and the event callback. They are copied here,
                    // before the caller frees the native array.
                    csArrDat = Array.ConvertAll((CmWString[])cmArrDat, x => (x.str != IntPtr.Zero) ?
                        (Marshal.PtrToStringUni(x.str) ?? string.Empty) : string.Empty);
                }
                else
                {
                    csArrDat = cmArrDat;
                }
            }
            else
            {
                csArrDat = null;
            }
            return bRet;
        }

        /// <summary>
        /// With any type other than Int32, dat is ignored and no input array is sent; both public
        /// overloads pass None and null.
        /// </summary>
        private static bool GetPropertyInternal(Guid devUid, string prop, CmDataType2 datType,
            object dat, out object csArr, out CmErr2 cmErr)
        {
            bool bRet = false;
            csArr = null;
            cmErr = CmErr2.UnknownError;
            Int32 inArrLen;
            IntPtr inArrDat;
            bool bToIntPtrFailed = false;
            if (datType == CmDataType2.Int32)
            {
                // With an Int32 input type, dat must be an int[]; otherwise the cast throws before
                // any native memory is allocated.
                inArrLen = ((int[])dat).Length;
                bToIntPtrFailed = !ToIntPtr((int[])dat, out inArrDat);
            }
            else
            {
                inArrLen = 0;
                inArrDat = IntPtr.Zero;
            }
            if (!bToIntPtrFailed)
            {
                CmDataType2 outDatType = CmDataType2.None;
                Int32 outArrLen = 0;
                cmErr = CmGetProperty(devUid, prop, datType,
                    inArrLen, inArrDat, ref outDatType, ref outArrLen, out IntPtr outArrDat);
                // Input memory is freed right after the call returns, whatever the result, so the
                // library must not keep the pointer.
                if (inArrDat != IntPtr.Zero)
                    Marshal.FreeHGlobal(inArrDat);
                if (cmErr == CmErr2.Ok)
                {
                    if (ToCsWrapArray(outDatType, outArrLen, outArrDat, out object m) && m != null)
                        csArr = m;
                    // The output buffer is released only on Ok; on failure the library is assumed
                    // to hand back nothing that needs freeing.
                    CmFreeData(outDatType, outArrLen, outArrDat);
                    bRet = true;
                }
            }
            return bRet;
        }

        // Helper marshalling methods
        private static bool ToIntPtr(Int32[] arrDat, out IntPtr ptr)
        {
            // Four bytes per Int32 element; a length of 5 allocates 20 bytes. A zero-length array
            // still allocates a non-zero pointer, which is freed afterwards.
            ptr = Marshal.AllocHGlobal(arrDat.Length * 4);
            Marshal.Copy(arrDat, 0, ptr, arrDat.Length);
            return true;
        }

        private static bool ToManagedArray(Int32 arrLen, IntPtr arrDat, out Int32[] arr)
        {
            arr = new Int32[arrLen];
            const int SIZE_INT32 = 4;
            // Element addresses are computed in 64-bit arithmetic so the offset does not overflow
            // on 64-bit processes; for example element 3 is at base + 12.
            long baseAddr = arrDat.ToInt64();
            for (int i = 0; i < arrLen; ++i)
                arr[i] = Marshal.PtrToStructure<Int32>(new IntPtr(baseAddr + (i * SIZE_INT32)));
            return true;
        }

        private static bool ToManagedArray<T>(Int32 arrLen, IntPtr arrDat, out T[] arr)
        {
            arr = new T[arrLen];
            long baseAddr = arrDat.ToInt64();
            // Marshal.SizeOf gives the unmanaged size, which is 16 for Guid and the pointer size
            // for CmWString, so the stride follows the process bitness.
            int elemSize = Marshal.SizeOf(typeof(T));
            for (int i = 0; i < arrLen; ++i)
                arr[i] = Marshal.PtrToStructure<T>(new IntPtr(baseAddr + (i * elemSize)));
            return true;
        }

        /// <summary>
        /// Wraps one native wide-string pointer so an array of pointers can be read with the
        /// generic ToManagedArray stride.
        /// </summary>
        private struct CmWString
        {
            public IntPtr str;
        }

        private static bool ToCmDataArray(CmDataType2 cmDatType, Int32 arrLen,
            IntPtr arrDat, out object cmArrDat)
        {
            bool bRet;
            switch (cmDatType)
            {
                case CmDataType2.None:
                    cmArrDat = null;
                    bRet = true;
                    break;
                case CmDataType2.Guid:
                    // Each case picks the element type; arrLen must match the native element
                    // count, or the reads run past the buffer.
                    bRet = ToManagedArray(arrLen, arrDat, out Guid[] guids);
                    cmArrDat = guids;
                    break;
                case CmDataType2.Int32:
                    bRet = ToManagedArray(arrLen, arrDat, out Int32[] integers);
                    cmArrDat = integers;
                    break;
                case CmDataType2.Float:
                    bRet = ToManagedArray(arrLen, arrDat, out float[] floats);
                    cmArrDat = floats;
                    break;
                case CmDataType2.Byte:
                    // Bytes are read one element at a time with a stride of 1, the same path as
                    // the other types.
                    bRet = ToManagedArray(arrLen, arrDat, out Byte[] bytes);
                    cmArrDat = bytes;
                    break;
                case CmDataType2.CmWString:
                    bRet = ToManagedArray(arrLen, arrDat, out CmWString[] cmWStrs);
                    cmArrDat = cmWStrs;
                    break;
                default:
                    bRet = false;
                    cmArrDat = null;
                    break;
            }
            return bRet;
        }
    }
}

using System;
using System.Runtime.InteropServices;

namespace TordaVan.Driver
{
    /// <summary>
    /// Provides an interface to Zalrerel's Xear audio SDK (CmXearSDK).
    /// </summary>
    /// <remarks>
    /// All types, constants, and methods are direct mappings to the underlying library.
    /// Endpoint properties read by name: DisplayName, ControllerDisplayName, EndpointID,
    /// InstanceID, USBDeviceInstanceID, DriverVersion, USBRevisionNumber, VerboseName (string);
    /// DataFlow, JackType, USBVendorID, USBProductID, ChannelCount, MutingState,
    /// SystemEffectsControl (int); LicenseCategory (int[] of <see cref="CmLicenseCategory"/>);
    /// AudioSessions (string[]); VolumeLevelScalar, VolumeLevel (dB) and PeakValue (float[] of one
    /// channel, -1 = master); DefaultDevice (int[] per <see cref="CmDefaultRole"/>);
    /// IsFormatSupported (int[] per <see cref="AudioFormat"/>); DefaultFormat (<see cref="AudioFormat"/>);
    /// effect properties by their names (int).
    /// </remarks>
    public static class XearSDK
    {
        /// <summary>
        /// The name of the Xear SDK library.
        /// </summary>
        public const string DllPath = "CmXearSDK.dll";

        /// <summary>
        /// Defines the possible error codes.
        /// </summary>
        public enum CmErr
        {
            /// <summary>
            /// OK must stay zero and first; every wrapper's success check compares against it.
            /// </summary>
            OK,
            UnknownError,
            LicenseError,
            NotSupportedError,
            DeviceError,
            ParameterError,
            PropertyError,
            EventError,
            ResourceBusyError,
            FileError
        }

        /// <summary>
        /// Defines the supported Xear data types.
        /// </summary>
        public enum CmDataType
        {
            None,
            Guid,
            Int32,
            Float,
            Byte,
            CmWString,
            AudioFormat,
            ChannelVolume
        }

        /// <summary>
        /// Defines the direction of an audio endpoint.
        /// </summary>
        public enum CmDataFlow
        {
            CDF_Render,
            CDF_Capture,
            CDF_All,
            CDF_Unknown
        }

        /// <summary>
        /// Defines the jack (connector) type of an audio endpoint.
        /// </summary>
        public enum CmJackType
        {
            CJT_Unknown,
            CJT_Speaker,
            CJT_SpeakerQuarter,
            CJT_DesktopSpeaker,
            CJT_EchoSuppressingSpeakerphone,
            CJT_SpeakerPhone,
            CJT_Headphone,
            CJT_FrontHeadphone,
            CJT_Headset,
            CJT_CommunicationSpeaker,
            CJT_Microphone,
            CJT_DesktopMicrophone,
            CJT_FrontMic,
            CJT_MicrophoneArray,
            CJT_SPDIF,
            CJT_Line,
            CJT_AUX,
            CJT_SPDIFInRCA,
            CJT_HDMI,
            CJT_CDPlayer,
            CJT_StereoMix
        }

        /// <summary>
        /// Defines the licensed effect categories of an audio endpoint.
        /// </summary>
        public enum CmLicenseCategory
        {
            CLC_Equalizer10Bands,
            CLC_EnvironmentEffects,
            CLC_SpeakerShifter,
            CLC_XearSurroundHeadphone,
            CLC_XearSingFX_KeyShifting,
            CLC_XearSingFX_VocalFading,
            CLC_XearSingFX_Echo,
            CLC_XearSingFX_MagicVoice,
            CLC_XearAudioBrilliant,
            CLC_XearDynamicBass,
            CLC_XearSmartVolume,
            CLC_XearVoiceClarity,
            CLC_SurroundMax,
            CLC_NoiseReduction,
            CLC_NoiseGate,
            CLC_Compressor,
            CLC_LDR,
            CLC_AINoiseReduction,
            CLC_AIMagicVoice,
            CLC_HeadTracking
        }

        /// <summary>
        /// Defines the default device roles.
        /// </summary>
        public enum CmDefaultRole
        {
            CDR_Multimedia = 1,
            CDR_Communication = 2
        }

        /// <summary>
        /// Defines the possible device states.
        /// </summary>
        public enum CmDeviceState
        {
            CDS_Active = 1,
            CDS_Disabled = 2,
            CDS_NotPresent = 4,
            CDS_Unplugged = 8
        }

        /// <summary>
        /// Defines the kinds of event callbacks.
        /// </summary>
        public enum CmCallbackType
        {
            CCT_DeviceState,
            CCT_DefaultDevice,
            CCT_DefaultFormat,
            CCT_DeviceVolume,
            CCT_EffectValue,
            CCT_AudioSession,
            CCT_Unknown
        }

        /// <summary>
        /// Defines an audio stream format.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AudioFormat
        {
            public Int32 Channels;
            public Int32 BitDepth;
            public Int32 SampleRate;
        }

        /// <summary>
        /// Defines the volume of one channel (-1 = master).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ChannelVolume
        {
            public Int32 Channel;
            public float Volume;
        }

        /// <summary>
        /// Defines the delegate to use for the event callback mode.
        /// </summary>
        /// <param name="cbType">The kind of event.</param>
        /// <param name="audEndptUID">The corresponding audio endpoint UID.</param>
        /// <param name="datType">The data type of the payload.</param>
        /// <param name="arrLen">The length of the payload array.</param>
        /// <param name="arrDat">The payload array, owned by the library.</param>
        /// <param name="usrDat">A user reference object.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void CmFuncPtrCallback(CmCallbackType cbType, Guid audEndptUID,
            CmDataType datType, Int32 arrLen, IntPtr arrDat, IntPtr usrDat);

        /// <summary>
        /// Defines the event callback settings. The caller must keep Callback referenced until
        /// the settings are cleared.
        /// </summary>
        public struct EventSettings
        {
            public CmFuncPtrCallback Callback;
            public IntPtr UserData;
        }

        [DllImport(DllPath, EntryPoint = "CmInit", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmInit();

        /// <summary>
        /// Initializes the Xear SDK library.
        /// </summary>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates whether the operation was successful.
        /// </returns>
        public static bool Initialize(out CmErr cmErr)
        {
            cmErr = CmInit();
            return (cmErr == CmErr.OK);
        }

        [DllImport(DllPath, EntryPoint = "CmDeinit", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmDeinit();

        /// <summary>
        /// Deinitializes the Xear SDK library.
        /// </summary>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates whether the operation was successful.
        /// </returns>
        public static bool Deinitialize(out CmErr cmErr)
        {
            cmErr = CmDeinit();
            return (cmErr == CmErr.OK);
        }

        [DllImport(DllPath, EntryPoint = "CmSetEventSettings", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmSetEventSettings(CmFuncPtrCallback callback, IntPtr usrDat);

        /// <summary>
        /// Sets or clears (null Callback) the event callback.
        /// </summary>
        /// <param name="evtSettings">The callback and its user reference object.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates whether the operation was successful.
        /// </returns>
        public static bool SetEventSettings(EventSettings evtSettings, out CmErr cmErr)
        {
            cmErr = CmSetEventSettings(evtSettings.Callback, evtSettings.UserData);
            return (cmErr == CmErr.OK);
        }

        [DllImport(DllPath, EntryPoint = "CmActivateLicense", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmActivateLicense(Guid licGuid);

        /// <summary>
        /// Offers a licence GUID to the library for activation.
        /// </summary>
        /// <param name="licGuid">The licence GUID.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates whether the licence was activated.
        /// </returns>
        public static bool ActivateLicense(Guid licGuid, out CmErr cmErr)
        {
            cmErr = CmActivateLicense(licGuid);
            return (cmErr == CmErr.OK);
        }

        /// <summary>
        /// Must be given the same type, length and pointer that the library returned.
        /// </summary>
        [DllImport(DllPath, EntryPoint = "CmFreeData", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmFreeData(CmDataType datType, Int32 arrLen, IntPtr arrDat);

        [DllImport(DllPath, EntryPoint = "CmGetAudioEndpoint", CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmGetAudioEndpoint(CmDataFlow dataFlow, ref CmDataType datType,
            ref Int32 arrLen, out IntPtr arrDat);

        /// <summary>
        /// Retrieves the active audio endpoints of a data flow (<see cref="CmDataFlow.CDF_All"/> for all).
        /// </summary>
        /// <param name="dataFlow">The data flow to list.</param>
        /// <param name="audEndptUIDs">The corresponding audio endpoint UIDs.</param>
        /// <param name="cmErr">The corresponding error code.</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates whether the operation was successful.
        /// </returns>
        public static bool GetAudioEndpoint(CmDataFlow dataFlow, out Guid[] audEndptUIDs, out CmErr cmErr)
        {
            audEndptUIDs = Array.Empty<Guid>();
            CmDataType datType = CmDataType.None;
            Int32 arrLen = 0;
            cmErr = CmGetAudioEndpoint(dataFlow, ref datType, ref arrLen, out IntPtr arrDat);
            if (cmErr != CmErr.OK)
                return false;
            if (ToCSWrappedArray(datType, arrLen, arrDat, out object csArrDat) && csArrDat != null)
                audEndptUIDs = (Guid[])csArrDat;
            CmFreeData(datType, arrLen, arrDat);
            return true;
        }

        [DllImport(DllPath, EntryPoint = "CmGetProperty", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmGetProperty(Guid audEndptUID,
            [MarshalAs(UnmanagedType.LPWStr)] string prop, CmDataType inDatType, Int32 inArrLen,
            IntPtr inArrDat, ref CmDataType outDatType, ref Int32 outArrLen, out IntPtr outArrDat);

        [DllImport(DllPath, EntryPoint = "CmSetProperty", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.StdCall)]
        private static extern CmErr CmSetProperty(Guid audEndptUID,
            [MarshalAs(UnmanagedType.LPWStr)] string prop, CmDataType inDatType, Int32 inArrLen,
            IntPtr inArrDat);

        /// <summary>
        /// Retrieves an integer property of an audio endpoint (the first element of its value).
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out int dat, out CmErr cmErr)
        {
            bool bRet = GetProperty(audEndptUID, prop, out int[] arr, out cmErr);
            dat = (arr.Length != 0) ? arr[0] : 0;
            return bRet;
        }

        /// <summary>
        /// Retrieves a string property of an audio endpoint (the first element of its value).
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out string dat, out CmErr cmErr)
        {
            bool bRet = GetProperty(audEndptUID, prop, out string[] arr, out cmErr);
            dat = (arr.Length != 0) ? arr[0] : string.Empty;
            return bRet;
        }

        /// <summary>
        /// Retrieves a property of an audio endpoint that contains an array of integers.
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out int[] dat, out CmErr cmErr)
        {
            bool bRet = GetPropertyInternal(audEndptUID, prop, CmDataType.None, null, out object csArr, out cmErr);
            dat = (csArr as int[]) ?? Array.Empty<int>();
            return bRet;
        }

        /// <summary>
        /// Retrieves a property of an audio endpoint that contains an array of strings.
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out string[] dat, out CmErr cmErr)
        {
            bool bRet = GetPropertyInternal(audEndptUID, prop, CmDataType.None, null, out object csArr, out cmErr);
            dat = (csArr as string[]) ?? Array.Empty<string>();
            return bRet;
        }

        /// <summary>
        /// Retrieves one integer per given role, e.g. DefaultDevice: 1 when the endpoint is the
        /// default device of that role.
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out int[] dat, out CmErr cmErr,
            params CmDefaultRole[] roles)
        {
            bool bRet = GetPropertyInternal(audEndptUID, prop, CmDataType.Int32,
                Array.ConvertAll(roles, x => (int)x), out object csArr, out cmErr);
            dat = (csArr as int[]) ?? Array.Empty<int>();
            return bRet;
        }

        /// <summary>
        /// Retrieves one integer per given format, e.g. IsFormatSupported: non-zero when the
        /// endpoint supports that format.
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out int[] dat, out CmErr cmErr,
            params AudioFormat[] fmts)
        {
            bool bRet = GetPropertyInternal(audEndptUID, prop, CmDataType.AudioFormat, fmts, out object csArr, out cmErr);
            dat = (csArr as int[]) ?? Array.Empty<int>();
            return bRet;
        }

        /// <summary>
        /// Retrieves a float property of one channel (-1 = master), e.g. VolumeLevelScalar.
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out float[] dat, out CmErr cmErr, int channel)
        {
            bool bRet = GetPropertyInternal(audEndptUID, prop, CmDataType.Int32, new int[] { channel },
                out object csArr, out cmErr);
            dat = (csArr as float[]) ?? Array.Empty<float>();
            return bRet;
        }

        /// <summary>
        /// Retrieves a format property of an audio endpoint, e.g. DefaultFormat.
        /// </summary>
        public static bool GetProperty(Guid audEndptUID, string prop, out AudioFormat dat, out CmErr cmErr)
        {
            bool bRet = GetPropertyInternal(audEndptUID, prop, CmDataType.None, null, out object csArr, out cmErr);
            dat = (csArr is AudioFormat[] fmts && fmts.Length != 0) ? fmts[0] : new AudioFormat();
            return bRet;
        }

        /// <summary>
        /// Sets an integer property of an audio endpoint.
        /// </summary>
        public static bool SetProperty(Guid audEndptUID, string prop, int dat, out CmErr cmErr)
        {
            return SetPropertyInternal(audEndptUID, prop, CmDataType.Int32, new int[] { dat }, out cmErr);
        }

        /// <summary>
        /// Makes the audio endpoint the default device of a role (DefaultDevice).
        /// </summary>
        public static bool SetProperty(Guid audEndptUID, string prop, CmDefaultRole role, out CmErr cmErr)
        {
            return SetPropertyInternal(audEndptUID, prop, CmDataType.Int32, new int[] { (int)role }, out cmErr);
        }

        /// <summary>
        /// Sets a format property of an audio endpoint (DefaultFormat).
        /// </summary>
        public static bool SetProperty(Guid audEndptUID, string prop, AudioFormat fmt, out CmErr cmErr)
        {
            return SetPropertyInternal(audEndptUID, prop, CmDataType.AudioFormat, new AudioFormat[] { fmt }, out cmErr);
        }

        /// <summary>
        /// Sets the volume of one channel (-1 = master), e.g. VolumeLevelScalar.
        /// </summary>
        public static bool SetProperty(Guid audEndptUID, string prop, ChannelVolume vol, out CmErr cmErr)
        {
            return SetPropertyInternal(audEndptUID, prop, CmDataType.ChannelVolume, new ChannelVolume[] { vol }, out cmErr);
        }

        /// <summary>
        /// Converts an unmanaged data array into a managed data array.
        /// </summary>
        /// <param name="cmDatType">The corresponding Xear data type.</param>
        /// <param name="arrLen">The length of the array.</param>
        /// <param name="arrDat">The corresponding pointer to the array on the unmanaged heap.</param>
        /// <param name="csArrDat">The managed data array (null for <see cref="CmDataType.None"/>).</param>
        /// <returns>
        /// A <see cref="bool"/> value that indicates whether the conversion was successful.
        /// </returns>
        public static bool ToCSWrappedArray(CmDataType cmDatType, Int32 arrLen, IntPtr arrDat, out dynamic csArrDat)
        {
            bool bRet = true;
            switch (cmDatType)
            {
                case CmDataType.None:
                    csArrDat = null;
                    break;
                case CmDataType.Guid:
                    csArrDat = ToManagedArray<Guid>(arrLen, arrDat);
                    break;
                case CmDataType.Int32:
                    csArrDat = ToManagedArray<Int32>(arrLen, arrDat);
                    break;
                case CmDataType.Float:
                    csArrDat = ToManagedArray<float>(arrLen, arrDat);
                    break;
                case CmDataType.Byte:
                    csArrDat = ToManagedArray<Byte>(arrLen, arrDat);
                    break;
                case CmDataType.CmWString:
                    // The entries are UTF-16 pointers, copied here before the library frees them.
                    csArrDat = Array.ConvertAll(ToManagedArray<IntPtr>(arrLen, arrDat),
                        x => (x != IntPtr.Zero) ? (Marshal.PtrToStringUni(x) ?? string.Empty) : string.Empty);
                    break;
                case CmDataType.AudioFormat:
                    csArrDat = ToManagedArray<AudioFormat>(arrLen, arrDat);
                    break;
                default:
                    csArrDat = null;
                    bRet = false;
                    break;
            }
            return bRet;
        }

        private static bool GetPropertyInternal(Guid audEndptUID, string prop, CmDataType inDatType,
            Array inDat, out object csArr, out CmErr cmErr)
        {
            csArr = null;
            IntPtr inArrDat = ToIntPtr(inDat);
            CmDataType outDatType = CmDataType.None;
            Int32 outArrLen = 0;
            cmErr = CmGetProperty(audEndptUID, prop, inDatType, (inDat != null) ? inDat.Length : 0, inArrDat,
                ref outDatType, ref outArrLen, out IntPtr outArrDat);
            // Input memory is freed right after the call, whatever the result.
            if (inArrDat != IntPtr.Zero)
                Marshal.FreeHGlobal(inArrDat);
            if (cmErr != CmErr.OK)
                return false;
            ToCSWrappedArray(outDatType, outArrLen, outArrDat, out csArr);
            CmFreeData(outDatType, outArrLen, outArrDat);
            return true;
        }

        private static bool SetPropertyInternal(Guid audEndptUID, string prop, CmDataType inDatType,
            Array inDat, out CmErr cmErr)
        {
            IntPtr inArrDat = ToIntPtr(inDat);
            cmErr = CmSetProperty(audEndptUID, prop, inDatType, inDat.Length, inArrDat);
            Marshal.FreeHGlobal(inArrDat);
            return (cmErr == CmErr.OK);
        }

        // Helper marshalling methods
        private static IntPtr ToIntPtr(Array arrDat)
        {
            if (arrDat == null || arrDat.Length == 0)
                return IntPtr.Zero;
            int iLen = Marshal.SizeOf(arrDat.GetType().GetElementType());
            IntPtr ptr = Marshal.AllocHGlobal(arrDat.Length * iLen);
            long baseAddr = ptr.ToInt64();
            if (arrDat is int[] ints)
                Marshal.Copy(ints, 0, ptr, ints.Length);
            else
                for (int i = 0; i < arrDat.Length; ++i)
                    Marshal.StructureToPtr(arrDat.GetValue(i), new IntPtr(baseAddr + (i * iLen)), false);
            return ptr;
        }

        private static T[] ToManagedArray<T>(Int32 arrLen, IntPtr arrDat)
        {
            T[] arr = new T[arrLen];
            // Marshal.SizeOf gives the unmanaged size, 16 for Guid and the pointer size for IntPtr.
            int iLen = Marshal.SizeOf(typeof(T));
            long baseAddr = arrDat.ToInt64();
            for (int i = 0; i < arrLen; ++i)
                arr[i] = Marshal.PtrToStructure<T>(new IntPtr(baseAddr + (i * iLen)));
            return arr;
        }
    }
}

/*
 * Serializes all access to one ICmJokkooSDK behind a single lock. Each public call goes through
 * WithSdkBool or WithSdkOut. These refuse to run after Dispose, create and initialize the SDK on
 * first use through EnsureInitialized_NoLock, run the call, log any failure and turn exceptions
 * into a false result. The VID string is read from the delegate only when an initialization is
 * attempted, so a changed VID takes effect only after Reset has deinitialized the current
 * instance. Callers receive only a bool, and array outputs become empty arrays on failure.
 */
using System;
using System.Globalization;
using ElmeZa.UI.Driver.CmJokkoo;
using TordaVan.Helpers;
using static Zalrerel.CmJokkoo;

namespace ElmeZa.UI.Driver
{
    /// <summary>
    /// Jokkoo 周邊設備的 SDK 服務。
    /// Lazy 初始化、VID 驗證、try/catch 包覆全部集中於此。
    /// </summary>
    public sealed class JokkooSdkService : IDisposable
    {
        /// <summary>
        /// The delegate is invoked on every initialization attempt, not at construction. If it
        /// throws, the exception is caught and logged in EnsureInitialized_NoLock.
        /// </summary>
        private readonly Func<string> _getVidHex;
        /// <summary>
        /// The factory is called again after each Reset or failed initialization, so every
        /// successful initialization uses a fresh instance.
        /// </summary>
        private readonly Func<ICmJokkooSDK> _factory;
        /// <summary>
        /// This field is null until Initialize succeeds. It is set back to null by a failed
        /// initialization, a successful Reset and Dispose, and null means the next call initializes
        /// again.
        /// </summary>
        private ICmJokkooSDK _sdk;
        /// <summary>
        /// Once this is true, every wrapper and Reset return false, and Dispose returns without
        /// doing anything.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Initialization, every SDK call, Reset and Dispose all run while holding this lock, so
        /// calls from different threads run one at a time.
        /// </summary>
        private readonly object _sync = new object();

        /// <param name="getVidHex">取得 VID 字串 (例如 VendorId "0x0C76")。</param>
        /// <param name="factory">可覆寫的 SDK 工廠，供單元測試注入假實作；正式環境預設 new <see cref="CmJokkooSDK"/>() (Lazy)。</param>
        public JokkooSdkService(Func<string> getVidHex, Func<ICmJokkooSDK> factory = null)
        {
            _getVidHex = getVidHex ?? throw new ArgumentNullException(nameof(getVidHex));
            _factory = factory ?? (() => new CmJokkooSDK());
        }

        public bool EnableLog(CmLogType logType, string logPath, CmLogCallback logCallback, IntPtr usrDat)
        {
            // The CmErr2 value is only logged inside WithSdkBool and is discarded here. The caller
            // sees only the bool.
            return WithSdkBool(sdk => (sdk.EnableLog(logType, logPath, logCallback, usrDat, out var err), err), "EnableLog", out CmErr2 _);
        }

        public bool DisableLog()
        {
            return WithSdkBool(sdk => (sdk.DisableLog(out var err), err), "DisableLog", out CmErr2 _);
        }

        public bool GetDevice(out Guid[] devUids)
        {
            // On failure WithSdkOut leaves devUids as null, the default for the array type.
            bool b = WithSdkOut<Guid[]>(delegate (ICmJokkooSDK sdk)
            {
                bool ok = sdk.GetDevice(out var out_devUid, out var out_cmErr);
                return (ok, out_devUid, out_cmErr);
            }, "GetDevice", out devUids, out CmErr2 _);
            // The null from a failed call is replaced with an empty array, so callers can iterate
            // without a null check.
            if (!b) devUids = Array.Empty<Guid>();
            return b;
        }

        public bool GetProperty(Guid devUid, string prop, out int[] data)
        {
            bool b = WithSdkOut<int[]>(delegate (ICmJokkooSDK sdk)
            {
                bool ok = sdk.GetProperty(devUid, prop, out int[] out_dat, out var out_cmErr);
                return (ok, out_dat, out_cmErr);
            }, "GetProperty<int[]>", out data, out CmErr2 _);
            // As in GetDevice, a failure yields an empty array rather than null.
            if (!b) data = Array.Empty<int>();
            return b;
        }

        public bool GetProperty(Guid devUid, string prop, out string[] data)
        {
            bool b = WithSdkOut<string[]>(delegate (ICmJokkooSDK sdk)
            {
                bool ok = sdk.GetProperty(devUid, prop, out string[] out_dat, out var out_cmErr);
                return (ok, out_dat, out_cmErr);
            }, "GetProperty<string[]>", out data, out CmErr2 _);
            if (!b) data = Array.Empty<string>();
            return b;
        }

        public bool RegisterEvent(CmEventCallback evtCallback, IntPtr usrDat)
        {
            return WithSdkBool(sdk => (sdk.RegisterEvent(evtCallback, usrDat, out var err), err), "RegisterEvent", out CmErr2 _);
        }

        public bool DeregisterEvent()
        {
            return WithSdkBool(sdk => (sdk.DeregisterEvent(out var err), err), "DeregisterEvent", out CmErr2 _);
        }

        public bool SendFeature(Guid devUid, int featId, int paramId, int data, string utf8Str = null)
        {
            // The feature ID is logged in hex with at least two digits, so 10 appears as "0A".
            // This log line is written even when the service is disposed.
            LogHelper.Debug($"[{DateTime.Now:HH:mm:ss.fff}] SendFeature Uid: {devUid}, Feature ID: {featId:X2}, Parameter ID: {paramId}, Data: {data}", false);
            return WithSdkBool(sdk => (sdk.SendFeature(devUid, featId, paramId, data, utf8Str, out var err), err), "SendFeature", out CmErr2 _);
        }

        public bool ToCsWrapArray(CmDataType2 cmDatType, int arrLen, IntPtr arrDat, out object csArrDat)
        {
            // csArrDat is an out parameter and so cannot be used inside a lambda. The lambda
            // therefore writes to this local instead, and the value is copied out afterwards.
            object outValue = null;
            bool b = WithSdkBool(sdk => (sdk.ToCsWrapArray(cmDatType, arrLen, arrDat, out outValue, out var err), err), "ToCsWrapArray", out CmErr2 _);
            // A failed call yields null even if the SDK wrote something to outValue.
            csArrDat = b ? outValue : null;
            return b;
        }

        /// <summary>
        /// Reset returns true when there is nothing to deinitialize. After a successful Reset, the
        /// next SDK call runs the full initialization again, including reading the VID and calling
        /// the factory. If Deinitialize fails, the existing instance stays in place and is reused
        /// without being initialized again.
        /// </summary>
        public bool Reset()
        {
            lock (_sync)
            {
                if (_disposed) return false;
                if (_sdk == null)
                    return true;
                return Deinitialize_NoLock();
            }
        }

        /// <summary>
        /// Dispose is idempotent. A Deinitialize failure or exception is only logged, and the
        /// finally block clears _sdk and sets _disposed in every case.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed) return;

                try
                {
                    if (_sdk != null)
                    {
                        bool ok = _sdk.Deinitialize(out var cmErr);
                        if (!ok)
                        {
                            LogHelper.Error($"cmJokkooSDK Deinitialize Failed. (Dispose) CmErr={cmErr}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"cmJokkooSDK exception in Dispose: {ex}");
                }
                finally
                {
                    _sdk = null;
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// cmErr starts as UnknownError, which covers the disposed path. If initialization fails,
        /// cmErr carries the error code from initialization. Otherwise it carries the code returned
        /// by the action, and the action's bool is returned unchanged.
        /// </summary>
        private bool WithSdkBool(Func<ICmJokkooSDK, (bool ok, CmErr2 cmErr)> action, string actionName, out CmErr2 cmErr)
        {
            cmErr = CmErr2.UnknownError;

            lock (_sync)
            {
                if (_disposed)
                {
                    LogHelper.Error($"JokkooSdkService is disposed. ({actionName})");
                    return false;
                }

                if (!EnsureInitialized_NoLock(actionName, out cmErr))
                {
                    return false;
                }

                try
                {
                    (bool ok, CmErr2 cmErr) tuple = action(_sdk);
                    cmErr = tuple.cmErr;

                    if (!tuple.ok)
                    {
                        LogHelper.Error($"cmJokkooSDK {actionName} Failed. CmErr={cmErr}");
                    }
                    return tuple.ok;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"cmJokkooSDK exception in {actionName}: {ex}");
                    cmErr = CmErr2.UnknownError;
                    return false;
                }
            }
        }

        /// <summary>
        /// value is copied out only when the action reports success. Every other path leaves
        /// default(T) in it, so a failed call never exposes a partial result.
        /// </summary>
        private bool WithSdkOut<T>(Func<ICmJokkooSDK, (bool ok, T value, CmErr2 cmErr)> action, string actionName, out T value, out CmErr2 cmErr)
        {
            value = default(T);
            cmErr = CmErr2.UnknownError;

            lock (_sync)
            {
                if (_disposed)
                {
                    LogHelper.Error($"JokkooSdkService is disposed. ({actionName})");
                    return false;
                }

                if (!EnsureInitialized_NoLock(actionName, out cmErr))
                {
                    return false;
                }

                try
                {
                    (bool ok, T value, CmErr2 cmErr) tuple = action(_sdk);
                    cmErr = tuple.cmErr;

                    if (!tuple.ok)
                    {
                        LogHelper.Error($"cmJokkooSDK {actionName} Failed. CmErr={cmErr}");
                        return false;
                    }

                    value = tuple.value;
                    return true;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"cmJokkooSDK exception in {actionName}: {ex}");
                    cmErr = CmErr2.UnknownError;
                    return false;
                }
            }
        }

        /// <summary>
        /// The caller must already hold _sync. If _sdk already exists, this returns true without
        /// reading the VID again.
        /// </summary>
        private bool EnsureInitialized_NoLock(string caller, out CmErr2 cmErr)
        {
            cmErr = CmErr2.Ok;

            if (_sdk != null)
            {
                return true;
            }

            // VID 字串(例如 "0x0C76") → int，傳給 cmJokkooSDK.Initialize(vid, ...)。
            string vidText;
            try
            {
                // A delegate that throws is reported as UnknownError. An empty or unparsable VID
                // is reported as ParameterError, which keeps the two cases distinct in the logs.
                vidText = _getVidHex();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Get VID failed in {caller}: {ex}");
                cmErr = CmErr2.UnknownError;
                return false;
            }

            // A null, empty or whitespace-only VID fails before the factory is ever called.
            if (string.IsNullOrWhiteSpace(vidText))
            {
                LogHelper.Error($"Jokkoo VID string is empty. ({caller})");
                cmErr = CmErr2.ParameterError;
                return false;
            }

            vidText = vidText.Trim();
            // NumberStyles.HexNumber accepts only the hex digits themselves, so the prefix is
            // stripped first, matching either case. For example, " 0X1a " trims to "0X1a", strips
            // to "1a" and parses to 26.
            if (vidText.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                vidText = vidText.Substring(2);
            }

            // Text that is not hex or is too long for an int fails here, and no SDK instance is
            // created.
            if (!int.TryParse(vidText, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var vid))
            {
                LogHelper.Error($"Jokkoo VID parse failed: '{vidText}'. ({caller})");
                cmErr = CmErr2.ParameterError;
                return false;
            }

            try
            {
                // Because the factory runs inside the try block, a factory that throws is logged
                // and reported as UnknownError.
                _sdk = _factory();
                if (_sdk == null)
                {
                    LogHelper.Error($"cmJokkooSDK factory returned null. ({caller})");
                    cmErr = CmErr2.UnknownError;
                    return false;
                }

                bool b = _sdk.Initialize(vid, out cmErr);
                if (!b)
                {
                    // The VID is logged with at least four hex digits, so 26 appears as 0x001A.
                    LogHelper.Error($"cmJokkooSDK Initialize Failed (VID=0x{vid:X4}). Caller={caller}, CmErr={cmErr}");
                    // Clearing the field makes the next call retry the whole sequence, including
                    // the VID read and the factory call.
                    _sdk = null;
                }
                return b;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"cmJokkooSDK exception in Initialize (caller={caller}): {ex}");
                _sdk = null;
                cmErr = CmErr2.UnknownError;
                return false;
            }
        }

        /// <summary>
        /// The caller must hold _sync and must ensure that _sdk is not null. Reset checks this
        /// before calling. _sdk is cleared only on success, so after a failure or exception the
        /// instance is kept.
        /// </summary>
        private bool Deinitialize_NoLock()
        {
            try
            {
                bool ok = _sdk.Deinitialize(out var cmErr);
                if (!ok)
                {
                    LogHelper.Error($"cmJokkooSDK Deinitialize Failed. CmErr={cmErr}");
                    return false;
                }
                _sdk = null;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"cmJokkooSDK exception in Deinitialize: {ex}");
                return false;
            }
        }
    }
}

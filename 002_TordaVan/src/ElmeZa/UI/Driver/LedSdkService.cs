/*
 * Wraps an LED SDK behind one lock, creating and initializing it lazily on first use and turning
 * every SDK failure or exception into a logged false result. Each public call passes a lambda to
 * WithSdkBool or WithSdkOut. These check disposal, then run EnsureInitialized_NoLock, which builds
 * the SDK from the factory using a VID parsed from the hex-string supplier, and finally run the
 * lambda against the shared _sdk. Reset deinitializes so the next call initializes again, while
 * Dispose deinitializes once and makes later public calls return false.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using ElmeZa.UI.Driver.CmLED;  
using TordaVan.Helpers;

namespace ElmeZa.UI.Driver
{
    public sealed class LedSdkService : IDisposable
    {
        /// <summary>
        /// Read only while _sdk is null, so a changed VID takes effect only after a successful
        /// Reset.
        /// </summary>
        private readonly Func<string> _getVidHex;
        private readonly Func<ICmLEDSDK> _factory;
        /// <summary>
        /// Null until Initialize succeeds, and null again after a successful Reset, a failed
        /// Initialize or Dispose, so a non-null value means an initialized SDK.
        /// </summary>
        private ICmLEDSDK? _sdk;

        private bool _disposed;
        /// <summary>
        /// Guards _sdk and _disposed, and is held around every SDK call, so calls from several
        /// threads run one at a time.
        /// </summary>
        private readonly object _sync = new();

        /// <summary>
        /// Does no SDK work; the SDK is created only when the first public call reaches
        /// EnsureInitialized_NoLock.
        /// </summary>
        public LedSdkService(Func<string> getVidHex, Func<ICmLEDSDK> factory = null)
        {
            _getVidHex = getVidHex ?? throw new ArgumentNullException(nameof(getVidHex));
            _factory = factory ?? (() => new CmLEDSDK());
        }

        // ----- public APIs -----

        public bool GetDevice(out Guid[] devUid)
        {
            // On failure WithSdkOut leaves devUid at its default null, so the check below swaps in
            // an empty array and callers never get null with false.
            bool ok = WithSdkOut("GetDevice", (sdk) =>
            {
                bool r = sdk.GetDevice(out Guid[] guids);
                return (r, guids);
            }, out devUid);

            if (!ok)
                devUid = Array.Empty<Guid>();

            return ok;
        }

        public bool GetProperty(Guid devUid, string prop, out int[] dat)
        {
            bool ok = WithSdkOut("GetProperty<int[]>", (sdk) =>
            {
                bool r = sdk.GetProperty(devUid, prop, out int[] v);
                return (r, v);
            }, out dat);

            if (!ok)
                dat = Array.Empty<int>();

            return ok;
        }

        public bool GetProperty(Guid devUid, string prop, out string[] dat)
        {
            bool ok = WithSdkOut("GetProperty<string[]>", (sdk) =>
            {
                bool r = sdk.GetProperty(devUid, prop, out string[] v);
                return (r, v);
            }, out dat);

            if (!ok)
                dat = Array.Empty<string>();

            return ok;
        }

        /// <summary>
        /// inDat is passed to the SDK unchanged.
        /// </summary>
        public bool GetProperty(Guid devUid, string prop, out string[] outDat, params int[] inDat)
        {
            bool ok = WithSdkOut("GetProperty<string[]>(inDat)", (sdk) =>
            {
                bool r = sdk.GetProperty(devUid, prop, out string[] v, inDat);
                return (r, v);
            }, out outDat);

            if (!ok)
                outDat = Array.Empty<string>();

            return ok;
        }

        /// <summary>
        /// False here covers four cases, each logged: disposed service, failed initialization, SDK
        /// returning false, or an exception.
        /// </summary>
        public bool DisableLed(Guid devUid)
            => WithSdkBool("DisableLed", (sdk) => sdk.DisableLed(devUid));

        public bool EnableLedSolidColorMode(Guid devUid, Color color)
            => WithSdkBool("EnableLedSolidColorMode", (sdk) => sdk.EnableLedSolidColorMode(devUid, color));

        public bool EnableLedSequentialMode(Guid devUid, int dwellTime, Color[] colors)
            => WithSdkBool("EnableLedSequentialMode", (sdk) => sdk.EnableLedSequentialMode(devUid, dwellTime, colors));

        public bool EnableLedZigzagMode(Guid devUid, int dwellTime, Color[] colors)
            => WithSdkBool("EnableLedZigzagMode", (sdk) => sdk.EnableLedZigzagMode(devUid, dwellTime, colors));

        public bool EnableLedAudioReactiveMode(Guid devUid, Color[] colors)
            => WithSdkBool("EnableLedAudioReactiveMode", (sdk) => sdk.EnableLedAudioReactiveMode(devUid, colors));

        public bool GetLedColorLerp(Color color1, Color color2, out Color[] colors)
        {
            bool ok = WithSdkOut("GetLedColorLerp", (sdk) =>
            {
                bool r = sdk.GetLedColorLerp(color1, color2, out Color[] v);
                return (r, v);
            }, out colors);

            if (!ok)
                colors = Array.Empty<Color>();

            return ok;
        }
        /// <summary>
        /// Returns true without work if never initialized and false once disposed. If Deinitialize
        /// fails, _sdk is kept, so later calls reuse that instance without initializing it again.
        /// </summary>
        public bool Reset()
        {
            lock (_sync)
            {
                if (_disposed)
                    return false;

                if (_sdk == null)
                    return true; // not initialized, nothing to deinit

                return Deinitialize_NoLock();
            }
        }

        // ----- Dispose -----
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                try
                {
                    // The finally clears _sdk and sets _disposed even when Deinitialize fails or
                    // throws, so Dispose never lets an SDK exception escape and does its work only
                    // once.
                    if (_sdk != null && !_sdk.Deinitialize())
                        LogHelper.Error("cmLEDSDK Deinitialize Failed. (Dispose)");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"cmLEDSDK exception in Dispose: {ex}");
                }
                finally
                {
                    _sdk = null;
                    _disposed = true;
                }
            }
        }

        // ----- internal helpers -----
        private bool WithSdkBool(string actionName, Func<ICmLEDSDK, bool> action)
        {
            // The disposal check sits inside the lock so a concurrent Dispose cannot run between
            // the check and the SDK call.
            lock (_sync)
            {
                if (_disposed)
                {
                    LogHelper.Error("LedSdkService is disposed. (" + actionName + ")");
                    return false;
                }

                if (!EnsureInitialized_NoLock(actionName))
                    return false;

                try
                {
                    // _sdk is non-null here because EnsureInitialized_NoLock returned true under
                    // the same lock.
                    bool ok = action(_sdk);
                    if (!ok)
                        LogHelper.Error("cmLEDSDK " + actionName + " Failed.");
                    return ok;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"cmLEDSDK exception in {actionName}: {ex}");
                    return false;
                }
            }
        }

        private bool WithSdkOut<T>(string actionName, Func<ICmLEDSDK, (bool ok, T value)> action, out T value)
        {
            // Assigned before any early return because an out parameter must be set on every path,
            // including the disposed and failed ones.
            value = default!;
            lock (_sync)
            {
                if (_disposed)
                {
                    LogHelper.Error("LedSdkService is disposed. (" + actionName + ")");
                    return false;
                }

                if (!EnsureInitialized_NoLock(actionName))
                    return false;

                try
                {
                    var result = action(_sdk);
                    if (!result.ok)
                    {
                        LogHelper.Error("cmLEDSDK " + actionName + " Failed.");
                        return false;
                    }

                    // The value is copied out only when the SDK reported success.
                    value = result.value;
                    return true;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"cmLEDSDK exception in {actionName}: {ex}");
                    return false;
                }
            }
        }

        private bool EnsureInitialized_NoLock(string caller)
        {
            // Fast path after the first successful initialization; the VID is not read again.
            if (_sdk != null)
                return true;

            string? vidHex;
            try
            {
                // Exceptions from the supplier are caught so a failing source yields false instead
                // of propagating.
                vidHex = _getVidHex();
            }
            catch (Exception ex)
            {
                LogHelper.Error($"Get VID failed in {caller}: {ex}");
                return false;
            }

            if (string.IsNullOrWhiteSpace(vidHex))
            {
                LogHelper.Error("LEDControlDevice_VID is empty. (" + caller + ")");
                return false;
            }

            // Normalize possible formats: "0x1234", "1234", "0X1234"
            vidHex = vidHex.Trim();
            if (vidHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                vidHex = vidHex.Substring(2);

            // For example, " 0x1A2b " trims to "0x1A2b", loses its prefix to "1A2b" and parses as
            // 6699. The prefix must be removed because HexNumber parsing does not accept "0x".
            if (!int.TryParse(vidHex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int vidInt))
            {
                LogHelper.Error("LEDControlDevice_VID parse failed: '" + vidHex + "'. (" + caller + ")");
                return false;
            }

            try
            {
                // _sdk is assigned before Initialize runs and cleared on every failure path, so
                // the next call retries with a fresh factory instance.
                _sdk = _factory();
                if (_sdk == null)
                {
                    LogHelper.Error("cmLEDSDK factory returned null. (" + caller + ")");
                    return false;
                }

                if (!_sdk.Initialize(vidInt))
                {
                    // X4 pads to at least four hex digits, so 6699 logs as VID=0x1A2B.
                    LogHelper.Error($"cmLEDSDK Initialize Failed. VID=0x{vidInt:X4}. ({caller})");
                    _sdk = null;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"cmLEDSDK exception in Initialize (caller={caller}): {ex}");
                _sdk = null;
                return false;
            }
        }

        /// <summary>
        /// Requires a non-null _sdk, which Reset checks before calling.
        /// </summary>
        private bool Deinitialize_NoLock()
        {
            try
            {
                if (!_sdk.Deinitialize())
                {
                    LogHelper.Error("cmLEDSDK Deinitialize Failed.");
                    return false;
                }

                // Cleared only on success, so EnsureInitialized_NoLock creates and initializes a
                // new instance on the next call.
                _sdk = null;
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"cmLEDSDK exception in Deinitialize: {ex}");
                return false;
            }
        }
    }
}

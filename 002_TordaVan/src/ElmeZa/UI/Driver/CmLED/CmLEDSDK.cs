/*
 * Every member forwards its arguments unchanged to the matching static Zalrerel.CmLED call and
 * returns that call's bool, so success or failure is all a caller of ICmLEDSDK learns. Out arrays,
 * such as device GUIDs, property values or lerped colours, are exactly what the native call filled
 * in. No state is held here, so one instance can serve every device, in whatever call order the
 * native API accepts.
 */
using System;

namespace ElmeZa.UI.Driver.CmLED
{
    /// <summary>
    /// Thin pass-through to the static native API behind ICmLEDSDK, letting tests substitute a
    /// fake through the service's factory. The error codes are dropped: the service logs failures.
    /// </summary>
    public class CmLEDSDK : ICmLEDSDK
    {
        public bool Initialize(int vid) => Zalrerel.CmLED.Initialize(vid, out _);
        public bool Deinitialize() => Zalrerel.CmLED.Deinitialize(out _);
        public bool GetDevice(out Guid[] devUid) => Zalrerel.CmLED.GetDevice(out devUid, out _);
        public bool GetProperty(Guid devUid, string prop, out int[] dat) => Zalrerel.CmLED.GetProperty(devUid, prop, out dat, out _);
        public bool GetProperty(Guid devUid, string prop, out string[] dat) => Zalrerel.CmLED.GetProperty(devUid, prop, out dat, out _);
        /// <summary>
        /// The params inputs go last to the native call, after the discarded error out, so callers
        /// can pass zero or more ints without building an array.
        /// </summary>
        public bool GetProperty(Guid devUid, string prop, out string[] outDat, params int[] inDat) => Zalrerel.CmLED.GetProperty(devUid, prop, out outDat, out _, inDat);
        public bool DisableLed(Guid devUid) => Zalrerel.CmLED.DisableLed(devUid, out _);
        public bool EnableLedSolidColorMode(Guid devUid, int color) => Zalrerel.CmLED.EnableLedSolidColorMode(devUid, color, out _);
        public bool EnableLedSequentialMode(Guid devUid, int dwellTime, int[] colors) => Zalrerel.CmLED.EnableLedSequentialMode(devUid, dwellTime, colors, out _);
        public bool EnableLedZigzagMode(Guid devUid, int dwellTime, int[] colors) => Zalrerel.CmLED.EnableLedZigzagMode(devUid, dwellTime, colors, out _);
        public bool EnableLedAudioReactiveMode(Guid devUid, int[] colors) => Zalrerel.CmLED.EnableLedAudioReactiveMode(devUid, colors, out _);
        public bool GetLedColorLerp(int color1, int color2, out int[] colors) => Zalrerel.CmLED.GetLedColorLerp(color1, color2, out colors, out _);
    }
}

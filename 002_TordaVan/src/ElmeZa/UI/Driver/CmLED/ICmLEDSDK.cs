using System;
using System.Windows.Media;

namespace ElmeZa.UI.Driver.CmLED
{
    /// <summary>
    /// Every member reports success through its bool result. Colours are 0xRRGGBB integers here;
    /// the Color forms LedSdkService calls are the extensions below, so that no WPF type is in the
    /// members an implementation overrides and the SDK also loads where WPF is absent.
    /// </summary>
    public interface ICmLEDSDK
    {
        /// <summary>
        /// The devices are selected here by USB vendor id.
        /// </summary>
        bool Initialize(int vid);
        bool Deinitialize();

        bool GetDevice(out Guid[] devUid);
        bool GetProperty(Guid devUid, string prop, out int[] dat);
        bool GetProperty(Guid devUid, string prop, out string[] dat);
        bool GetProperty(Guid devUid, string prop, out string[] outDat, params int[] inDat);

        bool DisableLed(Guid devUid);
        bool EnableLedSolidColorMode(Guid devUid, int color);
        /// <summary>
        /// dwellTime is how long each colour is held, in milliseconds.
        /// </summary>
        bool EnableLedSequentialMode(Guid devUid, int dwellTime, int[] colors);
        bool EnableLedZigzagMode(Guid devUid, int dwellTime, int[] colors);
        bool EnableLedAudioReactiveMode(Guid devUid, int[] colors);
        /// <summary>
        /// The colour steps from color1 to color2, both included.
        /// </summary>
        bool GetLedColorLerp(int color1, int color2, out int[] colors);
    }

    /// <summary>
    /// The Color forms of the colour calls: colours go to the SDK as 0xRRGGBB and come back as
    /// opaque colours.
    /// </summary>
    public static class CmLEDColorExtensions
    {
        public static bool EnableLedSolidColorMode(this ICmLEDSDK sdk, Guid devUid, Color color)
            => sdk.EnableLedSolidColorMode(devUid, ToRgb(color));

        public static bool EnableLedSequentialMode(this ICmLEDSDK sdk, Guid devUid, int dwellTime, Color[] colors)
            => sdk.EnableLedSequentialMode(devUid, dwellTime, Array.ConvertAll(colors, c => ToRgb(c)));

        public static bool EnableLedZigzagMode(this ICmLEDSDK sdk, Guid devUid, int dwellTime, Color[] colors)
            => sdk.EnableLedZigzagMode(devUid, dwellTime, Array.ConvertAll(colors, c => ToRgb(c)));

        public static bool EnableLedAudioReactiveMode(this ICmLEDSDK sdk, Guid devUid, Color[] colors)
            => sdk.EnableLedAudioReactiveMode(devUid, Array.ConvertAll(colors, c => ToRgb(c)));

        public static bool GetLedColorLerp(this ICmLEDSDK sdk, Color color1, Color color2, out Color[] colors)
        {
            bool r = sdk.GetLedColorLerp(ToRgb(color1), ToRgb(color2), out int[] rgbs);
            colors = Array.ConvertAll(rgbs, rgb => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            return r;
        }

        // Alpha is dropped: the LEDs have none.
        private static int ToRgb(Color color) => (color.R << 16) | (color.G << 8) | color.B;
    }
}

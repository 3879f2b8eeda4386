using System;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;

namespace ElmeZa.UI.Driver
{
    /// <summary>
    /// Xear 音效 SDK 的服務：端點音量的讀寫 (DriverInstance.XearSdkService 提供)。
    /// </summary>
    public sealed class XearSdkService
    {
        /// <summary>
        /// Reads a float property of the first given channel (-1 = master), e.g. VolumeLevel.
        /// </summary>
        public bool GetProperty(Guid audEndptUID, string prop, out float[] data, int[] channels)
        {
            return XearSDK.GetProperty(audEndptUID, prop, out data, out CmErr err, channels[0]);
        }

        /// <summary>
        /// Sets the volume of one channel (-1 = master), e.g. VolumeLevelScalar.
        /// </summary>
        public bool SetProperty(Guid audEndptUID, string prop, ChannelVolume volume)
        {
            return XearSDK.SetProperty(audEndptUID, prop, volume, out CmErr err);
        }
    }
}

using System;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;
using static TordaVan.EffectControls.RecordingEffect.SoftwareEffectControl;

namespace TordaVan.EffectControls.RecordingEffect
{
    /// <summary>
    /// 錄音效果：開關與模式存於端點的驅動屬性，並切換各模式對應效果的啟用屬性。
    /// </summary>
    public class RecordingEffectHandler
    {
        public const string propertyName_RecordingEffect_Enable = "Enable_RECEFFECT_LFX";
        public const string propertyName_RecordingEffect_LastMode = "RECEFFECT_LastMode";
        private const string propertyName_AiMagicVoice_Enable = "AI_MagicVoice_Enable";

        /// <summary>
        /// The licence category whose effect each mode turns on, indexed by mode.
        /// </summary>
        private static readonly CmLicenseCategory[] modeCategories =
        {
            CmLicenseCategory.CLC_NoiseGate,
            CmLicenseCategory.CLC_Compressor,
            CmLicenseCategory.CLC_LDR,
            CmLicenseCategory.CLC_AINoiseReduction
        };

        private Guid AudioEndpointUID = Guid.Empty;

        public RecordingEffectHandler(Guid audioEndpointUID)
        {
            AudioEndpointUID = audioEndpointUID;
        }

        /// <summary>
        /// Only exactly 1 counts as enabled; a failed read counts as off.
        /// </summary>
        public bool IsEnabled()
        {
            int intValue;
            CmErr err;
            return XearSDK.GetProperty(AudioEndpointUID, propertyName_RecordingEffect_Enable, out intValue, out err) && intValue == 1;
        }

        /// <summary>
        /// A failed read (no mode chosen yet) gives the first mode, NoiseGate.
        /// </summary>
        public XearSoftwareRecordingEffectLastMode GetLastMode()
        {
            int intValue;
            CmErr err;
            if (XearSDK.GetProperty(AudioEndpointUID, propertyName_RecordingEffect_LastMode, out intValue, out err))
            {
                return (XearSoftwareRecordingEffectLastMode)intValue;
            }
            return XearSoftwareRecordingEffectLastMode.NoiseGate;
        }

        /// <summary>
        /// Writes the switch, then turns the last mode's effect on, or every mode's effect off.
        /// Returns the error of the switch write.
        /// </summary>
        public int SetEnable(bool enable)
        {
            CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, propertyName_RecordingEffect_Enable, enable ? 1 : 0, out err);
            ApplyMode(enable, GetLastMode());
            return (int)err;
        }

        /// <summary>
        /// Keeps the mode; while the effect is on, its effect replaces the previous mode's.
        /// Returns the error of the mode write.
        /// </summary>
        public int SetMode(XearSoftwareRecordingEffectLastMode mode)
        {
            CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, propertyName_RecordingEffect_LastMode, (int)mode, out err);
            if (IsEnabled())
            {
                ApplyMode(true, mode);
            }
            return (int)err;
        }

        /// <summary>
        /// AI noise reduction is left on while AI magic voice is on, which needs it (see
        /// AiMagicVoice.SetEnable).
        /// </summary>
        private void ApplyMode(bool enable, XearSoftwareRecordingEffectLastMode mode)
        {
            int intValue;
            CmErr err;
            bool aiMagicVoiceOn = XearSDK.GetProperty(AudioEndpointUID, propertyName_AiMagicVoice_Enable, out intValue, out err) && intValue == 1;
            for (int i = 0; i < modeCategories.Length; i++)
            {
                bool on = enable && (i == (int)mode);
                if (!on && aiMagicVoiceOn && modeCategories[i] == CmLicenseCategory.CLC_AINoiseReduction)
                {
                    continue;
                }
                XearSDK.SetProperty(AudioEndpointUID, EffectProperty.GetEnableName(modeCategories[i], CmDataFlow.CDF_Capture), on ? 1 : 0, out err);
            }
        }
    }
}

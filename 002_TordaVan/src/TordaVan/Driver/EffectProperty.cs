/*
 * Maps a licence category to the driver property string that switches its effect on and off. These
 * strings are lookup keys, so they have to be spelled as the driver spells them, suffix included.
 * Most end in _LFX, while the magic voice, AI and head-tracking names do not.
 */
using static TordaVan.Driver.XearSDK;

namespace TordaVan.Driver
{
    /// <summary>
    /// 授權類別與效果啟用屬性名稱的對應。
    /// </summary>
    public static class EffectProperty
    {
        /// <summary>
        /// Returns the driver property that switches the effect of a licence category on and off,
        /// or null for a category without one. AI noise reduction has one per data flow.
        /// </summary>
        public static string GetEnableName(CmLicenseCategory category, CmDataFlow dataFlow)
        {
            // The data flow matters only for AI noise reduction; every other case ignores it.
            switch (category)
            {
                case CmLicenseCategory.CLC_Equalizer10Bands: return "Enable_EQ_LFX";
                case CmLicenseCategory.CLC_EnvironmentEffects: return "Enable_ENV_LFX";
                case CmLicenseCategory.CLC_SpeakerShifter: return "Enable_SS_LFX";
                case CmLicenseCategory.CLC_XearSurroundHeadphone: return "Enable_CONLAB_HPSPK_LFX";
                case CmLicenseCategory.CLC_XearSingFX_KeyShifting: return "Enable_KEYSHIFT_LFX";
                case CmLicenseCategory.CLC_XearSingFX_VocalFading: return "Enable_VOCALFADING_LFX";
                case CmLicenseCategory.CLC_XearSingFX_Echo: return "Enable_ECHO_LFX";
                case CmLicenseCategory.CLC_XearSingFX_MagicVoice: return "Enable_MAGICVOICE";
                case CmLicenseCategory.CLC_XearAudioBrilliant: return "Enable_BRILLIANT_LFX";
                case CmLicenseCategory.CLC_XearDynamicBass: return "Enable_DYNAMICBASS_LFX";
                case CmLicenseCategory.CLC_XearSmartVolume: return "Enable_SMARTVOLUME_LFX";
                case CmLicenseCategory.CLC_XearVoiceClarity: return "Enable_VOICECLARITY_LFX";
                case CmLicenseCategory.CLC_SurroundMax: return "Enable_SURROUNDMAX_LFX";
                case CmLicenseCategory.CLC_NoiseReduction: return "Enable_NR_LFX";
                case CmLicenseCategory.CLC_NoiseGate: return "Enable_NOISEGATE_LFX";
                case CmLicenseCategory.CLC_Compressor: return "Enable_COMPRESSOR_LFX";
                case CmLicenseCategory.CLC_LDR: return "Enable_LDR_LFX";
                case CmLicenseCategory.CLC_AINoiseReduction:
                    // Any flow other than CDF_Render takes the capture name. CDF_Render gives
                    // AI_Playback_NR_Enable and CDF_Capture gives AI_NR_Enable, matching the level
                    // properties of AINRPlaybackControl and AINRCaptureControl.
                    return (dataFlow == CmDataFlow.CDF_Render) ? "AI_Playback_NR_Enable" : "AI_NR_Enable";
                case CmLicenseCategory.CLC_AIMagicVoice: return "AI_MagicVoice_Enable";
                case CmLicenseCategory.CLC_HeadTracking: return "HeadTracking_Enable";
                // A category with no case here yields null, so a caller must check for null before
                // using the name as a property.
                default: return null;
            }
        }
    }
}

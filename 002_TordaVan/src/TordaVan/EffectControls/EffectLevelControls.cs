/*
 * Each class binds one licensed effect to one audio endpoint. Its constructor hands the endpoint
 * GUID, the licence category and the data flow to EffectSettingControl, then adds a single slider
 * tied to the effect's level property, with a resource key for its label and a minimum and
 * maximum. The level name is a driver property string and has to be spelled as the driver expects.
 * The data flow decides whether the control belongs to a playback or a recording endpoint.
 */
using System;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.EffectControls
{
    /// <summary>
    /// 環繞耳機的設定：啟用與強度。
    /// </summary>
    public class XearSurroundHeadphoneControl : EffectSettingControl
    {
        /// <summary>
        /// CONLAB_HPSPK_Level is the level counterpart of Enable_CONLAB_HPSPK_LFX, the switch
        /// EffectProperty gives for this category.
        /// </summary>
        private const string propertyName_Level = "CONLAB_HPSPK_Level";

        public XearSurroundHeadphoneControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearSurroundHeadphone, CmDataFlow.CDF_Render)
        {
            // Arguments run property name, label resource key, minimum, maximum; here 0 to 100, as
            // for most effects below.
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 環境音效的設定：啟用與強度。
    /// </summary>
    public class EnvironmentEffectsControl : EffectSettingControl
    {
        /// <summary>
        /// ENV_Level goes with the Enable_ENV_LFX switch.
        /// </summary>
        private const string propertyName_Level = "ENV_Level";

        public EnvironmentEffectsControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_EnvironmentEffects, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 升降調的設定：啟用與升降半音數。
    /// </summary>
    public class XearSingFxKeyShiftingControl : EffectSettingControl
    {
        private const string propertyName_Level = "KEYSHIFT_Level";

        public XearSingFxKeyShiftingControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearSingFX_KeyShifting, CmDataFlow.CDF_Render)
        {
            // The range is centred on zero and uses its own label key. It runs from -12 to 12:
            // negative values lower the key, positive values raise it, and 0 leaves it unchanged.
            AddSlider(propertyName_Level, "Text_Effect_Key", -12, 12);
        }
    }

    /// <summary>
    /// 人聲淡化的設定：啟用與強度。
    /// </summary>
    public class XearSingFxVocalFadingControl : EffectSettingControl
    {
        private const string propertyName_Level = "VOCALFADING_Level";

        public XearSingFxVocalFadingControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearSingFX_VocalFading, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 音效增亮的設定：啟用與強度。
    /// </summary>
    public class XearAudioBrilliantControl : EffectSettingControl
    {
        private const string propertyName_Level = "BRILLIANT_Level";

        public XearAudioBrilliantControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearAudioBrilliant, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 動態低音的設定：啟用與強度。
    /// </summary>
    public class XearDynamicBassControl : EffectSettingControl
    {
        private const string propertyName_Level = "DYNAMICBASS_Level";

        public XearDynamicBassControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearDynamicBass, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 智慧音量的設定：啟用與強度。
    /// </summary>
    public class XearSmartVolumeControl : EffectSettingControl
    {
        /// <summary>
        /// SMARTVOLUME_Level goes with Enable_SMARTVOLUME_LFX and uses the same 0 to 100 range and
        /// label as the others.
        /// </summary>
        private const string propertyName_Level = "SMARTVOLUME_Level";

        public XearSmartVolumeControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearSmartVolume, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 人聲清晰的設定：啟用與強度。
    /// </summary>
    public class XearVoiceClarityControl : EffectSettingControl
    {
        private const string propertyName_Level = "VOICECLARITY_Level";

        public XearVoiceClarityControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearVoiceClarity, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 極致環繞的設定：啟用與強度。
    /// </summary>
    public class XearSurroundMaxControl : EffectSettingControl
    {
        private const string propertyName_Level = "SURROUNDMAX_Level";

        /// <summary>
        /// The category is CLC_SurroundMax, without the Xear prefix that the class name carries.
        /// </summary>
        public XearSurroundMaxControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_SurroundMax, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 播放端 AI 降噪的設定：啟用與強度。
    /// </summary>
    public class AINRPlaybackControl : EffectSettingControl
    {
        /// <summary>
        /// Pairs with the AI_Playback_NR_Enable switch that EffectProperty returns for this
        /// category on the render flow.
        /// </summary>
        private const string propertyName_Level = "AI_Playback_NR_Level";

        /// <summary>
        /// Shares CLC_AINoiseReduction with AINRCaptureControl; only the data flow passed here
        /// tells the two apart.
        /// </summary>
        public AINRPlaybackControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_AINoiseReduction, CmDataFlow.CDF_Render)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 回音的設定：啟用與強度。
    /// </summary>
    public class XearSingFxEchoControl : EffectSettingControl
    {
        private const string propertyName_Level = "ECHO_Level";

        /// <summary>
        /// Unlike key shifting and vocal fading, the echo is attached to the capture flow, although
        /// all three are SingFX categories.
        /// </summary>
        public XearSingFxEchoControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_XearSingFX_Echo, CmDataFlow.CDF_Capture)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 降噪的設定：啟用與強度。
    /// </summary>
    public class NoiseReductionControl : EffectSettingControl
    {
        private const string propertyName_Level = "NR_Level";

        /// <summary>
        /// Classic noise reduction also sits on the capture flow, next to its AI counterpart below.
        /// </summary>
        public NoiseReductionControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_NoiseReduction, CmDataFlow.CDF_Capture)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }

    /// <summary>
    /// 錄音端 AI 降噪的設定：啟用與強度。
    /// </summary>
    public class AINRCaptureControl : EffectSettingControl
    {
        /// <summary>
        /// AI_NR_Level pairs with AI_NR_Enable, the name EffectProperty returns for
        /// CLC_AINoiseReduction when the flow is not CDF_Render.
        /// </summary>
        private const string propertyName_Level = "AI_NR_Level";

        /// <summary>
        /// Same category as AINRPlaybackControl, but CDF_Capture makes it the recording-side
        /// control.
        /// </summary>
        public AINRCaptureControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_AINoiseReduction, CmDataFlow.CDF_Capture)
        {
            AddSlider(propertyName_Level, "Text_Effect_Level", 0, 100);
        }
    }
}

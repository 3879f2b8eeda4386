using System;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.EffectControls
{
    /// <summary>
    /// 虛擬喇叭位移的設定：啟用與每個喇叭的角度、距離。
    /// </summary>
    public class VirtualSpeakerShifterControl : EffectSettingControl
    {
        /// <summary>
        /// Each speaker X has the properties SS_X_ANGLE (degrees, 0 to 359) and SS_X_DIST (0 to 100).
        /// </summary>
        private static readonly string[] speakers = { "LF", "RF", "C", "LFE", "LS", "RS", "LB", "RB" };

        public VirtualSpeakerShifterControl(Guid audEndptUID)
            : base(audEndptUID, CmLicenseCategory.CLC_SpeakerShifter, CmDataFlow.CDF_Render)
        {
            foreach (string speaker in speakers)
            {
                AddSlider("SS_" + speaker + "_ANGLE", "Text_SS_" + speaker + "_ANGLE", 0, 359);
                AddSlider("SS_" + speaker + "_DIST", "Text_SS_" + speaker + "_DIST", 0, 100);
            }
        }
    }
}

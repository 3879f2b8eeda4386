namespace TordaVan.EffectControls.RecordingEffect
{
    /// <summary>
    /// 軟體錄音效果的模式定義。
    /// </summary>
    public static class SoftwareEffectControl
    {
        /// <summary>
        /// The mode the recording effect applies when on; it is kept while the effect is off. Each
        /// mode turns on the effect of one licence category (RecordingEffectHandler).
        /// </summary>
        public enum XearSoftwareRecordingEffectLastMode
        {
            NoiseGate = 0,
            Compressor = 1,
            LDR = 2,
            AiNoiseReduction = 3
        }
    }
}

namespace TordaVan.EffectControls.MagicVoice2
{
    /// <summary>
    /// 變聲目標。AI 目標帶 0x80 位元，低七位元為 TargetVoices.json 中的索引。
    /// </summary>
    public enum MagicVoice2Target
    {
        None = 0,
        Monster = 0x80,
        Cartoon = 0x81,
        Man = 0x82,
        Woman = 0x83
    }
}

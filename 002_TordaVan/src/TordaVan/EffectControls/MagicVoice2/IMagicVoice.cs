/*
 * The setters return an int code, while GetLastErrorCode and GetLastErrorString report errors
 * separately, so callers can switch implementations freely.
 */
namespace TordaVan.EffectControls.MagicVoice2
{
    /// <summary>
    /// AI 與傳統變聲共同的介面。
    /// </summary>
    internal interface IMagicVoice
    {
        int GetLastErrorCode();

        string GetLastErrorString();

        bool IsAvailable();

        int SetEnable(bool enable);

        bool IsEnabled();

        int SetTarget(MagicVoice2Target target);

        MagicVoice2Target GetTarget();
    }
}

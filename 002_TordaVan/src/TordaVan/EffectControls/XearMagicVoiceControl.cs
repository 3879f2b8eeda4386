/*
 * Shows the shared magic voice screen with the traditional voice only, so the AI-only controls
 * stay hidden.
 */
using System;
using TordaVan.EffectControls.MagicVoice2;

namespace TordaVan.EffectControls
{
    /// <summary>
    /// 傳統變聲（Xear SingFX）的設定：與 MagicVoice2Control 同一畫面，只用 TradMagicVoice。
    /// </summary>
    public class XearMagicVoiceControl : MagicVoice2Control
    {
        public XearMagicVoiceControl(Guid audEndptUID) : base(new TradMagicVoice(audEndptUID))
        {
        }
    }
}

/*
 * Wraps two driver properties of one audio endpoint, an on/off flag and a voice target, behind
 * IMagicVoice. Failed reads store a code and message in lastErrorCode and lastErrorString, which
 * callers can fetch afterwards. IsAvailable reads the enable flag and decides whether the feature
 * exists from whether that read succeeded.
 */
using System;
using TordaVan.Driver;
namespace TordaVan.EffectControls.MagicVoice2
{
    internal class TradMagicVoice : IMagicVoice
    {
        private System.Guid AudioEndpointUID = System.Guid.Empty;
        private const string propertyName_VelvoniaMagicVoice_Enable = "Enable_MAGICVOICE";
        private const string propertyName_VelvoniaMagicVoice_Mode = "MagicVoice_Selection";
        /// <summary>
        /// Only IsEnabled resets this to 0. A failed GetTarget leaves its code here until the next
        /// successful IsEnabled.
        /// </summary>
        private int lastErrorCode = 0;
        private string lastErrorString = "";
        public int GetLastErrorCode()
        {
            return this.lastErrorCode;
        }
        public string GetLastErrorString()
        {
            return this.lastErrorString;
        }
        public TradMagicVoice(System.Guid audioEndpointUID)
        {
            this.AudioEndpointUID = audioEndpointUID;
        }
        public bool IsAvailable()
        {
            // The result is discarded. The call is made only so that the read sets or clears
            // lastErrorCode, which decides availability.
            this.IsEnabled();
            if (lastErrorCode == 0)
                return true;
            else
                return false;
        }
        public int SetEnable(bool isEnable)
        {
            int iEnable = (isEnable) ? (1) : (0);
            XearSDK.CmErr errorCode;
            XearSDK.SetProperty(AudioEndpointUID, propertyName_VelvoniaMagicVoice_Enable, iEnable, out errorCode);
            // Returns 1 on success and 0 on failure, unlike SetTarget, which returns the raw error
            // code; failures here do not change lastErrorCode.
            return (errorCode == XearSDK.CmErr.OK) ? (1) : (0);
        }
        public bool IsEnabled()
        {
            int iEnable = 0;
            XearSDK.CmErr errorCode;
            if (XearSDK.GetProperty(AudioEndpointUID, propertyName_VelvoniaMagicVoice_Enable, out iEnable, out errorCode))
            {
                lastErrorCode = 0;
                // Only a stored 1 counts as enabled.
                return (iEnable == 1) ? (true) : (false);
            }
            else
            {
                lastErrorCode = (int)errorCode;
                lastErrorString = "Unable to get Magic Voice Enable property.";
            }
            return false;
        }
        public int SetTarget(MagicVoice2Target target)
        {
            XearSDK.CmErr errorCode;
            XearSDK.SetProperty(AudioEndpointUID, propertyName_VelvoniaMagicVoice_Mode, (int)target, out errorCode);
            // Returns the driver error code cast to int, so OK's value means success.
            return (int)errorCode;
        }
        public MagicVoice2Target GetTarget()
        {
            int iTarget;
            XearSDK.CmErr errorCode;
            if (XearSDK.GetProperty(AudioEndpointUID, propertyName_VelvoniaMagicVoice_Mode, out iTarget, out errorCode))
            {
                // Only the four known targets are passed through; any other stored number maps to
                // None, the same result as a failed read.
                if (iTarget == (int)MagicVoice2Target.Monster)
                    return MagicVoice2Target.Monster;
                else if (iTarget == (int)MagicVoice2Target.Cartoon)
                    return MagicVoice2Target.Cartoon;
                else if (iTarget == (int)MagicVoice2Target.Man)
                    return MagicVoice2Target.Man;
                else if (iTarget == (int)MagicVoice2Target.Woman)
                    return MagicVoice2Target.Woman;
                else
                {
                    return MagicVoice2Target.None;
                }
            }
            else
            {
                lastErrorCode = (int)errorCode;
                lastErrorString = "Unable to get Magic Voice Selection property.";
            }
            return MagicVoice2Target.None;
        }
    }
}

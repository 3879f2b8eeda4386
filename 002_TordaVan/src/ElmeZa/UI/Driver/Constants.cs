/*
 * Gives names to the numeric ids of device features and their parameters. JokkooFeatId puts
 * feature groups in separate hex ranges: playback 0x00–0x06, effects 0x10–0x15, recording
 * 0x40–0x43, voice 0x50–0x51, then 0xC0 and 0xFF. Each other enum names the ids within one
 * feature, so the same number changes meaning with the feature: 0x01 is Mode in EqModeParam but
 * Level in AudioBrilliantParam.
 */
namespace ElmeZa.UI.Driver
{
    // CMJOKKOO Feature IDs
    public enum JokkooFeatId
    {
        // Playback EQ
        PlaybackVolume = 0x00,
        PlaybackMute = 0x01,
        PlaybackEqMode = 0x02,
        PlaybackEqGain = 0x03,
        PlaybackEqBandFrequency = 0x04,
        PlaybackEqBandQValue = 0x05,
        PlaybackEqBandFilterType = 0x06,

        // Audio Effects
        SurroundHeadphone = 0x10,
        AudioBrilliant = 0x11,
        DynamicBass = 0x12,
        SmartVolume = 0x13,
        VoiceClarity = 0x14,
        VigilanceMode = 0x15,

        // Recording EQ
        RecordingVolume = 0x40,
        RecordingMute = 0x41,
        RecordingEqMode = 0x42,
        RecordingEqGain = 0x43,

        // Voice Processing
        MagicVoice = 0x50,
        AiNoiseReduction = 0x51,

        // LED Control
        Led = 0xC0,

        // App Sync
        AppSyncControl = 0xFF
    }

    public enum AppSyncParam
    {
        /// <summary>
        /// Numbering starts at 0x01 here, unlike the parameter enums that open with Status = 0x00.
        /// </summary>
        SyncRequest = 0x01,
        SyncCompleted = 0x02
    }

    public enum EqModeParam
    {
        Status = 0x00,
        Mode = 0x01,
        Name = 0x02
    }

    // EQ Bands for individual parameters
    public enum EqBand
    {
        /// <summary>
        /// Bands count from one, so the tenth band is 0x0A and no band uses zero.
        /// </summary>
        Band1 = 0x01,
        Band2 = 0x02,
        Band3 = 0x03,
        Band4 = 0x04,
        Band5 = 0x05,
        Band6 = 0x06,
        Band7 = 0x07,
        Band8 = 0x08,
        Band9 = 0x09,
        Band10 = 0x0A
    }

    // EQ Filter Types for equalizer
    public enum EqFilterType
    {
        Peaking = 0x00,
        LowPass = 0x01,
        HighPass = 0x02,
        Notch = 0x03,
        LowShelf = 0x04,
        HighShelf = 0x05
    }

    public enum SurroundHeadphoneParam
    {
        Status = 0x00,
        XshMode = 0x01,
        RoomSize = 0x02
    }

    public enum AudioBrilliantParam
    {
        Status = 0x00,
        Level = 0x01
    }

    public enum DynamicBassParam
    {
        Status = 0x00,
        Level = 0x01,
        CutOffFrequency = 0x02
    }

    public enum SmartVolumeParam
    {
        Status = 0x00,
        Level = 0x01,
        Mode = 0x02
    }

    public enum VoiceClarityParam
    {
        Status = 0x00,
        Level = 0x01,
        NoiseSuppressionLevel = 0x02
    }

    public enum VigilanceModeParam
    {
        Status = 0x00,
        Mode = 0x01,
        Level = 0x02
    }

    public enum MagicVoiceParam
    {
        Status = 0x00,
        Type = 0x01
    }

    public enum AiNoiseReductionParam
    {
        Status = 0x00,
        Level = 0x01
    }

    public enum LedParam
    {
        /// <summary>
        /// The four LED parameters run from 0x00 to 0x03.
        /// </summary>
        Status = 0x00,
        Color = 0x01,
        Pattern = 0x02,
        Speed = 0x03
    }
}

/*
 * Tests the AI and traditional magic voice controls and the software recording effect on a capture
 * endpoint of XearSDK, with voice settings held under RvcKey and in a temporary work folder. xUnit
 * builds a fresh instance per test. The constructor initializes the SDK, takes the first capture
 * endpoint, wipes the registry key and writes a target-voice list with one empty model file per
 * voice. Dispose undoes all three. The Collection attribute keeps these tests from running in
 * parallel, since they share the SDK's global state and the registry key.
 */
using System;
using System.IO;
using Microsoft.Win32;
using TordaVan.Driver;
using TordaVan.EffectControls.MagicVoice2;
using TordaVan.EffectControls.RecordingEffect;
using Xunit;
using static TordaVan.Driver.XearSDK;
using static TordaVan.EffectControls.RecordingEffect.SoftwareEffectControl;

namespace TordaVan.Tests
{
    /// <summary>
    /// Magic voice and recording effect over the CmXearSDK stand-in's capture endpoint and the
    /// RVC registry key (Mono keeps HKCU under ~/.mono/registry).
    /// </summary>
    [Collection("CmXearSDK alone")]
    public class MagicVoiceTests : IDisposable
    {
        private const string RvcKey = @"Software\ZalreRel\RVC\";
        /// <summary>
        /// Four voices alternate female and male, and the pitch tests refer to them by index 0 to 3
        /// in this order.
        /// </summary>
        private const string Voices = "{\"TargetVoices\":[" +
            "{\"friendlyName\":\"Anna\",\"targetName\":\"A\",\"fileName\":\"a.pth\",\"gender\":\"Female\"}," +
            "{\"friendlyName\":\"Bert\",\"targetName\":\"B\",\"fileName\":\"b.pth\",\"gender\":\"Male\"}," +
            "{\"friendlyName\":\"Cleo\",\"targetName\":\"C\",\"fileName\":\"c.pth\",\"gender\":\"Female\"}," +
            "{\"friendlyName\":\"Dirk\",\"targetName\":\"D\",\"fileName\":\"d.pth\",\"gender\":\"Male\"}]}";

        /// <summary>
        /// A unique folder name per test instance keeps one test's files from reaching the next.
        /// </summary>
        private readonly string rvcDir = Path.Combine(Path.GetTempPath(), "tv-rvc-" + Guid.NewGuid().ToString("N"));
        private readonly Guid mic;

        /// <summary>
        /// The program builds its paths with backslashes: on Linux each such path is one file name.
        /// </summary>
        public MagicVoiceTests()
        {
            Assert.True(XearSDK.Initialize(out CmErr err));
            Assert.True(XearSDK.GetAudioEndpoint(CmDataFlow.CDF_Capture, out Guid[] uids, out err));
            mic = uids[0];
            // Deleting the key first, with throwOnMissing false, drops values such as
            // PitchEstResult left by an earlier test.
            Registry.CurrentUser.DeleteSubKeyTree(RvcKey, false);
            SetReg("RvcWorkFolder", rvcDir);
            Directory.CreateDirectory(rvcDir + @"\pretrain_target");
            File.WriteAllText(rvcDir + @"\pretrain_target\TargetVoices.json", Voices);
            foreach (string name in new[] { "a.pth", "b.pth", "c.pth", "d.pth" })
                File.WriteAllText(rvcDir + @"\pretrain_target\" + name, "");
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(RvcKey, false);
            // Entries are matched with the folder's name as a prefix, which also catches the
            // backslash-named files that sit beside the folder on Linux.
            foreach (string path in Directory.GetFileSystemEntries(Path.GetDirectoryName(rvcDir), Path.GetFileName(rvcDir) + "*"))
            {
                if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
            }
            // This pairs with the Initialize in the constructor. The one test that deinitializes
            // the SDK initializes it again before it ends.
            XearSDK.Deinitialize(out CmErr err);
        }

        private static void SetReg(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RvcKey))
                key.SetValue(name, value);
        }

        /// <summary>
        /// Reads an int property of the capture endpoint and fails the test, naming the property,
        /// if the read fails.
        /// </summary>
        private int Prop(string name)
        {
            Assert.True(XearSDK.GetProperty(mic, name, out int value, out CmErr err), name);
            return value;
        }

        [Fact]
        public void DefaultPitch_FromTheEstimateUntilItIsCleared_ThenFromTheGenders()
        {
            var mv = new AiMagicVoice(mic);
            Assert.Equal(new[] { "Anna", "Bert", "Cleo", "Dirk" }, mv.GetTargetVoiceFriendlyNames());
            SetReg("PitchEstResult", 0);
            SetReg("PitchEstAll", "A,35,B,-20,C,0,D,12");
            // With an estimate present, the pitch comes from PitchEstAll: the first argument 1
            // picks the second voice, targetName B, whose -20 comes back as -2.0.
            Assert.Equal(-2.0, mv.GetDefaultPitchValue(1, 1));
            Assert.Equal(0, mv.GetLastErrorCode());

            Assert.Equal(0, mv.ClearPitchEstimationResult());
            // Once the estimate is cleared, defaults follow the genders. The first argument is the
            // target voice index, and the second is the speaker, 1 for male and 0 for female.
            Assert.False(mv.IsPitchEstimationDone());
            Assert.Equal(8.0, mv.GetDefaultPitchValue(0, 1));   // male speaker, female target
            Assert.Equal(-8.0, mv.GetDefaultPitchValue(1, 0));  // female speaker, male target
            Assert.Equal(0.0, mv.GetDefaultPitchValue(3, 1));   // both male
        }

        [Fact]
        public void DefaultPitch_OddPitchEstAll_GivesZeroAndAnError()
        {
            var mv = new AiMagicVoice(mic);
            SetReg("PitchEstResult", 0);
            SetReg("PitchEstAll", "A,35,B");
            // Three items leave the last name without a value, so 0.0 is returned and the error
            // code becomes -1.
            Assert.Equal(0.0, mv.GetDefaultPitchValue(0, 0));
            Assert.Equal(-1, mv.GetLastErrorCode());
        }

        [Fact]
        public void AiNrModes_RoundTrip_AndNoiseReductionWinsOverAlignment()
        {
            var mv = new AiMagicVoice(mic);
            foreach (int mode in new[] { 2, 1, 0 })
            {
                // Each mode is read straight back after being set. Mode 0 comes last, so the
                // endpoint is in mode 0 before the direct writes below.
                Assert.Equal(0, mv.SetAiNrRecordingMode(mode));
                Assert.Equal(mode, mv.GetAiNrRecordingMode());
            }
            XearSDK.SetProperty(mic, "AI_NR_Enable", 1, out CmErr err);
            XearSDK.SetProperty(mic, "AI_AEC_Enable", 1, out err);
            // With both flags on at once the mode reads as 1, so AI_NR_Enable takes precedence
            // over AI_AEC_Enable.
            Assert.Equal(1, mv.GetAiNrRecordingMode());
        }

        [Theory]
        [InlineData(true, XearSoftwareRecordingEffectLastMode.AiNoiseReduction, 1)]
        [InlineData(true, XearSoftwareRecordingEffectLastMode.Compressor, 0)]
        [InlineData(false, XearSoftwareRecordingEffectLastMode.AiNoiseReduction, 0)]
        public void SetEnable_OffKeepsAiNrOnlyForTheRecordingEffectsAiNrMode(bool recordingOn, XearSoftwareRecordingEffectLastMode mode, int aiNrAfter)
        {
            var recording = new RecordingEffectHandler(mic);
            recording.SetMode(mode);
            // The recording effect's mode and state are set before the magic voice exists, and
            // they decide what SetEnable(false) on the voice leaves behind.
            recording.SetEnable(recordingOn);
            var mv = new AiMagicVoice(mic);
            mv.SetEnable(true);
            Assert.True(mv.IsEnabled());
            // Turning the AI voice on also turns AI noise reduction on, in every case of this
            // theory.
            Assert.Equal(1, Prop("AI_NR_Enable"));
            mv.SetEnable(false);
            // Only an enabled recording effect in AiNoiseReduction mode keeps AI_NR_Enable at 1.
            // Compressor mode or a disabled effect lets it drop to 0.
            Assert.Equal(aiNrAfter, Prop("AI_NR_Enable"));
        }

        [Fact]
        public void Target_StoredAsIndexWithout0x80_ReadBackWithIt()
        {
            var mv = new AiMagicVoice(mic);
            Assert.Equal(0, mv.SetTarget(MagicVoice2Target.Woman));
            // The target is stored twice, on the endpoint and in the registry's TargetVoiceIndex,
            // both as 3, while GetTarget maps it back to Woman.
            Assert.Equal(3, Prop("AI_MagicVoice_TargetIndex"));
            Assert.Equal(3, Helpers.ToolsHelper.GetRegistryDataInt(RvcKey, "TargetVoiceIndex"));
            Assert.Equal(MagicVoice2Target.Woman, mv.GetTarget());
        }

        [Fact]
        public void MissingTargetVoicesJson_LeavesNoTargetsAndNoAi()
        {
            // Pointing the work folder at a path that doesn't exist puts TargetVoices.json out of
            // reach for the constructor.
            SetReg("RvcWorkFolder", rvcDir + "-none");
            SetReg("dummy_check_result", 1);
            var mv = new AiMagicVoice(mic);
            // The constructor records the error itself, so it is read here with no other call in
            // between.
            Assert.Equal(-991, mv.GetLastErrorCode());
            Assert.Empty(mv.GetTargetVoiceFriendlyNames());
            Assert.False(mv.IsAvailable());
        }

        [Fact]
        public void TradMagicVoice_TargetsRoundTrip_UnknownIsNone()
        {
            var mv = new TradMagicVoice(mic);
            Assert.Equal(0, mv.SetTarget(MagicVoice2Target.Cartoon));
            // Unlike the AI voice's stored index, the traditional selection property holds 0x81
            // for Cartoon.
            Assert.Equal(0x81, Prop("MagicVoice_Selection"));
            Assert.Equal(MagicVoice2Target.Cartoon, mv.GetTarget());
            XearSDK.SetProperty(mic, "MagicVoice_Selection", 5, out CmErr err);
            // A selection value with no matching target reads as None rather than failing.
            Assert.Equal(MagicVoice2Target.None, mv.GetTarget());
            XearSDK.Deinitialize(out err);                      // one failed read, then reads work again
            Assert.False(mv.IsAvailable());
            Assert.True(XearSDK.Initialize(out err));
            Assert.True(mv.IsAvailable());
        }

        [Fact]
        public void TradMagicVoice_FailedReadIsRecorded()
        {
            // A fresh Guid names no endpoint, so the property read fails and both the error code
            // and the text record it.
            var mv = new TradMagicVoice(Guid.NewGuid());
            Assert.Equal(MagicVoice2Target.None, mv.GetTarget());
            Assert.Equal((int)CmErr.DeviceError, mv.GetLastErrorCode());
            Assert.Equal("Unable to get Magic Voice Selection property.", mv.GetLastErrorString());
            Assert.False(mv.IsAvailable());
        }

        [Fact]
        public void RecordingEffect_TurnsOnTheLastModesEffectOnly_AndKeepsAiNrForAiMagicVoice()
        {
            var handler = new RecordingEffectHandler(mic);
            handler.SetMode(XearSoftwareRecordingEffectLastMode.Compressor);
            // SetMode only records the mode, and the compressor stays off until the effect is
            // enabled.
            Assert.Equal(0, Prop("Enable_COMPRESSOR_LFX"));
            handler.SetEnable(true);
            Assert.True(handler.IsEnabled());
            // Of the three effect flags and AI noise reduction, only the flag of the last mode is
            // on.
            Assert.Equal(new[] { 0, 1, 0, 0 }, new[] { Prop("Enable_NOISEGATE_LFX"), Prop("Enable_COMPRESSOR_LFX"), Prop("Enable_LDR_LFX"), Prop("AI_NR_Enable") });
            handler.SetMode(XearSoftwareRecordingEffectLastMode.AiNoiseReduction);
            Assert.Equal(XearSoftwareRecordingEffectLastMode.AiNoiseReduction, handler.GetLastMode());
            // Changing the mode while enabled moves the effect: the compressor goes off and AI
            // noise reduction comes on.
            Assert.Equal(new[] { 0, 1 }, new[] { Prop("Enable_COMPRESSOR_LFX"), Prop("AI_NR_Enable") });

            XearSDK.SetProperty(mic, "AI_MagicVoice_Enable", 1, out CmErr err);
            handler.SetEnable(false);
            Assert.False(handler.IsEnabled());
            // With the AI magic voice marked enabled on the endpoint, disabling the recording
            // effect leaves AI_NR_Enable on.
            Assert.Equal(1, Prop("AI_NR_Enable"));
            // A handler for an endpoint that doesn't exist reports NoiseGate as its last mode.
            Assert.Equal(XearSoftwareRecordingEffectLastMode.NoiseGate, new RecordingEffectHandler(Guid.NewGuid()).GetLastMode());
        }
    }
}

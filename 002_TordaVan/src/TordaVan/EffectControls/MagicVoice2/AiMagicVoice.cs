/*
 * Drives an AI voice-conversion effect on one audio endpoint. Its state lives in two places:
 * XearSDK properties keyed by the endpoint GUID, and registry values under one RVC subkey, some of
 * which this class only reads. The constructor loads the target-voice list from TargetVoices.json
 * in the RVC work folder, checks that each voice file exists, and starts the CmRVCServerCpp
 * process if it is not running. Most failures are stored in lastErrorCode and lastErrorString
 * instead of being thrown, so callers check GetLastErrorCode after a call. Pitch values cross both
 * channels as integers in tenths, so 25 stored means 2.5.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using TordaVan.Driver;
using TordaVan.EffectControls.RecordingEffect;
using TordaVan.Helpers;

namespace TordaVan.EffectControls.MagicVoice2 {
    class AiMagicVoice : IMagicVoice {
        /// <summary>
        /// Stays null unless the JSON file loads, and is indexed by the same target voice index
        /// that callers pass to GetTargetVoiceTargetName and GetDefaultPitchValue.
        /// </summary>
        Root targetVoicesConfig;

        /// <summary>
        /// Every registry read and write in this class uses this subkey. Several values here are
        /// read but never written by this class, such as PitchEstAll, AutoF0Value and the check
        /// results.
        /// </summary>
        const string RVC_REG_SUB_KEY = @"Software\ZalreRel\RVC\";

        private Guid AudioEndpointUID = Guid.Empty;

        /// <summary>
        /// Filled in JSON order, so position i matches TargetVoices[i]. It stays empty when the
        /// JSON file is missing.
        /// </summary>
        private List<string> targetVoiceFriendlyNames = new List<string>();

        public int GetLastErrorCode()
        {            
            return lastErrorCode;            
        }

        public string GetLastErrorString()
        {
            return lastErrorString;
        }

        private void DebugMessageWriteLine(string message)
        {
        }

        private string lastErrorString = "";
        /// <summary>
        /// Methods set this on failure. Only GetDefaultPitchValue sets it back to 0, so a value
        /// read after a call may come from an earlier call.
        /// </summary>
        private int lastErrorCode;

        public AiMagicVoice(Guid audioEndpointUID)
        {
            AudioEndpointUID = audioEndpointUID;

            // Every file path and the server executable path are built by appending to this
            // folder.
            string rvcWorkFolder = ToolsHelper.GetRegistryDataString(RVC_REG_SUB_KEY, "RvcWorkFolder");

            string jsonFilePath = rvcWorkFolder + @"\pretrain_target\TargetVoices.json";
            if (File.Exists(jsonFilePath)){
                string jsonContent = File.ReadAllText(jsonFilePath);
                targetVoicesConfig = JsonConvert.DeserializeObject<Root>(jsonContent);
                // Names are collected before the count and file checks, so the friendly-name list
                // is filled even when the constructor later returns early with -995 or -992.
                foreach(TargetVoice tv in targetVoicesConfig.TargetVoices)
                {
                    targetVoiceFriendlyNames.Add(tv.friendlyName);
                }
            }
            else{
                // Each early return leaves the rest of setup undone. Without the JSON file
                // targetVoicesConfig stays null, so GetTargetVoiceTargetName and
                // GetDefaultPitchValue need a successful load first.
                lastErrorCode = -991;
                lastErrorString = "Error: Unable to find TargetVoices.json file in pretrain_target folder!";
                return;
            }

            // Fewer than four targets is an error, but more than four is accepted.
            if (targetVoicesConfig.TargetVoices.Count < 4)
            {
                lastErrorCode = -995;
                lastErrorString = "TargetVoices.json does Not have 4 targets.";                
                DebugMessageWriteLine("Error: " + lastErrorString);
                return;
            }

            // Stops at the first missing voice file, so later entries are not checked. The error
            // string names only that one file.
            foreach (TargetVoice tv in targetVoicesConfig.TargetVoices){
                string fullFilePath = rvcWorkFolder + @"\pretrain_target\" + tv.fileName;
                if (!File.Exists(fullFilePath))
                {
                    lastErrorCode = -992;
                    lastErrorString = "Unable to find the target voice file: " + tv.fileName;
                    return;
                }
            }

            // 
            // Run 'CmRVCServerCpp.exe' of the RVC work folder when not running
            // But don't throw an exception when unable to run 'CmRVCServerCpp.exe' 
            //
            Process[] processes = Process.GetProcessesByName("CmRVCServerCpp");
            // Matches by process name without the .exe extension, so the server is launched only
            // when no instance with that name exists.
            if (processes.Length == 0)
            {
                DebugMessageWriteLine("CmRVCServerCpp is NOT running. Starting CmRVCServerCpp.exe...");

                try{
                    // Any exception from starting the process is caught and turned into -994, so
                    // the constructor still finishes. If no process by that name is found right
                    // after the start, -993 is recorded instead.
                    Process.Start(rvcWorkFolder + @"\CmRVCServerCpp.exe");
                    processes = Process.GetProcessesByName("CmRVCServerCpp");
                    if (processes.Length == 0)
                    {
                        lastErrorCode = -993;
                        lastErrorString = "Unable to find CmRVCServerCpp running.";
                    }
                }
                catch{
                    lastErrorCode = -994;
                    lastErrorString = "Unable to run CmRVCServerCpp.";
                }
            }
        }

        public List<string> GetTargetVoiceFriendlyNames(){
            return targetVoiceFriendlyNames;
        }

        public string GetTargetVoiceTargetName(int index){
            return targetVoicesConfig.TargetVoices[index].targetName;
        }

        public int SetTarget(MagicVoice2Target target){
            // Keeps only the low seven bits, and GetTarget puts 0x80 back. For example, an enum
            // value of 0x82 is stored as 2 and read back as 0x80 | 2 = 0x82.
            int intValue = ((int)target) & 0x7F;
            // The registry is written before the SDK call, so TargetVoiceIndex changes even when
            // setting the endpoint property fails. Only the SDK error is returned.
            ToolsHelper.SetRegistryDataInt(RVC_REG_SUB_KEY, "TargetVoiceIndex", intValue);

            XearSDK.CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, "AI_MagicVoice_TargetIndex", intValue, out err);
            return (int)err;
        }

        public MagicVoice2Target GetTarget(){
            int intValue;
            XearSDK.CmErr err;
            XearSDK.GetProperty(AudioEndpointUID, "AI_MagicVoice_TargetIndex", out intValue, out err);
            if (err == XearSDK.CmErr.OK)
            {
                return (MagicVoice2Target)(0x80 | intValue);
            }

            lastErrorCode = (int)err;
            lastErrorString = "Unable to get AI_MagicVoice_TargetIndex property.";
            // Monster is the fallback when the property cannot be read. The real cause is left in
            // lastErrorCode.
            return MagicVoice2Target.Monster;
        }

        /// <summary>
        /// Uses the pitch estimate only when PitchEstResult is 0 and PitchEstAll is non-empty;
        /// otherwise it falls back to a gender table. PitchEstAll holds comma-separated name,value
        /// pairs in tenths. For example, "A,35,B,-20" maps A to 35 and B to -20, so a target named
        /// A gives 3.5. A duplicate name, a non-numeric value, or a target name missing from the
        /// pairs throws instead of setting an error.
        /// </summary>
        public double GetDefaultPitchValue(int targetVoiceIndex, int speakerGender){
            int pitchEstimationResult = GetPitchEstimationResult();
            string strPitchEstAll = ToolsHelper.GetRegistryDataString(RVC_REG_SUB_KEY, "PitchEstAll");
            if (pitchEstimationResult == 0 && strPitchEstAll != ""){
                Dictionary<string, int> dict = new Dictionary<string, int>();
                string[] pairs = strPitchEstAll.Split(',');
                // An odd number of fields cannot form pairs. The method then records -1 and falls
                // through to return 0.
                if (pairs.Length % 2 == 0)
                {
                    for (int i = 0; i < pairs.Length; i += 2)
                    {
                        dict.Add(pairs[i], Convert.ToInt32(pairs[i + 1]));
                    }

                    int intEstPitch = dict[targetVoicesConfig.TargetVoices[targetVoiceIndex].targetName];

                    lastErrorCode = 0;
                    lastErrorString = "Return default pitch according pitch estimation.";
                    return (double)(intEstPitch) / 10;
                }

                lastErrorCode = -1;
                lastErrorString = "PitchEstAll registry data string is Not valid!";                   
            }
            else
            {
                lastErrorCode = 0;
                lastErrorString = "Pitch estimation is Not available, just use default pitch according speaker gender and target gender.";
                // Gender table: speaker 1 gets 0 for a Male target and 8 for a Female target.
                // Speaker 0 gets -8 for Male and 0 for Female. Any other speaker value or gender
                // string reaches the final return 0.
                string targetVoiceGender = targetVoicesConfig.TargetVoices[targetVoiceIndex].gender;

                if ((speakerGender == 1) && (targetVoiceGender == "Male")) {
                    return 0;
                }
                else if ((speakerGender == 1) && (targetVoiceGender == "Female")) {
                    return 8;
                }
                else if ((speakerGender == 0) && (targetVoiceGender == "Male")) {
                    return -8;
                }
                else if ((speakerGender == 0) && (targetVoiceGender == "Female")){
                    return 0;
                }
            }            
            
            return 0;
        }

        public double GetPitch(){
            int intValue;
            XearSDK.CmErr err;
            XearSDK.GetProperty(AudioEndpointUID, "AI_MagicVoice_Pitch", out intValue, out err);
            if (err == XearSDK.CmErr.OK)
            {
                // Converts from tenths, so 25 becomes 2.5. On failure the method returns 0, the
                // same as a real pitch of zero, so callers must check lastErrorCode.
                return (float)intValue / 10;
            }

            lastErrorCode = (int)err;
            lastErrorString = "Unable to get AI_MagicVoice_Pitch property.";
            return 0;
        }

        /// <summary>
        /// Enabling also turns AI noise reduction on. Disabling turns it off unless the recording
        /// effect is enabled with AiNoiseReduction as its last mode. The returned code comes from
        /// the last SetProperty call made. When noise reduction is kept on while disabling, that is
        /// the result of the enable-property call.
        /// </summary>
        public int SetEnable(bool enable){
            int intValue = enable ? 1 : 0;
            XearSDK.CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, "AI_MagicVoice_Enable", intValue, out err);

            if (enable)
            {
                intValue = 1;
                XearSDK.SetProperty(AudioEndpointUID, "AI_NR_Enable", intValue, out err);
            }
            else
            {
                bool aiNrEnabled = true;

                // 
                // Double check for the user's prefered setting
                // Let's turn off AI NR if user does Not use AI NR in recording
                //
                RecordingEffectHandler handler = new RecordingEffectHandler(AudioEndpointUID);
                if (!handler.IsEnabled())
                {
                    aiNrEnabled = false;
                }
                else if (handler.GetLastMode() != SoftwareEffectControl.XearSoftwareRecordingEffectLastMode.AiNoiseReduction)
                {
                    aiNrEnabled = false;
                }

                if (!aiNrEnabled)
                {
                    intValue = 0;
                    XearSDK.SetProperty(AudioEndpointUID, "AI_NR_Enable", intValue, out err);
                }
            }

            return (int)err;
        }

        public bool IsEnabled()
        {
            bool result = false;
            int intValue;
            XearSDK.CmErr err;
            XearSDK.GetProperty(AudioEndpointUID, "AI_MagicVoice_Enable", out intValue, out err);
            if (err == XearSDK.CmErr.OK)
            {
                result = (intValue == 1);
                return result;
            }
            
            lastErrorCode = (int)err;
            lastErrorString = "Unable to get AI Magic Voice Enable property.";

            return result;
        }

        public bool GetAutoPitchEnable(){
            int intValue = ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "AutoF0Enable");
            // Only a stored 1 counts as enabled; any other value reads as off.
            if (intValue == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public int SetPitchValue(double pitchValue){
            // The cast truncates toward zero, so 2.57 becomes 25 and -2.57 becomes -25. The SDK
            // error is ignored, and the result is that of the registry write.
            int intValue = (int)(pitchValue * 10.0);
            XearSDK.CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, "AI_MagicVoice_Pitch", intValue, out err);
            
            return ToolsHelper.SetRegistryDataInt(RVC_REG_SUB_KEY, "Pitch", intValue);
        }

        /// <summary>
        /// Reads GPUInfoCount entries named GPUInfo0, GPUInfo1 and so on. Each entry is a comma
        /// list of name, video memory, system memory, status and hardware check. The first entry
        /// with at least five fields and a non-zero status fills all four outputs and ends the
        /// loop. The method returns -1 if a status is not numeric, -2 if no entry qualifies, and 0
        /// on success.
        /// </summary>
        private int GetGPUInfo(ref string gpuName, ref string videoMemory, ref string systemMemory, ref string hardwareCheck)
        {
            int GPUInfoCount = ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "GPUInfoCount");

            gpuName = "";
            videoMemory = "";
            systemMemory = "";
            hardwareCheck = "";
            for (int i = 0; i < GPUInfoCount; i++)
            {
                string keyName = "GPUInfo" + i.ToString();
                string value = ToolsHelper.GetRegistryDataString(RVC_REG_SUB_KEY, keyName);
                string[] values = value.Split(',');
                if (values.Length >= 5)
                {
                    try
                    {
                        int status = Convert.ToInt32(values[3]);
                        if (status != 0)
                        {
                            gpuName = values[0];
                            videoMemory = values[1];
                            systemMemory = values[2];
                            hardwareCheck = values[4];
                            //
                            // Keep one digit after the decimal point
                            //
                            int iPos = videoMemory.IndexOf(".");
                            int sPos = systemMemory.IndexOf(".");
                            // Trims only when both strings contain a dot and have at least one
                            // character after it. For example, "8.456" becomes "8.4", while "8."
                            // or "8" stays as it is.
                            if ((iPos != -1) && (sPos != -1) && (videoMemory.Length >= iPos + 2) && (systemMemory.Length >= sPos + 2))
                            {
                                videoMemory = videoMemory.Substring(0, iPos + 2);
                                systemMemory = systemMemory.Substring(0, sPos + 2);
                            }

                            break;
                        }
                    }
                    catch
                    {
                        return -1;
                    }
                }
            }

            if ((gpuName == "") || (videoMemory == "") || (systemMemory == "") || (hardwareCheck == ""))
            {
                return -2;
            }

            return 0;
        }

        public bool IsAvailable(){
            // Called only so that it updates lastErrorCode; its bool result is discarded. Any
            // earlier error still left in lastErrorCode also makes this return false.
            IsEnabled();
            if (lastErrorCode != 0)
            {
                return false;
            }
            else
            {
                // Availability then depends only on dummy_check_result being exactly 1.
                return (ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "dummy_check_result") == 1);
            }
            
        }

        public float GetAutoPitchValue(ref bool autoPitchFinish){
            int debugMode = 4;  // AUTO PITCH
            XearSDK.CmErr err;
            // Each call sets debug mode 4 again before reading, and ignores the SDK error. The
            // finish flag and the value come only from the registry, with the value in tenths.
            XearSDK.SetProperty(AudioEndpointUID, "AI_MagicVoice_DebugMode", debugMode, out err);

            autoPitchFinish = (ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "AutoF0Finish") != 0);

            return (float)ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "AutoF0Value") / 10;
        }

        public bool IsPitchEstimationDone(){
            // A PitchEstResult of 0 means done. ClearPitchEstimationResult writes 1, so this reads
            // false until PitchEstResult becomes 0 again.
            if (ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "PitchEstResult") == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public int StartPitchEstimation(){
            //
            // Turn on AI Magic Voice when starting pitch estimation
            //
            SetEnable(true);
            int debugMode = 2;  // PITCH ESTIMATION
            XearSDK.CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, "AI_MagicVoice_DebugMode", debugMode, out err);
            return (int)err;
        }

        public int StopPitchEstimation()
        {
            int debugMode = 3;  // PITCH ESTIMATION STOP
            XearSDK.CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, "AI_MagicVoice_DebugMode", debugMode, out err);
            return (int)err;
        }

        public int SetDebugModePropertyDefaultSetting(){
            int debugMode = 0;  // DEFAULT
            XearSDK.CmErr err;
            XearSDK.SetProperty(AudioEndpointUID, "AI_MagicVoice_DebugMode", debugMode, out err);
            return (int)err;
        }

        public int GetPitchEstimationResult(){
            return ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "PitchEstResult");
        }

        public float GetPitchEstimationValue(){
            return (float)ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "PitchEstValue") / 10;
        }

        public int ClearPitchEstimationResult(){
            return ToolsHelper.SetRegistryDataInt(RVC_REG_SUB_KEY, "PitchEstResult", 1);
        }

        //
        // mode is 0(off mode), 1(AI NR), or 2(Audio alignment)
        //
        public int SetAiNrRecordingMode(int mode){

            // result is never changed, so this always returns 0 and ignores every SDK error. A
            // mode other than 0, 1 or 2 changes nothing.
            int intValue = 0;
            XearSDK.CmErr err;
            int result = 0;

            if (mode == 0)  // Turning off Ai recording
            {
                intValue = 0;
                XearSDK.SetProperty(AudioEndpointUID, "AI_NR_Enable", intValue, out err);

                intValue = 0;
                XearSDK.SetProperty(AudioEndpointUID, "AI_AEC_Enable", intValue, out err);

                return result;
            }
            else if (mode == 1)  // Turning on AiNoiseReduction, Off AiAudioAligned
            {
                intValue = 1;
                XearSDK.SetProperty(AudioEndpointUID, "AI_NR_Enable", intValue, out err);

                intValue = 0;
                XearSDK.SetProperty(AudioEndpointUID, "AI_AEC_Enable", intValue, out err);

                return result;
            }
            else if (mode == 2)  // Turning on AiAudioAligned, Off AiNoiseReduction
            {
                intValue = 0;
                XearSDK.SetProperty(AudioEndpointUID, "AI_NR_Enable", intValue, out err);

                intValue = 1;
                XearSDK.SetProperty(AudioEndpointUID, "AI_AEC_Enable", intValue, out err);
            }

            return result;
        }

        public int GetAiNrRecordingMode()
        {
            int aiNREnable = 0;
            int aiAudioAlignedEnable = 0;

            int intValue;
            XearSDK.CmErr error;
            XearSDK.GetProperty(AudioEndpointUID, "AI_NR_Enable", out intValue, out error);
            aiNREnable = intValue;
            // A failed read returns 0, the same as the off mode. The property name in
            // lastErrorString shows which read failed.
            if (error != XearSDK.CmErr.OK)
            {
                lastErrorCode = (int)error;
                lastErrorString = "Unable to find AI_NR_Enable property.";

                return 0;
            }

            XearSDK.GetProperty(AudioEndpointUID, "AI_AEC_Enable", out intValue, out error);
            aiAudioAlignedEnable = intValue;
            if (error != XearSDK.CmErr.OK)
            {
                lastErrorCode = (int)error;
                lastErrorString = "Unable to find AI_AEC_Enable property.";

                return 0;
            }

            if ((aiNREnable == 0) && (aiAudioAlignedEnable == 0))
            {
                return 0;
            }

            // When both flags are 1, noise reduction wins and 1 is returned. A flag value other
            // than 0 or 1 can lead to 0.
            if (aiNREnable == 1)
            {
                return 1;
            }
            else if (aiAudioAlignedEnable == 1)
            {
                return 2;
            }
            else 
            {
                return 0;
            }
        }

        public int GetSpeakerGender(){
            return ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "SpeakerGender");
        }

        public int SetSpeakerGender(int gender){
            // The gender is stored without a range check. GetDefaultPitchValue only gives non-zero
            // results for 0 and 1.
            return ToolsHelper.SetRegistryDataInt(RVC_REG_SUB_KEY, "SpeakerGender", gender);
        }

        /// <summary>
        /// Copies the three raw registry integers and always returns 0, whatever values were read.
        /// </summary>
        public int GetCheckResults(ref int cpuCheckResult, ref int gpuCheckResult, ref int dummyCheckResult)
        {
            cpuCheckResult = ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "cpu_check_result");
            gpuCheckResult = ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "gpu_check_result");
            dummyCheckResult = ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "dummy_check_result");
            return 0;
        }

        public bool IsChangeTargetDone(){
            // Only a stored 1 counts as done.
            if (ToolsHelper.GetRegistryDataInt(RVC_REG_SUB_KEY, "IsChangeTargetDone") == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}

/*
 * Loads and saves the application's JSON settings through JsonConfigHelper, split between two
 * directories given to the constructor. The config directory holds app settings, head-tracking
 * settings, Path.json and the language display-name table. The temp directory holds the temp
 * settings, endpoint list order and visibility, EQ profiles and LED settings. App settings, temp
 * settings and the language table are read once in the constructor, and head-tracking settings on
 * first access. The endpoint, EQ and LED files are read or written anew on each call, while
 * AutoSave keeps the temp settings in memory and writes the whole object back after each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TordaVan.Helpers;
using TordaVan.ControlWindow.Content;

namespace TordaVan.Driver.Settings
{
    public class ConfigManager
    {
        // 成員變數
        JsonConfigHelper configHelper;
        /// <summary>
        /// appConfigFileName and tempConfigFileName are both Settings.json but resolve under
        /// different roots, configPath and tempPath respectively.
        /// </summary>
        const string pathFileName = "Path.json";
        const string appConfigFileName = "Settings.json";
        const string headTrackingConfigFileName = "HeadTracking.json";
        const string tempConfigFileName = "Settings.json";
        const string endpointListOrderFileName = "EndpointListOrder.json";
        const string endpointListShowFileName = "EndpointListShow.json";
        const string eqProfileFileName = "EQProfile.json";
        const string ledFileName = "LED.json";
        const string langDisplayNameFileName = "LanguageDisplayName.json";
        string appConfigPath = string.Empty;
        string appTempPath = string.Empty;
        /// <summary>
        /// Filled once in the constructor and returned as is by GetLangDisplay, so every caller
        /// shares this same dictionary instance.
        /// </summary>
        Dictionary<string, string> dictLangDisplay = new Dictionary<string, string>();

        // 屬性
        public JsonAppConfig jsonAppConfig { get; set; }
        /// <summary>
        /// Public field; replacing it changes which instance and file jsonTempConfig reads and
        /// writes.
        /// </summary>
        public AutoSave<JsonTempConfig> jsonTempConfigAutoSave;
        public JsonTempConfig jsonTempConfig 
        { 
            get
            {
                // Returns the live instance held by AutoSave, so direct edits to it are not
                // written until Save or Update is called.
                return jsonTempConfigAutoSave.Value;
            }
            set
            {
                // Only Language and DisableMainGuide are copied from the assigned object into the
                // held instance, which is then saved; the assigned object itself is not kept.
                jsonTempConfigAutoSave.Update(tempConfig =>
                {
                    tempConfig.Language = value.Language;
                    tempConfig.DisableMainGuide = value.DisableMainGuide;
                });
            }
        }
        JsonHeadTrackingConfig _jsonHeadTrackingConfig;
        public JsonHeadTrackingConfig jsonHeadTrackingConfig 
        { 
            get
            {
                // Loaded from the config directory on first read and cached, so later edits to
                // HeadTracking.json are not seen by this instance.
                if(_jsonHeadTrackingConfig == null)
                    _jsonHeadTrackingConfig = configHelper.Load<JsonHeadTrackingConfig>(GetAppConfigPath(headTrackingConfigFileName));
                return _jsonHeadTrackingConfig;
            }
        }

        public ConfigManager(string configPath, string tempPath)
        {
            appConfigPath = configPath;
            appTempPath = tempPath;
            // configHelper must exist before the loads below, since each goes through it.
            configHelper = new JsonConfigHelper();
            jsonAppConfig = configHelper.Load<JsonAppConfig>(GetAppConfigPath(appConfigFileName));
            // AutoSave creates the temp Settings.json with default values if it is missing, then
            // loads it.
            jsonTempConfigAutoSave = new AutoSave<JsonTempConfig>(GetTempConfigPath(tempConfigFileName), configHelper.Load<JsonTempConfig>, configHelper.Save<JsonTempConfig>);
            dictLangDisplay = LoadLangDisplay();

            // Path.json is written only when absent, recording tempPath; an existing file is left
            // unchanged even when a different tempPath is passed.
            if (!File.Exists(GetAppConfigPath(pathFileName))) 
            { 
                JsonTempPathConfig jsonPathConfig = new JsonTempPathConfig();
                jsonPathConfig.Path = tempPath;
                configHelper.Save(GetAppConfigPath(pathFileName), jsonPathConfig);
            }
        }

        public Dictionary<string, string> GetLangDisplay()
        {
            return dictLangDisplay;
        }

        private string GetAppConfigPath(string fileName)
        {
            return Path.Combine(appConfigPath, fileName);
        }
        public string GetTempConfigPath(string fileName)
        {
            return Path.Combine(appTempPath, fileName);
        }
        private string GetLangDisplayNamePath()
        {
            return Path.Combine(appConfigPath, "Resources", "Language", langDisplayNameFileName);
        }
        public void SaveEndpointListOrder(List<string> deviceList)
        {
            // ["A","B"] is saved as {"Device00":"A","Device01":"B"}, so the order is kept in the
            // key names rather than in the JSON key order.
            var dict = ListToIndexedDict(deviceList);
            configHelper.Save(GetTempConfigPath(endpointListOrderFileName), dict);
        }
        public List<string> LoadEndpointListOrder()
        {
            var data = configHelper.Load<Dictionary<string, string>>(GetTempConfigPath(endpointListOrderFileName));
            // The list comes back in saved order because IndexedDictToList reads the keys by
            // index.
            return IndexedDictToList(data);
        }
        public void SaveEndpointListShow(Dictionary<string, int> deviceList)
        {
            configHelper.Save(GetTempConfigPath(endpointListShowFileName), deviceList);
        }
        public Dictionary<string, int> LoadEndpointListShow()
        {
            return configHelper.Load<Dictionary<string, int>>(GetTempConfigPath(endpointListShowFileName));
        }
        public void SaveEQProfile(Dictionary<string, string> eqProfile)
        {
            configHelper.Save(GetTempConfigPath(eqProfileFileName), eqProfile);
        }
        public Dictionary<string, string> LoadEQProfile()
        {
            return configHelper.Load<Dictionary<string, string>>(GetTempConfigPath(eqProfileFileName));
        }
        public void SaveLEDConfig(JsonLEDConfig ledConfig)
        {
            configHelper.Save(GetTempConfigPath(ledFileName), ledConfig);
        }
        public JsonLEDConfig LoadLEDConfig()
        {
            return configHelper.Load<JsonLEDConfig>(GetTempConfigPath(ledFileName));
        }
        private Dictionary<string, string> LoadLangDisplay()
        {
            return configHelper.Load<Dictionary<string, string>>(GetLangDisplayNamePath());
        }
        /// <summary>
        /// Keys are the prefix plus the index padded to at least two digits: Device00 through
        /// Device99, then Device100. Duplicate items are kept because keys come from positions, not
        /// values.
        /// </summary>
        private Dictionary<string, string> ListToIndexedDict(List<string> list, string prefix = "Device")
        {
            return list
                .Select((item, index) => new KeyValuePair<string, string>($"{prefix}{index:00}", item))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        }
        /// <summary>
        /// Reads Device00, Device01 and so on until the first missing key, so a gap ends the list:
        /// {"Device00":"A","Device02":"C"} yields only ["A"], and an empty dictionary yields an
        /// empty list.
        /// </summary>
        private List<string> IndexedDictToList(Dictionary<string, string> dict, string prefix = "Device")
        {
            var list = new List<string>();
            int index = 0;
            while (true)
            {
                string key = $"{prefix}{index:00}";
                if (!dict.ContainsKey(key)) break;

                list.Add(dict[key]);
                index++;
            }
            return list;
        }
    }

    /// <summary>
    /// Holds one T loaded from a file and writes the whole object back through the given saver; T
    /// needs a parameterless constructor for the default file.
    /// </summary>
    public class AutoSave<T> where T : class, new()
    {
        private readonly string _filePath;
        private readonly Func<string, T> _loader;
        private readonly Action<string, T> _saver;
        private T _instance;

        public T Value => _instance;

        public AutoSave(string filePath, Func<string, T> loader, Action<string, T> saver)
        {
            _filePath = filePath;
            _loader = loader;
            _saver = saver;
            // A missing file is first written with a new T, so the loader then reads a file with
            // default values.
            if (!File.Exists(filePath))
            {
                _saver(filePath, new T());
            }
            _instance = loader(_filePath);
        }

        public void Update(Action<T> modifyAction)
        {
            // The action runs on the live instance and the whole object is saved afterwards, so
            // earlier changes made directly through Value are written too.
            modifyAction(_instance);
            _saver(_filePath, _instance);
        }

        public void Save()
        {
            // Writes the current instance unchanged, for edits made directly through Value.
            _saver(_filePath, _instance);
        }

        public void Reload()
        {
            // Replaces the held instance, so objects obtained from Value before this no longer
            // reflect what is saved.
            _instance = _loader(_filePath);
        }
    }

    #region Json配置建構定義
    /// <summary>
    /// 暫存路徑設定檔。
    /// </summary>
    public class JsonTempPathConfig
    {
        /// <summary>
        /// 暫存路徑。
        /// </summary>
        public string Path { get; set; } = "";
    }
    /// <summary>
    /// 應用程式配置。
    /// </summary>
    public class JsonAppConfig
    {
        /// <summary>
        /// 禁用主要指導。
        /// </summary>
        public int DisableMainGuide { get; set; } = 0;
    }
    /// <summary>
    /// 頭部追蹤配置。
    /// </summary>
    public class JsonHeadTrackingConfig
    {
        /// <summary>
        /// 熱鍵。
        /// </summary>
        public int HotKey { get; set; } = 0;
        /// <summary>
        /// 檢測時間。
        /// </summary>
        public double DetectionTime { get; set; } = 10;
        /// <summary>
        /// 淡出時間。
        /// </summary>
        public double FadingTime { get; set; } = 1;
        /// <summary>
        /// 偏航變換閾值。
        /// </summary>
        public double YawShiftThreshold { get; set; } = 3;
        /// <summary>
        /// 偏航路徑閾值。
        /// </summary>
        public double YawPathThreshold { get; set; } = 20;
        /// <summary>
        /// 自動重置: 1.軟體啟動時自動重置, 0.不自動重置
        /// </summary>
        public int AutoReset { get; set; } = 1;
        /// <summary>
        /// 測試聲音。
        /// </summary>
        public string TestSound { get; set; } = "Wav_Guitar.wav";
        /// <summary>
        /// 電池閾值。
        /// </summary>
        public int BatteryThreshold { get; set; } = 50;
        /// <summary>
        /// FW Vendor Id。
        /// </summary>
        public string FWVid { get; set; } = "0x0D8C";
        /// <summary>
        /// FW Product Id (ElmeZa)
        /// </summary>
        public string FWPid { get; set; } = "0x0337";
    }
    /// <summary>
    /// 暫存設定檔。
    /// </summary>
    public class JsonTempConfig
    {
        /// <summary>
        /// 禁用主要指導。
        /// </summary>
        public int DisableMainGuide { get; set; }
        /// <summary>
        /// 語言設置。
        /// </summary>
        public string Language { get; set; } = "System"; //default value
    }
    /// <summary>
    /// 輸出用EQ設定檔。
    /// </summary>
    public class JsonEQConfig
    {
        /// <summary>
        /// 頻譜值 band 00。
        /// </summary>
        public int Band_00 { get; set; }
        /// <summary>
        /// 頻譜值 band 01。
        /// </summary>
        public int Band_01 { get; set; }
        /// <summary>
        /// 頻譜值 band 02。
        /// </summary>
        public int Band_02 { get; set; }
        /// <summary>
        /// 頻譜值 band 03。
        /// </summary>
        public int Band_03 { get; set; }
        /// <summary>
        /// 頻譜值 band 04。
        /// </summary>
        public int Band_04 { get; set; }
        /// <summary>
        /// 頻譜值 band 05。
        /// </summary>
        public int Band_05 { get; set; }
        /// <summary>
        /// 頻譜值 band 06。
        /// </summary>
        public int Band_06 { get; set; }
        /// <summary>
        /// 頻譜值 band 07。
        /// </summary>
        public int Band_07 { get; set; }
        /// <summary>
        /// 頻譜值 band 08。
        /// </summary>
        public int Band_08 { get; set; }
        /// <summary>
        /// 頻譜值 band 09。
        /// </summary>
        public int Band_09 { get; set; }
        /// <summary>
        /// 名稱。
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }
    /// <summary>
    /// LED 配置。
    /// </summary>
    public class JsonLEDConfig
    {
        /// <summary>
        /// 啟用。
        /// </summary>
        public int Enable { get; set; } = 0;
        /// <summary>
        /// 顏色紅。
        /// </summary>
        public int ColorR { get; set; } = 255;
        /// <summary>
        /// 顏色綠。
        /// </summary>
        public int ColorG { get; set; } = 0;
        /// <summary>
        /// 顏色藍。
        /// </summary>
        public int ColorB { get; set; } = 0;
        /// <summary>
        /// 模式。
        /// </summary>
        public int Mode { get; set; } = 0;
        /// <summary>
        /// 速度。
        /// </summary>
        public int Speed { get; set; } = 50;
    }
    #endregion
}

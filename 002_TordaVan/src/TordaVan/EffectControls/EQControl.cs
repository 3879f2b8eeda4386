using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using TordaVan.Driver;
using TordaVan.Driver.Settings;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.EffectControls
{
    /// <summary>
    /// 十段等化器的設定：啟用、十個頻段與預設集（播放端）。
    /// </summary>
    public class EQControl : EffectSettingControl
    {
        /// <summary>
        /// Band i is the property EQ_Band_0i (EQ_Band_00 to EQ_Band_09), in dB from -12 to 12.
        /// </summary>
        private const string propertyName_EQ_Band = "EQ_Band_";
        private const int bandCount = 10;

        private Slider[] bandSliders = new Slider[bandCount];

        /// <summary>
        /// Preset name to the JsonEQConfig of that preset (as JSON), as kept in EQProfile.json.
        /// </summary>
        private Dictionary<string, string> eqProfiles;

        public EQControl(Guid audEndptUID) : this(audEndptUID, CmDataFlow.CDF_Render)
        {
        }

        protected EQControl(Guid audEndptUID, CmDataFlow dataFlow)
            : base(audEndptUID, CmLicenseCategory.CLC_Equalizer10Bands, dataFlow)
        {
            for (int i = 0; i < bandCount; i++)
            {
                bandSliders[i] = AddSlider(propertyName_EQ_Band + i.ToString("00"), "Text_EQ_Band_" + i.ToString("00"), -12, 12);
            }
            Panel_Preset.Visibility = Visibility.Visible;
            Combo_Preset.SelectionChanged += Combo_Preset_SelectionChanged;
            Btn_SavePreset.Click += Btn_SavePreset_Click;
            RefreshPresetList();
        }

        private void RefreshPresetList()
        {
            eqProfiles = DriverInstance.getInstance().configManager.LoadEQProfile();
            Combo_Preset.ItemsSource = eqProfiles.Keys.ToList();
        }

        /// <summary>
        /// Moves the band sliders to the preset; each slider that moves writes its band.
        /// </summary>
        private void Combo_Preset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string name = Combo_Preset.SelectedItem as string;
            if (name == null)
                return;
            var eqConfig = JsonConvert.DeserializeObject<JsonEQConfig>(eqProfiles[name]);
            for (int i = 0; i < bandCount; i++)
            {
                bandSliders[i].Value = (int)typeof(JsonEQConfig).GetProperty("Band_" + i.ToString("00")).GetValue(eqConfig);
            }
            Text_PresetName.Text = name;
        }

        /// <summary>
        /// Keeps the current bands under the typed name; an existing preset of that name is replaced.
        /// </summary>
        private void Btn_SavePreset_Click(object sender, RoutedEventArgs e)
        {
            string name = Text_PresetName.Text.Trim();
            if (name.Length == 0)
                return;
            var eqConfig = new JsonEQConfig { Name = name };
            for (int i = 0; i < bandCount; i++)
            {
                typeof(JsonEQConfig).GetProperty("Band_" + i.ToString("00")).SetValue(eqConfig, (int)bandSliders[i].Value);
            }
            eqProfiles[name] = JsonConvert.SerializeObject(eqConfig);
            DriverInstance.getInstance().configManager.SaveEQProfile(eqProfiles);
            RefreshPresetList();
            Combo_Preset.SelectedItem = name;
        }
    }

    /// <summary>
    /// 十段等化器的設定（錄音端）：與 EQControl 相同，只是資料流不同。
    /// </summary>
    public class MicEQControl : EQControl
    {
        public MicEQControl(Guid audEndptUID) : base(audEndptUID, CmDataFlow.CDF_Capture)
        {
        }
    }
}

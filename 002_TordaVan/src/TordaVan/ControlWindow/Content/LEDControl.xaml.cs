using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ElmeZa.UI.Driver;
using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using TordaVan.Driver.Settings;

namespace TordaVan.ControlWindow.Content
{
    /// <summary>
    /// LEDControl.xaml 的互動邏輯：LED 開關、顏色、模式與速度，存於 LED.json。
    /// </summary>
    public partial class LEDControl : UserControl
    {
        /// <summary>
        /// JsonLEDConfig.Mode values, in the order of the mode list.
        /// </summary>
        private enum LEDMode
        {
            Solid,
            Sequential,
            Zigzag,
            AudioReactive,
        }

        private LedSdkService _ledSdkService;
        private JsonLEDConfig _ledConfig;

        private Color LEDColor
        {
            get { return Color.FromRgb((byte)_ledConfig.ColorR, (byte)_ledConfig.ColorG, (byte)_ledConfig.ColorB); }
        }

        public LEDControl(JackDeviceInfo devInfo)
        {
            InitializeComponent();
            this.Name = "LEDControl";

            // The LED devices are the ones of the endpoint's USB vendor id.
            _ledSdkService = new LedSdkService(() => devInfo.usbVendorID.ToString("X4"));

            // Set before the control is loaded, so the change handlers apply nothing here.
            _ledConfig = DriverInstance.getInstance().configManager.LoadLEDConfig();
            CheckBox_LEDEnable.IsChecked = _ledConfig.Enable == 1;
            Rect_LEDColor.Fill = new SolidColorBrush(LEDColor);
            ComboBox_LEDMode.SelectedIndex = _ledConfig.Mode;
            Slider_LEDSpeed.Value = _ledConfig.Speed;
        }

        /// <summary>
        /// The SDK is released when the window closes; a later call initializes it again.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _ledSdkService.Reset();
        }

        private void CheckBox_LEDEnable_Click(object sender, RoutedEventArgs e)
        {
            _ledConfig.Enable = CheckBox_LEDEnable.IsChecked == true ? 1 : 0;
            SaveAndApply();
        }

        private void Button_LEDColor_Click(object sender, RoutedEventArgs e)
        {
            using (var colorDialog = new System.Windows.Forms.ColorDialog())
            {
                colorDialog.Color = System.Drawing.Color.FromArgb(_ledConfig.ColorR, _ledConfig.ColorG, _ledConfig.ColorB);
                if (colorDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                _ledConfig.ColorR = colorDialog.Color.R;
                _ledConfig.ColorG = colorDialog.Color.G;
                _ledConfig.ColorB = colorDialog.Color.B;
            }
            Rect_LEDColor.Fill = new SolidColorBrush(LEDColor);
            SaveAndApply();
        }

        private void ComboBox_LEDMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsLoaded)
                return;
            _ledConfig.Mode = ComboBox_LEDMode.SelectedIndex;
            SaveAndApply();
        }

        private void Slider_LEDSpeed_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!IsLoaded)
                return;
            _ledConfig.Speed = Convert.ToInt32(e.NewValue);
            SaveAndApply();
        }

        /// <summary>
        /// Keeps the settings in LED.json and applies them to every LED device found. The modes
        /// with several colours get the steps from dark up to the chosen colour. Speed 0 to 100
        /// holds each colour from 1010 ms down to 10 ms.
        /// </summary>
        private void SaveAndApply()
        {
            DriverInstance.getInstance().configManager.SaveLEDConfig(_ledConfig);

            int dwellTime = (101 - _ledConfig.Speed) * 10;
            _ledSdkService.GetDevice(out Guid[] devUids);
            foreach (Guid devUid in devUids)
            {
                if (_ledConfig.Enable == 0)
                {
                    _ledSdkService.DisableLed(devUid);
                }
                else if (_ledConfig.Mode == (int)LEDMode.Solid)
                {
                    _ledSdkService.EnableLedSolidColorMode(devUid, LEDColor);
                }
                else if (_ledSdkService.GetLedColorLerp(Colors.Black, LEDColor, out Color[] colors))
                {
                    switch ((LEDMode)_ledConfig.Mode)
                    {
                        case LEDMode.Sequential:
                            _ledSdkService.EnableLedSequentialMode(devUid, dwellTime, colors);
                            break;
                        case LEDMode.Zigzag:
                            _ledSdkService.EnableLedZigzagMode(devUid, dwellTime, colors);
                            break;
                        case LEDMode.AudioReactive:
                            _ledSdkService.EnableLedAudioReactiveMode(devUid, colors);
                            break;
                    }
                }
            }
        }
    }
}

/*
 * Binds one audio device's master volume to a slider and knob as a value from 0 to 100. The value
 * is converted to and from the SDK's 0–1 scalar on every read and write. Setting VolumeValue
 * writes to the SDK immediately and raises VolMinimizeTriggered when the new value is near zero.
 * The readout shows either the percent value or a dB value, and in dB mode the dB value is fetched
 * from the SDK each time the text is read.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using static TordaVan.Driver.XearSDK;
using ElmeZa.UI.Driver;
using TordaVan.Driver;

namespace ElmeZa.UI.UserControls.EndpointControl.PropertyPanel
{
    public class PanelVolumeViewModel : INotifyPropertyChanged
    {
        private readonly Guid _audioUid;
        private readonly XearSdkService _sdkService;
        private double _volumeValue;
        private bool _isDbMode;
        /// <summary>
        /// This event is raised whenever the volume is set below 0.01, including when it was
        /// already near zero but changed by at least 0.001.
        /// </summary>
        public event EventHandler VolMinimizeTriggered;
        private Visibility _gamingBorderVisibility = Visibility.Hidden;

        public PanelVolumeViewModel(Guid audioUid)
        {
            _audioUid = audioUid;
            _sdkService = DriverInstance.getInstance().XearSdkService;
            RefreshFromSdk();
        }

        // 滑桿與旋鈕共用的綁定值：0–100
        public double VolumeValue
        {
            get => _volumeValue;
            set
            {
                // A value that differs by less than 0.001 is ignored entirely. For example,
                // setting 50.0005 while the volume is 50 neither notifies nor writes to the SDK.
                if (Math.Abs(_volumeValue - value) < 0.001) return;
                _volumeValue = value;
                OnPropertyChanged();
                ApplyVolumeToSdk(value);
                if (value < 0.01) VolMinimizeTriggered?.Invoke(this, EventArgs.Empty);
                // 滑桿拖動時同步更新中心數字
                OnPropertyChanged(nameof(DisplayValueText));
            }
        }

        public bool IsDbMode
        {
            get => _isDbMode;
            set
            {
                if (_isDbMode == value) return;
                _isDbMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(UnitLabel));
                OnPropertyChanged(nameof(DisplayValueText));
                OnPropertyChanged(nameof(DisplayFontSize));
            }
        }

        public Visibility GamingBorderVisibility
        {
            get => _gamingBorderVisibility;
            // This setter notifies even when the value is unchanged.
            set { _gamingBorderVisibility = value; OnPropertyChanged(nameof(GamingBorderVisibility)); }
        }

        // Digital readout
        public string DisplayValueText
        {
            get
            {
                // Reading the text in dB mode queries the SDK every time. For example, -12.34 is
                // rounded and formatted as "-12.3", and a failed query shows "--".
                if (IsDbMode)
                {
                    // dB 值固定取 ChannelIndex=-1 (master)
                    if (_sdkService.GetProperty(_audioUid, "VolumeLevel", out float[] dbArr, new[] { -1 }))
                        return $"{Math.Round(dbArr[0], 1):F1}";
                    return "--";
                }
                // Convert.ToInt32 rounds halves to the nearest even number, so 42.5 displays as
                // "42" and 43.5 displays as "44".
                return Convert.ToInt32(VolumeValue).ToString();
            }
        }

        public string UnitLabel => IsDbMode ? "dB" : "%";

        public double DisplayFontSize => IsDbMode ? 16 : 22;

        // 從 SDK 重抓音量
        public void RefreshFromSdk()
        {
            // Assigning the field directly skips the setter, so a refresh neither writes back to
            // the SDK nor raises VolMinimizeTriggered. If the read fails, the previous value and
            // text stay as they were.
            if (_sdkService.GetProperty(_audioUid, "VolumeLevelScalar", out float[] arr, new[] { -1 }))  // -1 = master channel
            {
                // The scalar is scaled to the 0–100 range, so 0.37 becomes 37.
                _volumeValue = arr[0] * 100f;
                OnPropertyChanged(nameof(VolumeValue));
                OnPropertyChanged(nameof(DisplayValueText));
            }
        }

        private void ApplyVolumeToSdk(double value)
        {
            // This reverses the scaling done in RefreshFromSdk, so 75 becomes 0.75, and it is
            // written to channel -1.
            float scalar = (float)(value / 100.0);
            _sdkService.SetProperty(_audioUid, "VolumeLevelScalar", new ChannelVolume { Channel = -1, Volume = scalar });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/*
 * Presents one audio device's "VigilanceMode" property to the UI as an enable flag plus an
 * Omni/Rear choice. The constructor reads the current state through the shared XearSdkService.
 * Each change made through a property raises notifications and writes the enable flag and the mode
 * back together through ApplyToSdk. RefreshFromSdk assigns the fields directly, so reloading never
 * writes back to the device.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Zalrerel.XearSDK;
using ElmeZa.UI.Driver;

namespace ElmeZa.UI.EffectControls
{
    public class VigilanceModeViewModel : INotifyPropertyChanged
    {
        private readonly Guid _audioUid;
        private readonly XearSdkService _sdkService;
        private readonly DriverInstance _driver;

        private const string PropertyName = "VigilanceMode";
        private bool _isEnable;
        /// <summary>
        /// IsOmniSelected and IsRearSelected are both derived from this one field. Selecting one
        /// mode therefore changes what the other reports, which is why each setter notifies both.
        /// </summary>
        private CmVigilanceMode _currentMode;

        public VigilanceModeViewModel(Guid audioUid)
        {
            _audioUid = audioUid;
            _driver = DriverInstance.getInstance();
            _sdkService = _driver.XearSdkService;
            RefreshFromSdk();
        }

        public bool IsEnable
        {
            get => _isEnable;
            set
            {
                if (_isEnable == value) return;
                _isEnable = value;
                OnPropertyChanged();
                ApplyToSdk();
            }
        }

        public bool IsOmniSelected
        {
            get => _currentMode == CmVigilanceMode.CVT_Omni;
            set
            {
                // Assigning false is ignored, so a mode can be deselected only by selecting the
                // other one.
                if (value && _currentMode != CmVigilanceMode.CVT_Omni)
                {
                    _currentMode = CmVigilanceMode.CVT_Omni;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsRearSelected));
                    ApplyToSdk();
                }
            }
        }

        public bool IsRearSelected
        {
            get => _currentMode == CmVigilanceMode.CVT_Rear;
            set
            {
                if (value && _currentMode != CmVigilanceMode.CVT_Rear)
                {
                    _currentMode = CmVigilanceMode.CVT_Rear;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsOmniSelected));
                    ApplyToSdk();
                }
            }
        }

        public void RefreshFromSdk()
        {
            // If the read fails, the view shows a defined state of disabled Omni. All three
            // properties are notified in either branch.
            if (_sdkService.GetProperty(_audioUid, PropertyName, out VigilanceMode mode))
            {
                _isEnable = mode.Enable;
                _currentMode = mode.Mode;
            }
            else
            {
                _isEnable = false;
                _currentMode = CmVigilanceMode.CVT_Omni;
            }
            OnPropertyChanged(nameof(IsEnable));
            OnPropertyChanged(nameof(IsOmniSelected));
            OnPropertyChanged(nameof(IsRearSelected));
        }

        private void ApplyToSdk()
        {
            // The enable flag and the mode are always sent together, so changing only the mode
            // also resends the current enable flag.
            var data = new VigilanceMode
            {
                Enable = _isEnable,
                Mode = _currentMode
            };
            _sdkService.SetProperty(_audioUid, PropertyName, data);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/*
 * Shows and sets the left/right balance of one endpoint as an integer step, where 10 is center and
 * 0 and 20 are the two ends; each step is 5 percent. Assigning BalanceValue is the single path
 * that writes levels to the device, changes the icon and updates the labels, and both the slider
 * handler and UpdateUI go through it. UpdateUI turns the current levels of the first two channels
 * back into a step. The volume panel's minimize event returns the slider to center.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;
using TordaVan.Helpers;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// Balance.xaml 的互動邏輯
    /// </summary>
    public partial class PanelBalance : UserControl
    {
        public void ShowGamingBorder(bool show)
        {
            Border_IsCMDevice.Visibility = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Every set writes to the device, even when the value is unchanged, then chooses the icon
        /// and queues the label text. For example, step 6 shows R as 30% and L as 70%.
        /// </summary>
        private int BalanceValue
        {
            get { return _balanceValue; }
            set
            {
                _balanceValue = value;

                // Update to device
                OnBalanceChanged();

                if (_balanceValue == 10)
                {
                    RefreshBalanceIcon(BalanceStatus.BS_Center);

                } else if (_balanceValue < 10)
                {
                    RefreshBalanceIcon(BalanceStatus.BS_Left);

                } else if (_balanceValue > 10)
                {
                    RefreshBalanceIcon(BalanceStatus.BS_Right);
                }

                int balanceValue = _balanceValue * 5;
                string Balance_RValue = string.Format("{0}%", balanceValue);
                string Balance_LValue = string.Format("{0}%", 100 - balanceValue);

                // Update UI
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Label_BalanceValueL.Content = Balance_LValue;
                    Label_BalanceValueR.Content = Balance_RValue;
                }));
            }
        }

        private int _channelCount;
        private Guid _endpointUID;

        // Balance
        private int _balanceValue;

        private enum BalanceStatus
        {
            BS_Center,
            BS_Left,
            BS_Right,
        }

        /// <summary>
        /// The icon state last applied; RefreshBalanceIcon compares against it so that the same
        /// image is not loaded twice. It starts at center.
        /// </summary>
        private BalanceStatus _balanceStatus;

        public PanelBalance(int channelCount, Guid endpointUID)
        {
            InitializeComponent();

            _channelCount = channelCount;
            _endpointUID = endpointUID;

            _balanceValue = 10;
            _balanceStatus = BalanceStatus.BS_Center;
        }

        /// <summary>
        /// The slider is set last, so when its value changes, WPF raises ValueChanged and the step
        /// passes through BalanceValue, which writes to the device.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //應先取得數值初始化元件
            InitBalancePanel();

            //第一次更新UI以初始化元件數值
            UpdateUI();

            // Balance
            Slider_Balance.Value = _balanceValue;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Skipped for endpoints with fewer than two channels. The quieter channel's level divided
        /// by the louder one gives a ratio, which is rounded to tenths; one minus that ratio, times
        /// 10, is the distance from center. Example: left 0.5 and right 1.0 give a ratio of 0.5 and
        /// an offset of 5, and because the left is quieter the step becomes 15. Equal levels,
        /// including both zero, leave the step unchanged.
        /// </summary>
        public void UpdateUI()
        {
            if (_channelCount > 1)
            {

                float[] Left_Right_Volume = new float[2];
                // Left-Right
                for (int channel = 0; channel < 2; channel++)
                {
                    float[] channelVolume;
                    CmErr cmErr;
                    XearSDK.GetProperty(_endpointUID, "VolumeLevelScalar", out channelVolume, out cmErr, channel);
                    // Only the first element of each per-channel read is used.
                    Left_Right_Volume[channel] = channelVolume[0];
                }

                
                double scale = 0.0;
                if (Left_Right_Volume[0] < Left_Right_Volume[1])
                {
                    scale = Left_Right_Volume[0] / Left_Right_Volume[1];
                }
                else if (Left_Right_Volume[0] > Left_Right_Volume[1])
                {
                    scale = Left_Right_Volume[1] / Left_Right_Volume[0]; 

                }

                // The ratio is rounded to one decimal so the result lands on a whole slider
                // step.
                double scaleRounded = Math.Round(scale * 10) / 10;

                int balanceOffset = (int)Math.Round((1 - scaleRounded) * 10);

                LogHelper.Debug(string.Format("balanceOffset: {0}", balanceOffset));

                // Update UI
                if (Left_Right_Volume[0] < Left_Right_Volume[1])
                {
                    BalanceValue = 10 + balanceOffset;
                }
                else if (Left_Right_Volume[0] > Left_Right_Volume[1])
                {
                    BalanceValue = 10 - balanceOffset;
                    
                }
            }
        }

        /// <summary>
        /// Fills the labels from the current step before anything is read from the device. For
        /// endpoints with fewer than two channels it disables the balance grid and shows the
        /// disabled icon.
        /// </summary>
        private void InitBalancePanel()
        {
            //應先取得數值初始化元件

            int value = _balanceValue * 5;

            string Balance_RValue = string.Format("{0}%", value);
            string Balance_LValue = string.Format("{0}%", 100 - value);

            Label_BalanceValueL.Content = Balance_LValue;
            Label_BalanceValueR.Content = Balance_RValue;

            if (_channelCount <= 1)
            {
                // Disable to change balance when endpoint device is Mono channel.
                Grid_Balance.IsEnabled = false;

                // Set image to disable style.
                Img_Balance_Icon.Source = (System.Windows.Media.ImageSource)this.FindResource("Img_Balance_Disable");
            }
        }

        /// <summary>
        /// Rounds the slider's double value to the nearest whole step before it reaches
        /// BalanceValue.
        /// </summary>
        private void Slider_Balance_ValueChanged(object sender,
                                                 RoutedPropertyChangedEventArgs<double> e)
        {
            BalanceValue = Convert.ToInt32(e.NewValue);

            LogHelper.Debug(string.Format("Balance Value: {0}", _balanceValue));
        }

        /// <summary>
        /// Runs synchronously on the dispatcher, so the setter waits for the change; the image is
        /// replaced only when the status differs from the last one applied.
        /// </summary>
        private void RefreshBalanceIcon(BalanceStatus balanceStatus)
        {
            Dispatcher.Invoke(new Action(() =>
                                         {
            if (_balanceStatus != balanceStatus)
            {
                LogHelper.Debug("Balance status changed.");
                _balanceStatus = balanceStatus;

                switch (_balanceStatus)
                {
                    case BalanceStatus.BS_Center:

                        Img_Balance_Icon.Source = (System.Windows.Media.ImageSource)this.FindResource("Img_Balance_Center");

                        break;

                    case BalanceStatus.BS_Left:

                        Img_Balance_Icon.Source = (System.Windows.Media.ImageSource)this.FindResource("Img_Balance_Left");

                        break;

                    case BalanceStatus.BS_Right:

                        Img_Balance_Icon.Source = (System.Windows.Media.ImageSource)this.FindResource("Img_Balance_Right");

                        break;

                    default:
                        break;
                }
            }

                                         }));
        }

        /// <summary>
        /// First writes the level read with channel -1 to every channel, then lowers one set of
        /// channels by the step's distance from center. Below 10, odd channels get level times
        /// value/10, e.g. step 6 gives 0.6 of the level. Above 10, even channels get level times
        /// (20 - value)/10, e.g. step 14 also gives 0.6. Steps 0 and 20 set those channels to 0,
        /// and step 10 leaves every channel at the same level.
        /// </summary>
        private void OnBalanceChanged()
        {
            LogHelper.Trace("");

            int channel = -1;
            float[] level;
            CmErr cmErr;
            XearSDK.GetProperty(_endpointUID, "VolumeLevelScalar", out level, out cmErr, channel);

            for (channel = 0; channel < _channelCount; channel++)
            {
                XearSDK.SetProperty(_endpointUID, "VolumeLevelScalar",
                                    new ChannelVolume { Channel = channel, Volume = level[0] }, out cmErr);
            }

            if (_balanceValue < 10)
            {
                float scaleValue = 0.0f;

                if (_balanceValue == 0)
                {
                    level[0] = 0.0f;
                }
                else
                {
                    scaleValue = _balanceValue / 10.0f;
                    level[0] *= scaleValue;
                }       

                // Starts at channel 1 and steps by 2: with 2 channels only channel 1 changes, and
                // with 6 channels it is 1, 3 and 5.
                for (channel = 1; channel < _channelCount; channel += 2)
                {
                    XearSDK.SetProperty(_endpointUID, "VolumeLevelScalar",
                                        new ChannelVolume { Channel = channel, Volume = level[0] }, out cmErr);
                }
            }
            else if (_balanceValue > 10)
            {
                float scaleValue = 0.0f;

                if (_balanceValue == 20)
                {
                    level[0] = 0.0f;
                }
                else
                {
                    scaleValue = (20 - _balanceValue) / 10.0f;
                    level[0] *= scaleValue;
                }


                // Starts at channel 0 and steps by 2: with 2 channels only channel 0 changes, and
                // with 6 channels it is 0, 2 and 4.
                for (channel = 0; channel <= _channelCount - 1; channel += 2)
                {
                    XearSDK.SetProperty(_endpointUID, "VolumeLevelScalar",
                                        new ChannelVolume { Channel = channel, Volume = level[0] }, out cmErr);
                }
            }
        }

        /// <summary>
        /// Setting the slider to center passes through ValueChanged and BalanceValue, which gives
        /// every channel the same level. If the slider is already at 10, WPF raises no ValueChanged
        /// and nothing is written.
        /// </summary>
        public void VolMinimizeTriggered(object sender, EventArgs e)
        {
            LogHelper.Debug("");

            Slider_Balance.Value = 10;
        }
    }
}

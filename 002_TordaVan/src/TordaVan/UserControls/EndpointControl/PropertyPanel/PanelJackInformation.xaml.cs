/*
 * Shows one audio endpoint's identity: its display and controller names through data binding, an
 * icon picked from its jack type, and a badge showing whether it is the default device. The names
 * are copied from the JackDeviceInfo in the constructor. The jack icon is set once on load, and
 * the default-device badge is re-read from the driver on load and on every UpdateUI call. Long
 * name labels scroll as a marquee when they are wider than the canvas that holds them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelJackInformation.xaml 的互動邏輯
    /// </summary>
    public partial class PanelJackInformation : UserControl
    {
        JackDeviceInfo _devInfo;

        /// <summary>
        /// These are copied once in the constructor and read by the XAML bindings through
        /// DataContext set to this control.
        /// </summary>
        public string displayName { get; set; }
        public string controllerDisplayName { get; set; }

        public PanelJackInformation(JackDeviceInfo devInfo)
        {
            InitializeComponent();
            // DataContext is set before the fields are filled, so the bindings resolve against
            // these properties.
            this.DataContext = this;

            _devInfo = devInfo;
            displayName = _devInfo.displayName;
            controllerDisplayName = _devInfo.controllerDisplayName;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            InitJackIcon();
            UpdateUI();
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        public void UpdateUI()
        {
            RefreshDefaultDeviceIcon();
        }

        void InitJackIcon()
        {
            // Jack types not listed in the switch, apart from CJT_Unknown, leave whatever source
            // the XAML gave the image.
            if (_devInfo.jackType != CmJackType.CJT_Unknown)
            {
                switch (_devInfo.jackType)
                {
                    case CmJackType.CJT_Speaker:
                    case CmJackType.CJT_SpeakerQuarter:
                    case CmJackType.CJT_DesktopSpeaker:
                    case CmJackType.CJT_EchoSuppressingSpeakerphone:
                    case CmJackType.CJT_SpeakerPhone:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackSpeaker");
                        break;
                    case CmJackType.CJT_Headphone:
                    case CmJackType.CJT_FrontHeadphone:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackHeadphone");
                        break;
                    case CmJackType.CJT_Headset:
                    case CmJackType.CJT_CommunicationSpeaker:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackHeadset");
                        break;
                    case CmJackType.CJT_Microphone:
                    case CmJackType.CJT_DesktopMicrophone:
                    case CmJackType.CJT_FrontMic:
                    case CmJackType.CJT_MicrophoneArray:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackMicrophone");
                        break;
                    case CmJackType.CJT_SPDIF:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackDigital");
                        break;
                    case CmJackType.CJT_Line:
                    case CmJackType.CJT_AUX:
                    case CmJackType.CJT_SPDIFInRCA:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackLineIn");
                        break;
                    case CmJackType.CJT_HDMI:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackHDMI");
                        break;
                    case CmJackType.CJT_CDPlayer:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_CDPlayer");
                        break;
                    case CmJackType.CJT_StereoMix:
                        Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackStereoMix");
                        break;
                }
            }

            // default icon when unknown type
            if (_devInfo.jackType == CmJackType.CJT_Unknown)
            {
                // When the type is unknown, the data flow decides: capture endpoints get the
                // microphone icon and all others get the speaker icon.
                if (_devInfo.dataFlow == CmDataFlow.CDF_Capture)
                {
                    Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackMicrophone");
                }
                else
                {
                    Img_JackIcon.Source = (BitmapImage)this.FindResource("Img_JackSpeaker");
                }
            }

            // The tooltip key is built from the enum name; for example CJT_HDMI looks up
            // "ToolTip_Icon_CJT_HDMI". FindResource throws if no resource has that key, and this
            // applies to CJT_Unknown too.
            Img_JackIcon.ToolTip = this.FindResource(String.Format("ToolTip_Icon_{0}", _devInfo.jackType.ToString()));
        }

        public void RefreshDefaultDeviceIcon()
        {
            int TypeOfDefault = 0;
            int[] val;
            CmErr err;
            // Both roles are queried in one call and the results come back in argument order.
            if (XearSDK.GetProperty(_devInfo.audEndptUID, "DefaultDevice", out val, out err, CmDefaultRole.CDR_Multimedia, CmDefaultRole.CDR_Communication))
            {
                // val[0]: CDR_Multimedia, val[1]: CDR_Communication
                if (val[1] == 1)
                {
                    TypeOfDefault = 2;
                }
                // The multimedia role is tested second so that it wins. If both values are 1,
                // TypeOfDefault ends as 1 and the plain default icon is shown. Communication alone
                // gives 2, and a failed read or neither role gives 0, which hides the badge.
                if (val[0] == 1)
                {
                    TypeOfDefault = 1;
                }
            }

            // Unlike the other panels this uses Invoke, so the caller waits until the badge has
            // been updated.
            this.Dispatcher.Invoke(() =>
            {
                if (TypeOfDefault == 0)
                {
                    Img_DefaultDevice.Visibility = Visibility.Hidden;
                }
                else if (TypeOfDefault == 1)
                {
                    Img_DefaultDevice.Visibility = Visibility.Visible;
                    Img_DefaultDevice.Source = (BitmapImage)this.FindResource("Img_DefaultDevice");
                }
                else if (TypeOfDefault == 2)
                {
                    Img_DefaultDevice.Visibility = Visibility.Visible;
                    Img_DefaultDevice.Source = (BitmapImage)this.FindResource("Img_DefaultCommunicationDevice");
                }
            });
        }

        /// <summary>
        /// The sender is assumed to be a Label. The marquee starts when the label's actual width is
        /// greater than its parent canvas's width and stops otherwise. Labels that are not inside a
        /// Canvas are ignored.
        /// </summary>
        private void Label_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var text = sender as Label;
            var panel = text.Parent as Canvas;
            if (panel != null)
            {
                UIEffect.MarqueeAnimation(text.ActualWidth > panel.Width, text);
            }
        }
    }
}

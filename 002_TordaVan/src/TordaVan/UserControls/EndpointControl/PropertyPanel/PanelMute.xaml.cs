/*
 * Presents a mute toggle for one audio endpoint, identified by its GUID. The constructor picks a
 * capture or playback checkbox style from the data flow. Loading reads the endpoint's MutingState
 * into the toggle, and clicking writes it back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelMute.xaml 的互動邏輯
    /// </summary>
    public partial class PanelMute : UserControl
    {
        Guid _endpointUID;

        public PanelMute(CmDataFlow dataFlow, Guid endpointUID)
        {
            InitializeComponent();

            _endpointUID = endpointUID;
            // The style is applied in the constructor, after InitializeComponent, because
            // FindResource and Button_Mute are only available once the XAML has loaded.
            InitMuteButtonIcon(dataFlow);
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        void InitMuteButtonIcon(CmDataFlow dataFlow)
        {
            if (dataFlow == CmDataFlow.CDF_Capture)
            {
                // Capture endpoints get the capture style. Every other data flow gets the playback
                // style.
                Button_Mute.Style = (Style)this.FindResource("CheckBox_MuteCapture_Style");
            }
            else
            {
                Button_Mute.Style = (Style)this.FindResource("CheckBox_MutePlayback_Style");
            }
        }

        public void UpdateUI()
        {
            int val;
            CmErr err;
            // A value of exactly 1 shows as muted. If the read fails, only a console message is
            // written and the toggle keeps its current state.
            if (XearSDK.GetProperty(_endpointUID, "MutingState", out val, out err))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    Button_Mute.IsChecked = val == 1;
                }));
            }
            else
            {
                Console.WriteLine("Get MutingState Failed.");
            }
        }

        private void Button_Mute_Click(object sender, RoutedEventArgs e)
        {
            CmErr err;
            // An unset IsChecked is written as unmuted. A failed write shows the device's state
            // again.
            if (!XearSDK.SetProperty(_endpointUID, "MutingState", Button_Mute.IsChecked == true ? 1 : 0, out err))
                UpdateUI();
        }
    }
}

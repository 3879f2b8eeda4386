using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelPeakMeter.xaml 的互動邏輯
    /// </summary>
    public partial class PanelPeakMeter : UserControl
    {
        Guid _endpointUID;
        bool _mono;

        /// <summary>
        /// Refreshes the bars about 20 times a second, only while the panel is loaded.
        /// </summary>
        DispatcherTimer peakTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };

        /// <summary>
        /// A mono endpoint shows one bar with the master peak; any other shows channels 0 and 1.
        /// The peaks are read the same way for both data flows.
        /// </summary>
        public PanelPeakMeter(CmDataFlow dataFlow, bool mono, Guid endpointUID)
        {
            InitializeComponent();

            _endpointUID = endpointUID;
            _mono = mono;
            ProgressBar_PeakRight.Visibility = mono ? Visibility.Collapsed : Visibility.Visible;
            peakTimer.Tick += PeakTimer_Tick;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            peakTimer.Start();
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            peakTimer.Stop();
        }

        void PeakTimer_Tick(object sender, EventArgs e)
        {
            ProgressBar_PeakLeft.Value = GetPeak(_mono ? -1 : 0);
            if (!_mono)
            {
                ProgressBar_PeakRight.Value = GetPeak(1);
            }
        }

        /// <summary>
        /// The peak of one channel (-1 = master), 0 to 1. A failed read shows silence.
        /// </summary>
        double GetPeak(int channel)
        {
            float[] peak;
            CmErr err;
            if (XearSDK.GetProperty(_endpointUID, "PeakValue", out peak, out err, channel) && peak.Length != 0)
            {
                return peak[0];
            }
            return 0;
        }
    }
}

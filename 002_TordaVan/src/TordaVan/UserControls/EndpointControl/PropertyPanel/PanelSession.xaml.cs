using System;
using System.Windows;
using System.Windows.Controls;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelSession.xaml 的互動邏輯
    /// </summary>
    public partial class PanelSession : UserControl
    {
        Guid _endpointUID;

        public PanelSession(Guid endpointUID)
        {
            InitializeComponent();

            _endpointUID = endpointUID;
        }

        public void ShowGamingBorder(bool show)
        {
            Border_IsCMDevice.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Lists the names of the endpoint's audio sessions. Can be called off the UI thread
        /// because the list is set through the Dispatcher. A failed read leaves the list as it was.
        /// </summary>
        public void UpdateUI()
        {
            string[] sessions;
            CmErr err;
            if (XearSDK.GetProperty(_endpointUID, "AudioSessions", out sessions, out err))
            {
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ItemsControl_Session.ItemsSource = sessions;
                }));
            }
            else
            {
                Console.WriteLine("Get AudioSessions Failed.");
            }
        }
    }
}

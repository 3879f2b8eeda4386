using System.Windows;
using System.Windows.Controls;
using TordaVan.Driver.DeviceInfo;

namespace TordaVan.UserControls
{
    /// <summary>
    /// EndpointListButtonControl.xaml 的互動邏輯
    /// </summary>
    public partial class EndpointListButtonControl : UserControl
    {
        JackDeviceInfo _devInfo;

        MainWindow MW
        {
            get { return (MainWindow)Application.Current.MainWindow; }
        }

        /// <summary>
        /// The check shows whether the device's console is shown in the main window when the list
        /// is built.
        /// </summary>
        public EndpointListButtonControl(JackDeviceInfo devInfo)
        {
            InitializeComponent();

            _devInfo = devInfo;
            TextBlock_DisplayName.Text = devInfo.displayName;
            TextBlock_ControllerName.Text = devInfo.controllerDisplayName;
            CheckBox_Show.IsChecked = MW.GetEndpointConsole(devInfo.audEndptUID)?.isShow == true;
        }

        private void CheckBox_Show_Click(object sender, RoutedEventArgs e)
        {
            MW.ShowDevice(CheckBox_Show.IsChecked == true, _devInfo.audEndptUID);
        }
    }
}

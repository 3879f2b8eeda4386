/*
 * Shows the application and SDK version numbers and lets the user switch the interface language.
 * It also offers a firmware update dialog, which appears only when a connected device matches the
 * stored vendor and product IDs. Applying a language calls the driver first and then asks the main
 * window to refresh its text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;

namespace TordaVan.ControlWindow.Content
{
    /// <summary>
    /// Information.xaml 的互動邏輯
    /// </summary>
    public partial class Information : UserControl
    {
        public Information()
        {
            InitializeComponent();

            this.Name = "Information";
        }
        private MainWindow MW
        {
            get
            {
                return (MainWindow)Application.Current.MainWindow;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var appVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var filePath = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            // The SDK version is read from CmXearSDK.dll in the folder of the running assembly,
            // with CodeBase turned from a URI into an unescaped local path. If the file is
            // missing, or its file version is not a dotted version string, this line throws.
            var sdkVersion = new Version(System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Uri.UnescapeDataString(filePath.AbsolutePath)), "CmXearSDK.dll")).FileVersion);
            Label_APPVersionNumber.Content = appVersion.ToString();
            Label_SDKVersionNumber.Content = sdkVersion.ToString();

            ComboBox_Lang.ItemsSource = DriverInstance.getInstance().existLanguages;
            // Each language item exposes Key and Value. The combo box shows Value and selects by
            // Key, which is then matched against the current language code.
            ComboBox_Lang.DisplayMemberPath = "Value";
            ComboBox_Lang.SelectedValuePath = "Key";
            ComboBox_Lang.SelectedValue = DriverInstance.getInstance().GetCurrentLang();

            // 設定韌體更新
            var fwVisible = false;
            var devList = DriverInstance.getInstance().GetDeviceList();
            var vid = DriverInstance.getInstance().LoadFWUpdateVid();
            var pid = DriverInstance.getInstance().LoadFWUpdatePid();
            foreach (var item in devList)
            {
                // The first device whose vendor ID and product ID both match shows the button, and
                // the search stops there.
                if (item.usbVendorID == vid && item.usbProductID == pid)
                {
                    fwVisible = true;
                    break;
                }
            }
            // Hidden, unlike Collapsed, keeps the button's layout space, so the rest of the page
            // does not shift.
            Button_FWUpdate.Visibility = fwVisible ? Visibility.Visible : Visibility.Hidden;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        private void ComboBox_Lang_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Apply is enabled only while the selected language differs from the one already in
            // use.
            if (ComboBox_Lang.SelectedValue.Equals(DriverInstance.getInstance().GetCurrentLang()))
            {
                this.Button_LangApply.IsEnabled = false;
            }
            else
            {
                this.Button_LangApply.IsEnabled = true;
            }
        }

        private void Button_LangApply_Click(object sender, RoutedEventArgs e)
        {
            DriverInstance.getInstance().ChangeLanguage(ComboBox_Lang.SelectedValue.ToString());
            this.Button_LangApply.IsEnabled = false;
            // After the driver switches language, the main window reloads its text and Apply stays
            // disabled until the selection changes again.
            this.MW.RefreshLang();
        }

        private void Button_Website_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start($"http://{this.Button_Website.Content}");
        }

        private void Button_FWUpdate_Click(object sender, RoutedEventArgs e)
        {
            var hostWindow = Window.GetWindow(this);
            var w = new FirmwareUpdateWindow(hostWindow);

            // The dialog is centered on the main window, not on the hosting window. A main window
            // 800 wide and a dialog 400 wide give xMargin 200, so the dialog's Left is the main
            // window's Left plus 200.
            var xMargin = (Application.Current.MainWindow.Width - w.Width) / 2.0;
            var yMargin = (Application.Current.MainWindow.Height - w.Height) / 2.0;
            w.Left = Application.Current.MainWindow.Left + xMargin;
            w.Top = Application.Current.MainWindow.Top + yMargin;

            // ShowDialog blocks until the dialog closes. The hosting window is then brought back
            // to the front and given focus.
            w.ShowDialog();
            hostWindow.Activate();
            hostWindow.Focus();
        }
    }
}

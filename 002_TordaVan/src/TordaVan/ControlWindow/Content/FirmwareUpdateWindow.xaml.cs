using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using TordaVan.Helpers;

namespace TordaVan.ControlWindow.Content
{
    /// <summary>
    /// FirmwareUpdateWindow.xaml 的互動邏輯
    /// </summary>
    public partial class FirmwareUpdateWindow : Window
    {
        /// <summary>
        /// 符合 HeadTracking.json 中 FWVid/FWPid 的裝置；找不到時為 null。
        /// </summary>
        private JackDeviceInfo device;

        /// <summary>
        /// Held in a field so the delegate lives while the HID library calls it.
        /// </summary>
        private HIDSDK.fp_FirmwareProgress progressCallback;

        /// <summary>
        /// 韌體更新視窗：選擇韌體檔，經 HID SDK 下載到符合 FWVid/FWPid 的裝置。
        /// </summary>
        public FirmwareUpdateWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            progressCallback = OnFirmwareProgress;

            var vid = DriverInstance.getInstance().LoadFWUpdateVid();
            var pid = DriverInstance.getInstance().LoadFWUpdatePid();
            foreach (var item in DriverInstance.getInstance().GetDeviceList())
            {
                // The firmware goes to the head tracker's HID endpoint of the matching device.
                if (item.usbVendorID == vid && item.usbProductID == pid && item.HeadTrackingHIDObj != IntPtr.Zero)
                {
                    device = item;
                    break;
                }
            }

            if (device != null)
            {
                Label_Device.Content = device.displayName;
            }
            else
            {
                TextBlock_Status.Text = this.FindResource("Text_FWUpdate_NoDevice").ToString();
                Button_Browse.IsEnabled = false;
            }
        }

        private void Button_Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = this.FindResource("Text_FWUpdate_Filter").ToString();
            if (dialog.ShowDialog(this) == true)
            {
                TextBox_File.Text = dialog.FileName;
                ProgressBar_Download.Value = 0;
                TextBlock_Status.Text = string.Empty;
                Button_Update.IsEnabled = true;
            }
        }

        private async void Button_Update_Click(object sender, RoutedEventArgs e)
        {
            byte[] image = File.ReadAllBytes(TextBox_File.Text);
            SetUpdating(true);
            ProgressBar_Download.Value = 0;
            TextBlock_Status.Text = this.FindResource("Text_FWUpdate_Updating").ToString();
            IntPtr hidObj = device.HeadTrackingHIDObj;
            HIDSDK.CmHIDErr err = HIDSDK.CmHIDErr.OK;
            // The download blocks until it ends, so it runs off the UI thread.
            bool ok = await Task.Run(() => HIDSDK.DownloadFirmware(hidObj, image, progressCallback, IntPtr.Zero, out err));
            LogHelper.Info($"Firmware update {Path.GetFileName(TextBox_File.Text)} ({image.Length} bytes) to {device.displayName}: {err}");

            TextBlock_Status.Text = ok ? this.FindResource("Text_FWUpdate_Success").ToString()
                                       : string.Format(this.FindResource("Text_FWUpdate_Failed").ToString(), err);
            SetUpdating(false);
        }

        /// <summary>
        /// Called by the HID library on the download thread.
        /// </summary>
        private void OnFirmwareProgress(IntPtr hidEndpointObj, int percent, IntPtr userData)
        {
            Dispatcher.BeginInvoke(new Action(() => ProgressBar_Download.Value = percent));
        }

        /// <summary>
        /// While the image is sent, nothing else can be started.
        /// </summary>
        private void SetUpdating(bool updating)
        {
            Button_Browse.IsEnabled = !updating;
            Button_Update.IsEnabled = !updating;
            Button_Close.IsEnabled = !updating;
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}

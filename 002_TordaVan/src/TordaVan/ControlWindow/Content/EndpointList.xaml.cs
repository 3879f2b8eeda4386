/*
 * Fills two stacks of device buttons, one for playback and one for recording, from the driver's
 * current device list. The list is rebuilt when the control loads and whenever UpdateUI is called
 * through IUsrCtrlProperty.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using static TordaVan.ControlWindow.Content.WindowConstantDefinition;
using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using TordaVan.UserControls;

namespace TordaVan.ControlWindow.Content
{
    /// <summary>
    /// EndpointList.xaml 的互動邏輯
    /// </summary>
    public partial class EndpointList : UserControl, IUsrCtrlProperty
    {
        public EndpointList()
        {
            InitializeComponent();

            this.Name = "EndpointList";
        }

        public List<string> propertyNames { get; set; } = new List<string>();

        void IUsrCtrlProperty.UpdateUI()
        {
            Console.WriteLine("{0}: UpdateUI()", this.GetType().ToString());
            // The explicit interface method blocks the caller until the rebuild has run on the UI
            // thread.
            this.Dispatcher.Invoke(new Action(() => { UpdateUI(); }));
        }

        private void UpdateUI()
        {
            RefreshAllControls();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshAllControls();
        }

        public void RefreshAllControls()
        {

            // Both stacks are emptied first, so repeated refreshes replace the buttons rather than
            // add to them.
            this.Dispatcher.Invoke(new Action(() =>
            {
                StackPanel_PlaybackDevice.Children.Clear();
                StackPanel_RecordingDevice.Children.Clear();
            }));

            var _JackDeviceList = DriverInstance.getInstance().GetDeviceList();

            for (int i = 0; i < _JackDeviceList.Count; i++)
            {
                var control = new EndpointListButtonControl(_JackDeviceList[i]);
                // The copy gives each lambda this iteration's index instead of the shared loop
                // variable.
                int index = i;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    // Devices whose data flow is neither render nor capture get a button that is
                    // never added to either stack.
                    if (_JackDeviceList[index].dataFlow == Driver.XearSDK.CmDataFlow.CDF_Render)
                    {
                        StackPanel_PlaybackDevice.Children.Add(control);
                    }
                    else if (_JackDeviceList[index].dataFlow == Driver.XearSDK.CmDataFlow.CDF_Capture)
                    {
                        StackPanel_RecordingDevice.Children.Add(control);
                    }
                }));
            }
        }
    }
}

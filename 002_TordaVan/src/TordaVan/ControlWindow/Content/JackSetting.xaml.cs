using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using static TordaVan.ControlWindow.Content.WindowConstantDefinition;
using TordaVan.Driver.DeviceInfo;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.ControlWindow.Content
{
    /// <summary>
    /// Interaction logic for JackSetting.xaml
    /// </summary>
    public partial class JackSetting : UserControl, IUsrCtrlProperty
    {
        public JackSetting(JackDeviceInfo devInfo)
        {
            InitializeComponent();
            this.Name = "JackSetting";

            Label_DeviceName.Content = devInfo.controllerDisplayName;
            Label_FirmwareVer.Content = devInfo.usbRevisionNumber;
            Label_DriverVer.Content = devInfo.driverVersion;

            // Every Get/SetProperty call on this panel addresses the endpoint by this id.
            this.AudioEndpointUID = devInfo.audEndptUID;
        }

        #region Implement IUsrCtrlProperty event & method by user
        public List<string> propertyNames { get; set; } = new List<string>();

        public void RefreshAllControls()
        {
            UpdateUI();
        }

        void IUsrCtrlProperty.UpdateUI()
        {
            Console.WriteLine($"{this.GetType().ToString()}: UpdateUI()");
            // Invoke runs the refresh on the control's dispatcher thread and blocks the caller
            // until it finishes.
            Dispatcher.Invoke(() =>
            {
                // Inside an explicit interface implementation the bare name binds to the private
                // UpdateUI, so this does not recurse.
                UpdateUI();
            });
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// Install Event Handler: function for Event "UserControl_Loaded". 
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The supported list must be filled first, because UpdateUI skips selecting the
            // current format while the combo is empty.
            RefreshSupportedDeviceFormat();

            UpdateUI();
        }

        /// <summary>
        /// Update all informations which are displayed on user interface in the panel
        /// </summary>
        private void UpdateUI()
        {
            RefreshDefaultDevice();
            if ( Combo_Format.Items.Count != 0 )
                RefreshCurrentDeviceFormat();
        }

        /// <summary>
        /// Refresh UI Default device
        /// </summary>
        void RefreshDefaultDevice()
        {
            // The order of this array decides the order of the returned flags.
            CmDefaultRole[] DefaultRole = { 
                CmDefaultRole.CDR_Multimedia, 
                CmDefaultRole.CDR_Communication };

            if (GetProperty(this.AudioEndpointUID, "DefaultDevice", out int[] rtnBools, out CmErr err, DefaultRole))
            {
                // 0: CDR_Multimedia, 1: CDR_Communication
                RadioButton_DefaultDevice.IsChecked = (rtnBools[ 0 ] == 1 ? true : false);
                // The two buttons use different GroupNames, so each role is shown independently
                // and both can be checked.
                RadioButton_DefaultCommunicationDevice.IsChecked = (rtnBools[ 1 ] == 1 ? true : false);
            }            
        }

        /// <summary>
        /// Install Event Handler: function for Event "RadioButton_DefaultDevice_Click" & "RadioButton_DefaultCommunicationDevice_Click". 
        /// </summary>
        private void RadioButton_DefaultDevice_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds a CmDefaultRole set in the XAML; it is converted to int and cast back.
            var Tag = Convert.ToInt32((sender as RadioButton).Tag);
            var DefaultRole = ( CmDefaultRole ) Tag;

            // Ensure selected device is default or not
            CmDefaultRole[] DefaultRoles= { DefaultRole };
            // A flag of 1 means the endpoint already holds this role, so nothing is set.
            if (GetProperty(this.AudioEndpointUID, "DefaultDevice", out int[] rtnBools, out CmErr err, DefaultRoles) && rtnBools[ 0 ] == 1)
            {
                Console.WriteLine("Default device already, Return.");
                return;
            }

            SetProperty( this.AudioEndpointUID, "DefaultDevice", DefaultRole, out err );
        }

        private void Combo_Format_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Console.WriteLine("Combo_Format_SelectionChanged");
            if ( Combo_Format.SelectedItem == null )
                return;

            // Ensure current device setting is default or not
            if (GetProperty(this.AudioEndpointUID, "DefaultFormat", out AudioFormat fmt, out CmErr err))
            {
                // Only bit depth and sample rate are compared. A default format that differs only
                // in channel count counts as equal and is not set.
                if ( String.Compare( Combo_Format.SelectedItem.ToString(), $"{fmt.BitDepth} bit, {fmt.SampleRate} Hz" ) != 0 )
                {
                    SetFormat( Combo_Format.SelectedItem.ToString() );
                }
                else
                {
                    Console.WriteLine("Format same, Don't set it.");
                }
            }
        }

        /// <summary>
        /// Refresh Device supported format
        /// </summary>
        void RefreshSupportedDeviceFormat()
        {
            // Clearing both lists keeps them in step and avoids duplicates when Loaded fires
            // again.
            Combo_Format.Items.Clear();
            FormatTuples.Clear();

            // Channels, then bit depth, then rate: 5 × 3 × 12 = 180 IsFormatSupported queries, and
            // this order fixes the tuple order SetFormat relies on.
            foreach ( int channels in deviceFormatChannels )
            {
                foreach (int bitDepth in deviceFormatBitDepths)
                {
                    foreach (int sampleRate in deviceFormatSampleRates)
                    {
                        // Format with 1 to 8 channels and 16-/24-/32-bit sampling resolution and of sample rate 8-384 kHz
                        var Format = new AudioFormat() { Channels = channels, BitDepth = bitDepth, SampleRate = sampleRate };
                        AudioFormat[] fmts = { Format };
                        if (GetProperty(this.AudioEndpointUID, "IsFormatSupported", out int[] rtnBools, out CmErr err, fmts) && rtnBools[ 0 ] != 0)
                        {
                            var str = $"{Format.BitDepth} bit, {Format.SampleRate} Hz";
                            // The display string omits channels, so a text already listed for
                            // another channel count is not added again.
                            if (!Combo_Format.Items.Contains(str))
                                Combo_Format.Items.Add(str);

                            // v1.1.5.3, 12/26/2023, Specifically to address issues with standard format larger and equal than 6 channels.
                            str = $"{Format.Channels} channel, {Format.BitDepth} bit, {Format.SampleRate} Hz";
                            this.FormatTuples.Add(new Tuple<string, int, int, int>(str, Format.Channels, Format.BitDepth, Format.SampleRate));
                        }
                    }
                }
            }
        }

        // v1.1.5.3, 12/26/2023, Specifically to address issues with standard format larger and equal than 6 channels.
        private static readonly int[] deviceFormatChannels = new int[] { 1, 2, 4, 6, 8 };

        private static readonly int[] deviceFormatBitDepths = new int[] { 16, 24, 32 };

        private static readonly int[] deviceFormatSampleRates = new int[] {  8000,  11025, 16000, 22050,
                                                                            44100,  48000, 88200, 96000,
                                                                            176400, 192000, 352800, 384000 };


        // v1.1.5.3, 12/26/2023, Specifically to address issues with standard format larger and equal than 6 channels.
        List<Tuple<string, int, int, int>> FormatTuples = new List<Tuple<string, int, int, int>>();

        /// <summary>
        /// Refresh Device format
        /// </summary>
        public void RefreshCurrentDeviceFormat()
        {
            if (GetProperty(this.AudioEndpointUID, "DefaultFormat", out AudioFormat fmt, out CmErr err))
            {
                foreach ( var item in Combo_Format.Items ) 
                {
                    if ( String.Compare( item.ToString(), $"{fmt.BitDepth} bit, {fmt.SampleRate} Hz" ) == 0 )
                    {
                        // Setting SelectedItem raises SelectionChanged. That handler finds the
                        // text equal to the device's default format and does not write it back.
                        Dispatcher.BeginInvoke( new Action( () => {
                            Combo_Format.SelectedItem = item;
                        } ) );

                        break;
                    }
                }               
            }
        }

        /// <summary>
        /// Set Device format
        /// </summary>
        private void SetFormat(string SelDeviceFormat)
        {
            // v1.1.5.3, 12/26/2023, Specifically to address issues with standard format larger and equal than 6 channels.
            GetProperty(this.AudioEndpointUID, "DefaultFormat", out AudioFormat current, out CmErr cmErr);
            foreach ( Tuple<string, int, int, int> Format in FormatTuples.OrderBy(t => t.Item2 != current.Channels) ) 
            {
                // The combo text carries no channel count, so this takes the first tuple
                // containing it, trying the device's current channel count first. Otherwise
                // tuples are stored with channels ascending, so "16 bit, 48000 Hz" picks the
                // lowest supported channel count.
                if ( Format.Item1.Contains(SelDeviceFormat) )
                {
                    var CurrFormat = new AudioFormat()
                    {
                        Channels = Format.Item2,
                        BitDepth = Format.Item3,
                        SampleRate = Format.Item4,
                    };

                    SetProperty(this.AudioEndpointUID, "DefaultFormat", CurrFormat, out CmErr err);
                    return;
                }
            }
        }
        #endregion EVENTS

        /// <summary>
        /// Definition for Device Identifier
        /// </summary>
        private Guid AudioEndpointUID;

        #region DEV_METHOD_NAME
        private const string propertyName_DefaultDevice = "DefaultDevice";

        private const string propertyName_IsFormatSupported = "IsFormatSupported";
      
        private const string propertyName_DefaultFormat = "DefaultFormat";
        #endregion DEV_METHOD_NAME
    }
}

/*
 * Hosts the head-tracking panel. It reads and writes driver properties for 3D audio, reverb and
 * orientation tracking, forwards head angles received over a pipe to the driver, and shows them on
 * a shared 3D viewer. On load it refreshes the toggles, starts two thread-pool timers and starts
 * the pipe server; on unload it stops them. Angles go in through OnPipeMessageReceived into driver
 * properties offset by 180, and come back out through OnRedrawTimeOut, which reads them every 40
 * ms. Two volatile flags carry toggle state from the UI thread to the redraw timer, and one
 * GuideWindow at a time can be opened and kept in step with the orientation toggle.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace TordaVan.EffectControls.HeadTracking
{
    /// <summary>
    /// HeadTrackingControl.xaml 的互動邏輯
    /// </summary>
    public partial class HeadTrackingControl : UserControl, IUsrCtrlProperty
    {
        private Guid AudioEndpointUID = System.Guid.Empty;

        /// <summary>
        /// At most one guide window exists at a time; its Closed handler clears this field.
        /// </summary>
        private GuideWindow guideWindow;

        /// <summary>
        /// Created on the first start and reused on later loads.
        /// </summary>
        private HeadTrackingPipeServer pipeServer;

        /// <summary>
        /// Written on the UI thread and read on the redraw timer's thread-pool thread, hence
        /// volatile.
        /// </summary>
        private volatile bool b3DAudioEnable = false;
        private volatile bool bHeadTrackingOrientationEnable = false;

        private System.Threading.Timer checkTimer;
        private System.Threading.Timer redrawTimer;
        /// <summary>
        /// Milliseconds: the viewer is redrawn about 25 times a second, and the device check runs
        /// once a second.
        /// </summary>
        private const int intervalRedraw = 40;
        private const int intervalCheckConnect = 1000;

        private const string propertyName_HeadTracking_Enable = "HeadTracking_Enable";
        private const string propertyName_HeadTracking_Reverb = "HeadTracking_Reverb_Enable";
        private const string propertyName_HeadTracking_Yaw = "HeadTracking_OrientationYaw";
        private const string propertyName_HeadTracking_Roll = "HeadTracking_OrientationRoll";
        private const string propertyName_HeadTracking_Pitch = "HeadTracking_OrientationPitch";
        private const string propertyName_HeadTracking_DetectTime = "HeadTracking_AutoReset_DetectTime";
        private const string propertyName_HeadTracking_Reset = "HeadTracking_Reset";
        private const string propertyName_HeadTracking_Orientation_Enable = "HeadTracking_Orientation_Enable";
        
        /// <summary>
        /// Holds only the enable and reverb names, added once in the constructor.
        /// </summary>
        public List<string> propertyNames { get; set; } = new List<string>();

        void IUsrCtrlProperty.UpdateUI()
        {
            RefreshAllControls();
        }

        public HeadTrackingControl(System.Guid audioEndpointUID)
        {
            InitializeComponent();
            AudioEndpointUID = audioEndpointUID;
            InitPropertyNames();
            // The viewer is one shared instance, hosted through Windows Forms interop.
            this.windowsFormsHost.Child = ThreeDViewer.getInstance();
        }
        private void OnPipeMessageReceived(object sender, string message)
        {
            // Pipe messages arrive off the UI thread. Invoke runs the parsing and the driver
            // writes on the UI thread and blocks the caller until they finish.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // The expected form is HeadTracking,<kind>[,...]; for angles it is
                // HeadTracking,Angles,yaw,pitch,roll.
                string[] stokens = message.Split(',');

                if (stokens[0] == "HeadTracking" && stokens[1] == "Angles")
                {
                    // An Angles message without all three values is passed on as a status line and
                    // not applied.
                    if (stokens.Length < 5)
                    {
                        statusUpdate(message);
                    }
                    else
                    {
                        try
                        {
                            // Angles come with dot decimals whatever the culture.
                            // The cast truncates toward zero: "12.7" gives 12 and "-12.7" gives
                            // -12.
                            int iYaw = (int)Double.Parse(stokens[2], CultureInfo.InvariantCulture);
                            int iPitch = (int)Double.Parse(stokens[3], CultureInfo.InvariantCulture);
                            int iRoll = (int)Double.Parse(stokens[4], CultureInfo.InvariantCulture);
                            this.SetHeadTrackingAngleProperties(iYaw, iPitch, iRoll);
                        }
                        catch (Exception)
                        {
                            // A value that fails to parse drops the whole message, so no axis is
                            // updated from a partly valid one.
                            statusUpdate("Error: message: " + message);
                        }
                    }
                }
                else if (stokens[0] == "HeadTracking" && stokens[1] == "Calibration")
                {
                    statusUpdate(message);
                }
                else if (stokens[0] == "HeadTracking" && stokens[1] == "StartSendingData")
                {
                }
                else if (stokens[0] == "HeadTracking" && stokens[1] == "StopSendingData")
                {
                }
                else
                {
                    statusUpdate(message);
                }
            });
        }

        private void statusUpdate(string msg)
        {
        }

        private void SetHeadTrackingAngleProperties(int yaw, int pitch, int roll)
        {
            int iValue = 0;

            // The driver properties hold angles shifted by 180, so a yaw of -90 is stored as 90
            // and 180 is stored as 360; OnRedrawTimeOut subtracts the shift again.
            iValue = yaw + 180;
            Driver.XearSDK.CmErr errorCode;
            // Errors from each write are ignored; a failed axis does not stop the other two.
            Driver.XearSDK.SetProperty(AudioEndpointUID, propertyName_HeadTracking_Yaw, iValue, out errorCode);

            iValue = pitch + 180;
            Driver.XearSDK.SetProperty(AudioEndpointUID, propertyName_HeadTracking_Pitch, iValue, out errorCode);

            iValue = roll + 180;
            Driver.XearSDK.SetProperty(AudioEndpointUID, propertyName_HeadTracking_Roll, iValue, out errorCode);
        }

        private void HeadTracking_Loaded(object sender, RoutedEventArgs e)
        {
            // The scale comes from the hosting window, which exists only once the control is
            // loaded.
            ThreeDViewer.getInstance().UpdateScaleFactor(Window.GetWindow(this));
            RefreshAllControls();
            resetTimerCheck(true, intervalCheckConnect);
            resetTimerRedraw(true, intervalRedraw);
            // Called directly with nulls; the handler does not use its arguments.
            StartPipeServer_Click(null, null);
        }

        private void HeadTracking_Unloaded(object sender, RoutedEventArgs e)
        {
            if (pipeServer != null)
            {
                pipeServer.MessageReceived -= OnPipeMessageReceived;
                pipeServer.Stop();
            }
            resetTimerCheck(false, intervalCheckConnect);
            // Stopping the redraw timer also resets the shared viewer to 0, 0, 0.
            resetTimerRedraw(false, intervalRedraw);
            StopPipeServer_Click(null, null);
        }

        private void StartPipeServer_Click(object sender, RoutedEventArgs e)
        {
            // These defaults stand where LoadRecenterConfig leaves a value unchanged; only the
            // acceleration value is used below.
            double drecenter_acceleration = 10, drecenter_gyroscope = 1, drecenter_nod_ratio = 3,
                     drecenter_turn_ratio = 20;

            bool is_recenter_enabled = false;

            Driver.DriverInstance.getInstance().LoadRecenterConfig(ref drecenter_acceleration, ref drecenter_gyroscope, ref drecenter_nod_ratio,
                                                                  ref drecenter_turn_ratio, ref is_recenter_enabled);

            // With recentring off the detect time becomes 0; otherwise the acceleration value is
            // truncated to an int, so 10.9 would give 10.
            if (!is_recenter_enabled)
                drecenter_acceleration = 0;

            int iDetectTime = (int)drecenter_acceleration;
            Driver.XearSDK.CmErr errorCode;
            Driver.XearSDK.SetProperty(AudioEndpointUID, propertyName_HeadTracking_DetectTime, iDetectTime, out errorCode);

            string hidPath = "";
            // The endpoint ID and the USB vendor and product IDs are handed to the pipe server;
            // errors from these reads are not checked.
            Driver.XearSDK.GetProperty(AudioEndpointUID, "EndpointID", out hidPath, out errorCode);
            int USBVID;
            Driver.XearSDK.GetProperty(AudioEndpointUID, "USBVendorID", out USBVID, out errorCode);
            int USBPID;
            Driver.XearSDK.GetProperty(AudioEndpointUID, "USBProductID", out USBPID, out errorCode);  
            if (pipeServer == null)
            {
                pipeServer = new HeadTrackingPipeServer();
            }
            // The handler is added on each start and removed on each stop, so a start must be
            // paired with a stop to avoid a second subscription.
            pipeServer.MessageReceived += OnPipeMessageReceived;
            pipeServer.Start(hidPath, USBVID, USBPID);
        }

        private void StopPipeServer_Click(object sender, RoutedEventArgs e)
        {
            if (pipeServer != null)
            {
                pipeServer.MessageReceived -= OnPipeMessageReceived;
                pipeServer.Stop();
            }
        }

        public void RefreshAllControls()
        {
            int iValue = 0;
            Driver.XearSDK.CmErr errorCode;
            // Each toggle is updated only when its read succeeds; on failure the toggle and its
            // flag keep their previous values.
            if (Driver.XearSDK.GetProperty(AudioEndpointUID, propertyName_HeadTracking_Enable, out iValue, out errorCode))
            {
                Btn_Enable.IsChecked = (iValue == 1);
                // The flags copy the toggles so the redraw timer can read them without touching UI
                // elements.
                b3DAudioEnable = Btn_Enable.IsChecked.GetValueOrDefault();
            }

            if (Driver.XearSDK.GetProperty(AudioEndpointUID, propertyName_HeadTracking_Orientation_Enable, out iValue, out errorCode))
            {
                Btn_EnableHeadTracking.IsChecked = (iValue == 1);
                bHeadTrackingOrientationEnable = Btn_EnableHeadTracking.IsChecked.GetValueOrDefault();
            }

            iValue = 0;
            if (Driver.XearSDK.GetProperty(AudioEndpointUID, propertyName_HeadTracking_Reverb, out iValue, out errorCode))
            {
                Btn_EnableReverb.IsChecked = (iValue == 1);
            }
        }

        public void InitPropertyNames()
        {
            propertyNames.Add(propertyName_HeadTracking_Enable);
            propertyNames.Add(propertyName_HeadTracking_Reverb);
        }

        private void resetTimerCheck(bool monitor, int updateInterval = intervalCheckConnect)
        {
            // Stops any running timer before the reference is replaced, so the old callback is no
            // longer scheduled.
            checkTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            checkTimer = null;

            if (monitor)
            {
                // A due time of 0 runs the first check at once, then every updateInterval ms on a
                // thread-pool thread.
                checkTimer = new System.Threading.Timer(
                    (obj) => {
                        OnCheckRxDeviceConnection();
                    },
                    this, 0, updateInterval);
            }
        }

        private void resetTimerRedraw(bool monitor, int updateInterval = intervalRedraw)
        {
            redrawTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            redrawTimer = null;

            if (monitor)
            {
                redrawTimer = new System.Threading.Timer(
                    (obj) => {
                        OnRedrawTimeOut();
                    },
                    this, 0, updateInterval);
            }
            else
            {
                // When redraw stops, the viewer is left facing forward.
                ThreeDViewer.getInstance().UpdateOrientation(0, 0, 0);
            }
        }

        private void OnCheckRxDeviceConnection()
        {
            Console.WriteLine("[CheckRxDeviceConnection]");
            bool show = false;
            // The device counts as lost when no HID data has arrived for more than 3 s, compared
            // against the driver's lastHIDTime on the TickCount scale.
            if (Environment.TickCount - Driver.DriverInstance.getInstance().lastHIDTime > 3000)
            {
                // Reads the visibility synchronously on the UI thread and returns when the dialog
                // already matches, so the dispatcher is posted to only on a change.
                if (this.Dispatcher.Invoke(() => ucWarningDialog.Visibility) == Visibility.Visible)
                    return;
                show = true;
            }
            else
            {
                if (this.Dispatcher.Invoke(() => ucWarningDialog.Visibility) == Visibility.Hidden)
                {
                    return;
                }
                show = false;
            }

            // BeginInvoke queues the change without blocking the timer thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                ucWarningDialog.Visibility = (show) ? (Visibility.Visible) : (Visibility.Hidden);
            }));
        }

        private void OnRedrawTimeOut()
        {
            int iYaw = 0;
            int iRoll = 0;
            int iPitch = 0;

            // Angles are shown only when both 3D audio and orientation tracking are on; otherwise
            // the viewer is set level.
            if (b3DAudioEnable && bHeadTrackingOrientationEnable)
            {
                int iValue = 0;
                Driver.XearSDK.CmErr errorCode;
                if (Driver.XearSDK.GetProperty(AudioEndpointUID, propertyName_HeadTracking_Yaw, out iValue, out errorCode))
                {
                    // Removes the 180 offset: a stored 90 becomes -90.
                    iYaw = iValue - 180;
                }
                else
                {
                    // Any failed read skips this tick and leaves the viewer at its last
                    // orientation.
                    return;
                }

                if (Driver.XearSDK.GetProperty(AudioEndpointUID, propertyName_HeadTracking_Roll, out iValue, out errorCode))
                {
                    iRoll = iValue - 180;
                }
                else
                {
                    return;
                }

                if (Driver.XearSDK.GetProperty(AudioEndpointUID, propertyName_HeadTracking_Pitch, out iValue, out errorCode))
                {
                    iPitch = iValue - 180;
                }
                else
                {
                    return;
                }
            }
            else
            {
                iYaw = 0;
                iPitch = 0;
                iRoll = 0;
            }

            ThreeDViewer.getInstance().UpdateOrientation(iYaw, iPitch, iRoll);
        }

        private void Btn_Enable_Click(object sender, RoutedEventArgs e)
        {
            int iValue;
            iValue = Btn_Enable.IsChecked.GetValueOrDefault() ? 1 : 0;
            // The flag is updated before the driver write, so the redraw timer follows the toggle
            // even if the write fails.
            b3DAudioEnable = Btn_Enable.IsChecked.GetValueOrDefault();
            Driver.XearSDK.CmErr errorCode;
            Driver.XearSDK.SetProperty(AudioEndpointUID, propertyName_HeadTracking_Enable, iValue, out errorCode);
            // Also sends the state to the device over HID as a single byte, 1 or 0.
            Driver.DriverInstance.getInstance().SetHIDStatus(AudioEndpointUID, propertyName_HeadTracking_Enable, (byte)iValue);
        }

        private void Btn_EnableReverb_Click(object sender, RoutedEventArgs e)
        {
            int iValue;
            iValue = Btn_EnableReverb.IsChecked.GetValueOrDefault() ? 1 : 0;
            Driver.XearSDK.CmErr errorCode;
            Driver.XearSDK.SetProperty(AudioEndpointUID, propertyName_HeadTracking_Reverb, iValue, out errorCode);
        }

        private void Btn_EnableHeadTracking_Click(object sender, RoutedEventArgs e)
        {
            int iValue;
            iValue = Btn_EnableHeadTracking.IsChecked.GetValueOrDefault() ? 1 : 0;
            bHeadTrackingOrientationEnable = Btn_EnableHeadTracking.IsChecked.GetValueOrDefault();
            Driver.XearSDK.CmErr errorCode;
            Driver.XearSDK.SetProperty(AudioEndpointUID, propertyName_HeadTracking_Orientation_Enable, iValue, out errorCode);

            // Keeps an open guide in step with the toggle, so CheckStepState can enable Next on
            // step 1.
            if (guideWindow != null)
            {
                guideWindow.isEnableHeadTrackingPressed = Btn_EnableHeadTracking.IsChecked.Value;
                guideWindow.CheckStepState();
            }
        }

        private void Btn_Reset_Click(object sender, RoutedEventArgs e)
        {
            Driver.DriverInstance.getInstance().HeadTrackingReset();
        }

        private void Btn_Guide_Click(object sender, RoutedEventArgs e)
        {
            // Further clicks do nothing while a guide is open.
            if (guideWindow == null)
            {
                guideWindow = new GuideWindow(htGuide, AudioEndpointUID);
                // Places the guide 10 px to the right of the first SubWindow found and 30 px below
                // its top, and makes that window its owner; if none is found, the guide keeps its
                // default placement and has no owner.
                foreach (Window w in Application.Current.Windows)
                {
                    if (w.GetType() == typeof(ControlWindow.SubWindow))
                    {
                        guideWindow.Left = w.Left + w.Width + 10;
                        guideWindow.Top = w.Top + 30;
                        guideWindow.Owner = w;
                        break;
                    }
                }
                // Clearing the field lets the next click open a new window.
                guideWindow.Closed += (object s, EventArgs ev) => {
                    guideWindow = null;
                };

                guideWindow.Show();
            }
        }
    }
}

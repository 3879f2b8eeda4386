/*
 * Shows the battery level and charging state for a HID device handle. When the control loads it
 * asks the driver for battery data once; that answer decides whether the content grid is shown and
 * whether a 10‑second polling timer starts. Each poll repeats the request and switches to a
 * "disconnected" look when it fails. UpdateUI turns a percentage and a charging state into icons
 * and text. Every visual change is queued on the dispatcher, because polling runs on a thread-pool
 * thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TordaVan.Driver;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelBattery.xaml 的互動邏輯
    /// </summary>
    public partial class PanelBattery : UserControl
    {
        /// <summary>
        /// A handle of IntPtr.Zero means there is no device: Loaded then neither queries the driver
        /// nor starts polling, and the content grid is collapsed.
        /// </summary>
        private IntPtr _hidObj = IntPtr.Zero;
        /// <summary>
        /// These hold the last values passed to UpdateUI. The dispatched UI work reads these
        /// fields, not the arguments, so a newer call made before the queued work runs is what gets
        /// shown.
        /// </summary>
        private int _percentage;
        private int _chargingState;

        /// <summary>
        /// This is null whenever polling is off, and resetTimerMonitorBattery replaces it each time
        /// it runs.
        /// </summary>
        System.Threading.Timer batteryQueryTimer;

        public PanelBattery(IntPtr hidObj)
        {
            InitializeComponent();
            _hidObj = hidObj;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The first driver request decides two things: whether polling starts and whether the
            // content grid is visible at all.
            bool isShow = false;

            if (_hidObj != IntPtr.Zero)
            {
                isShow = TordaVan.Driver.DriverInstance.getInstance().RequestBattery(_hidObj);
            }
            else
            {
                isShow = false;
            }
            resetTimerMonitorBattery(isShow);


            // Visibility is queued on the dispatcher, after the timer has already been started.
            this.Dispatcher.BeginInvoke((Action)(() => 
            {
                if (isShow)
                {
                    Grid_Content.Visibility = Visibility.Visible;
                }
                else
                {
                    Grid_Content.Visibility = Visibility.Collapsed;
                }
            }));
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Polling stops when the control leaves the visual tree.
            resetTimerMonitorBattery(false);
        }

        void resetTimerMonitorBattery(bool monitor, int updateInterval = 10000)
        {
            // Any earlier timer is stopped and its reference dropped before a new one is created,
            // so a second Loaded does not leave two timers polling.
            batteryQueryTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            batteryQueryTimer = null;

            if (monitor)
            {
                // A due time of 0 fires the first poll at once on a thread-pool thread. After that
                // it fires every updateInterval milliseconds, which defaults to 10000 (10 s). The
                // state argument passed as this is not read by the callback.
                batteryQueryTimer = new System.Threading.Timer(new System.Threading.TimerCallback(
                    (obj) =>
                    {
                        OnUpdateUI();
                    }
                    ), this, 0, updateInterval);
            }
        }
        public void OnUpdateUI()
        {
            Console.WriteLine("OnUpdateUI()");

            // This runs on the timer thread. A false return from the driver switches the panel to
            // the disconnected icon, but polling carries on.
            if (TordaVan.Driver.DriverInstance.getInstance().RequestBattery(_hidObj) == false)
            {
                BatteryInfoLost();
            }
        }

        public void UpdateUI(int percentage, int chargingState)
        {
            TordaVan.Helpers.LogHelper.Debug(string.Format("{0}: percentage: {1}, chargingState: 0x{2:X2}", _hidObj, percentage, chargingState));

            _percentage = percentage;
            _chargingState = chargingState;

            BitmapImage bImage = null;
            // The bands map to five icons. For example, 60 fails the first test and meets 60 < 75
            // && 60 >= 50, so it gets Img_BatteryLevel_75. A value below 0 or above 100 matches no
            // band, bImage stays null, and the battery image is cleared.
            if (_percentage <= 100 && _percentage >= 75)
            {
                bImage = (BitmapImage)this.FindResource("Img_BatteryLevel_100");
            }
            else if (_percentage < 75 && _percentage >= 50)
            {
                bImage = (BitmapImage)this.FindResource("Img_BatteryLevel_75");
            }
            else if (_percentage < 50 && _percentage >= 25)
            {
                bImage = (BitmapImage)this.FindResource("Img_BatteryLevel_50");
            }
            else if (_percentage < 25 && _percentage >= 5)
            {
                bImage = (BitmapImage)this.FindResource("Img_BatteryLevel_25");
            }
            else if (_percentage < 5 && _percentage >= 0)
            {
                bImage = (BitmapImage)this.FindResource("Img_BatteryLevel_00");
            }

            // Resources are looked up on the calling thread, and the control updates are queued on
            // the dispatcher.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The grid is forced visible here because Loaded may have collapsed it after a
                // failed first request.
                if (Grid_Content.Visibility == Visibility.Collapsed)
                {
                    Grid_Content.Visibility = Visibility.Visible;
                }

                Img_Battery.Source = bImage;
                Img_Battery.Visibility = Visibility.Visible;

                Label_Battery.Content = string.Format("{0}%", _percentage);
                Label_Battery.Visibility = Visibility.Visible;

                Img_Battery_Disconnect.Visibility = Visibility.Hidden;

                // NORMAL and FULL hide the state icon, and CHARGING shows the charging icon.
                // NO_BATTERY replaces the display with the disconnect icon. Any other state leaves
                // the state icon as it was.
                if (_chargingState == (int)XearBatteryState.NORMAL ||
                    _chargingState == (int)XearBatteryState.FULL)
                {
                    Img_Battery_State.Visibility = Visibility.Hidden;
                }
                else if (_chargingState == (int)XearBatteryState.CHARGING)
                {
                    Img_Battery_State.Visibility = Visibility.Visible;
                    Img_Battery_State.Source = (BitmapImage)this.FindResource("Img_BatteryState_Charging");
                }
                else if (_chargingState == (int)XearBatteryState.NO_BATTERY)
                {
                    // BatteryInfoLost queues another dispatch, which runs after this one and hides
                    // the level that was just shown.
                    BatteryInfoLost();
                }
            }));
        }

        void BatteryInfoLost()
        {
            Console.WriteLine("BatteryInfoLost()");

            // The level, state and percentage are hidden and the disconnect icon is shown. The
            // content grid's visibility is left unchanged.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                Img_Battery.Visibility = Visibility.Hidden;
                Img_Battery_State.Visibility = Visibility.Hidden;
                Label_Battery.Visibility = Visibility.Hidden;

                Img_Battery_Disconnect.Visibility = Visibility.Visible;
            }));
        }
    }
}

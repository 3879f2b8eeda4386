/*
 * Shows the controls for one audio endpoint as a draggable console on the main window's canvas. On
 * Loaded, InitHIDEffect copies the current effect enable states from the SDK property store onto
 * the device's HID objects. InitAllPanel then builds the property panels into their named grids,
 * and Unloaded clears those grids and removes the volume-to-balance handler. The public Refresh
 * methods queue panel updates on this control's dispatcher and do nothing until the matching panel
 * exists. The drag-area handlers move the console horizontally, report the offset to the main
 * window while it moves, and call AlignConsole when the mouse button is released.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TordaVan.ControlWindow.Content;
using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using static TordaVan.Driver.XearSDK;
using TordaVan.Helpers;
using TordaVan.UserControls.EndpointControl.PropertyPanel;

namespace TordaVan.UserControls.EndpointControl
{
    /// <summary>
    /// EndpointConsole.xaml 的互動邏輯
    /// </summary>
    public partial class EndpointConsole : UserControl
    {
        /// <summary>
        /// Holds the endpoint this console controls; the constructor replaces this default
        /// instance, and every panel, sub-window and HID write below reads from it.
        /// </summary>
        private JackDeviceInfo _devInfo = new JackDeviceInfo();

        PanelBattery _panelBattery;
        PanelJackInformation _panelJackInformation;
        PanelSession _panelSession;
        PanelVolume _panelVolume;
        PanelPeakMeter _panelPeakMeter;
        PanelEffect _panelEffect;
        PanelBalance _panelBalance;
        PanelMute _panelMute;

        /// <summary>
        /// Drag state shared by the three Grid_DragArea handlers: isMouseDown gates the move
        /// handler, startPosition is Canvas.Left at the moment of the press, and grabOffsetX is
        /// where inside the control the pointer grabbed it.
        /// </summary>
        private bool isMouseDown;
        private double startPosition;
        private int grabOffsetX;

        /// <summary>
        /// Looked up from the visual tree on each access rather than cached, so it only works while
        /// the control is hosted in a MainWindow.
        /// </summary>
        MainWindow MW
        {
            get { return (MainWindow)Window.GetWindow(this); }
        }

        public JackDeviceInfo devInfo
        {
            get { return _devInfo; }
        }

        public int orderInCanvas { get; set; }

        public bool isShow { get; set; }

        public EndpointConsole(JackDeviceInfo devInfo)
        {
            _devInfo = devInfo;

            this.InitializeComponent();

            // Decides the orange border once, at construction: it is hidden when verboseName is empty
            // and at most one license category is present. InitAllPanel later copies this
            // visibility to the panels' own borders, so it must be set before Loaded.
            if (devInfo.verboseName == string.Empty && devInfo.licenseCategoryList.Count <= 1)
            {
                Border_IsCMDevice.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Pushes the HID states first and then builds the panels; both steps run on every Loaded,
        /// and Unloaded clears the panels again, so a console that is re-added to the tree gets a
        /// new set of panels.
        /// </summary>
        private void EndpointConsole_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("EndpointConsole_Loaded:{0} {1}", _devInfo.controllerDisplayName, _devInfo.jackType.ToString());
            InitHIDEffect();
            InitAllPanel();
        }

        private void EndpointConsole_Unloaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("EndpointConsole_Unloaded:{0} {1}", _devInfo.controllerDisplayName, _devInfo.jackType.ToString());
            UninitAllPanel();
        }

        /// <summary>
        /// Hands removal to the main window by calling ShowDevice with false and this endpoint's
        /// UID; the control does not detach itself.
        /// </summary>
        private void Button_DeviceRemove_Click(object sender, RoutedEventArgs e)
        {
            MW.ShowDevice(false, devInfo.audEndptUID);
        }

        private void Button_LEDControl_Click(object sender, RoutedEventArgs e)
        {
            LEDControl ledCtrl = new LEDControl(_devInfo);
            MW.OpenSubWindow(ledCtrl);
        }

        private void Button_JackSetting_Click(object sender, RoutedEventArgs e)
        {
            JackSetting jackSetting = new JackSetting(_devInfo);
            MW.OpenSubWindow(jackSetting);
        }

        /// <summary>
        /// For the main HID object it walks the categories the device reports and skips EMU, CMSS
        /// and any category without a case here. Each handled category writes only when the
        /// matching license is present. The speaker shifter on the 108D object is handled
        /// afterwards, separately.
        /// </summary>
        private void InitHIDEffect()
        {
            CmErr cmErr;

            if (devInfo.ZalreRelHIDObj != IntPtr.Zero)
            {
                byte[] supportEffect = DriverInstance.getInstance().GetSupportedList(devInfo.ZalreRelHIDObj);
                // An empty list means no category is written, but the 108D block below still runs.
                if (supportEffect.Length != 0)
                {
                    foreach (byte effectItem in supportEffect)
                    {
                        if (effectItem == (byte)CMHIDCategory.CMHID_EMU || effectItem == (byte)CMHIDCategory.CMHID_CMSS)
                            continue;
                        int value = 0;
                        switch (effectItem)
                        {
                            //Surround
                            case (byte)CMHIDCategory.CMHID_Surround:
                                // Inside the switch, continue moves on to the next category in the
                                // foreach, so an effect without a license is neither read nor
                                // written.
                                if (!_devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_XearSurroundHeadphone))
                                    continue;
                                XearSDK.GetProperty(_devInfo.audEndptUID, "Enable_CONLAB_HPSPK_LFX", out value, out cmErr);
                                // The cast keeps only the low byte of the property value, e.g. 1
                                // stays 1 while 256 would become 0.
                                DriverInstance.getInstance().SetHIDStatus(devInfo.ZalreRelHIDObj, "Enable_CONLAB_HPSPK_LFX", (byte)value);
                                break;

                            //AI Noise Reduction
                            case (byte)CMHIDCategory.CMHID_NR:
                                //X1
                                if (_devInfo.verboseName.Equals("6646X1") && _devInfo.dataFlow == CmDataFlow.CDF_Capture)
                                {
                                    // Only these two verboseName and data-flow pairs send noise
                                    // reduction. Any other combination reaches break without a
                                    // write.
                                    if (!_devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_AINoiseReduction))
                                        continue;
                                    XearSDK.GetProperty(_devInfo.audEndptUID, "AI_NR_Enable",
                                                        out value, out cmErr);
                                    DriverInstance.getInstance().SetHIDStatus(devInfo.ZalreRelHIDObj, "AI_NR_Enable",
                                                                              (byte)value);
                                }
                                //X1 Pro
                                else if (_devInfo.verboseName.Equals("CMA196") && _devInfo.dataFlow == CmDataFlow.CDF_Render)
                                {
                                    if(!_devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_AINoiseReduction))
                                        continue;
                                    XearSDK.GetProperty(_devInfo.audEndptUID, "AI_Playback_NR_Enable",
                                                        out value, out cmErr);
                                    DriverInstance.getInstance().SetHIDStatus(devInfo.ZalreRelHIDObj, "AI_Playback_NR_Enable",
                                                                              (byte)value);
                                }
                                break;

                            //Head Tracking
                            case (byte)CMHIDCategory.CMHID_HT:
                                if (!_devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_HeadTracking))
                                    continue;
                                XearSDK.GetProperty(_devInfo.audEndptUID, "HeadTracking_Enable", out value, out cmErr);
                                DriverInstance.getInstance().SetHIDStatus(devInfo.ZalreRelHIDObj, "HeadTracking_Enable", (byte)value);

                                break;
                        }
                    }
                }
            }

            //HID 108D
            if ((devInfo.ZalreRel108DHIDObj != IntPtr.Zero) &&
                _devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_SpeakerShifter))
            {
                //Speaker Shifter
                int value;
                // This runs whether or not the main HID object exists; it needs both a non-zero
                // 108D handle and the speaker shifter license.
                XearSDK.GetProperty(_devInfo.audEndptUID, "Enable_SS_LFX", out value, out cmErr);
                DriverInstance.getInstance().SetHIDStatus(devInfo.ZalreRel108DHIDObj, "Enable_SS_LFX",
                                                          (byte)value);
            }
        }

        /// <summary>
        /// Creates each panel with the part of the device data it needs, places it in its grid and
        /// connects volume to balance. It applies the gaming border last, so it must run after the
        /// constructor has set the visibility of Border_IsCMDevice.
        /// </summary>
        private void InitAllPanel()
        {
            //Panel:Battery
            _panelBattery = new PanelBattery(_devInfo.HeadTrackingHIDObj);
            // The battery panel receives the head tracking HID object, not the main HID object.
            Grid_PanelBattery.Children.Add(_panelBattery);

            //Panel:Jack Information
            _panelJackInformation = new PanelJackInformation(_devInfo);
            Grid_PanelJackInformation.Children.Add(_panelJackInformation);

            //Panel:Session
            _panelSession = new PanelSession(_devInfo.audEndptUID);
            Grid_PanelSession.Children.Add(_panelSession);

            //Panel:Volume
            _panelVolume = new PanelVolume(_devInfo.audEndptUID);
            Grid_PanelVolume.Children.Add(_panelVolume);

            //Panel:Peak Meter
            _panelPeakMeter = new PanelPeakMeter(_devInfo.dataFlow, _devInfo.channelCount <= 1,
                                                 _devInfo.audEndptUID);
            // The second argument is true when channelCount is 0 or 1, e.g. a one-channel endpoint
            // passes true.
            Grid_PanelPeakMeter.Children.Add(_panelPeakMeter);

            //Panel:Effect
            _panelEffect = new PanelEffect(_devInfo);
            _panelEffect.HorizontalAlignment = HorizontalAlignment.Right;
            Grid_PanelEffect.Children.Add(_panelEffect);

            //Panel:Balance
            _panelBalance = new PanelBalance(_devInfo.channelCount, _devInfo.audEndptUID);
            Grid_PanelBalance.Children.Add(_panelBalance);
            // When the volume panel raises VolMinimizeTriggered, the balance panel sets its slider
            // back to center. UninitAllPanel removes this handler through the same two fields.
            _panelVolume.VolMinimizeTriggered += _panelBalance.VolMinimizeTriggered;

            //Panel:Mute
            _panelMute = new PanelMute(_devInfo.dataFlow, _devInfo.audEndptUID);
            Grid_PanelMute.Children.Add(_panelMute);

            // With no LED object, the LED sub-window button is set to Hidden rather than
            // Collapsed, so the layout keeps its space.
            if (_devInfo.ZalreRelLEDObj == IntPtr.Zero)
            {
                Button_LEDControl.Visibility = Visibility.Hidden;
            }

            // Reads the visibility decided in the constructor; Hidden gives false, so the borders
            // of these four panels match the console's own border.
            bool showGamingBorder = Border_IsCMDevice.Visibility == Visibility.Visible;
            _panelSession.ShowGamingBorder(showGamingBorder);
            _panelEffect.ShowGamingBorder(showGamingBorder);
            _panelBalance.ShowGamingBorder(showGamingBorder);
            _panelVolume.ShowGamingBorder(showGamingBorder);
        }

        /// <summary>
        /// Only detaches the panels from their grids, and the fields keep their references. The
        /// handler removal reads _panelVolume and _panelBalance, so InitAllPanel must have run
        /// first.
        /// </summary>
        private void UninitAllPanel()
        {
            Grid_PanelBattery.Children.Clear();
            Grid_PanelJackInformation.Children.Clear();
            Grid_PanelSession.Children.Clear();
            Grid_PanelVolume.Children.Clear();
            Grid_PanelPeakMeter.Children.Clear();
            Grid_PanelEffect.Children.Clear();
            // Undoes the subscription made in InitAllPanel; without this, the discarded volume
            // panel would keep the discarded balance panel reachable through its event.
            _panelVolume.VolMinimizeTriggered -= _panelBalance.VolMinimizeTriggered;
            Grid_PanelBalance.Children.Clear();
            Grid_PanelMute.Children.Clear();
        }

        /// <summary>
        /// Each Refresh method uses the same pattern. It does nothing until InitAllPanel has
        /// created the panel. Otherwise it queues the update with InvokeAsync on this control's
        /// dispatcher and returns without waiting, so a caller on another thread never touches
        /// panel elements directly.
        /// </summary>
        public void RefreshPanelBattery(int percentage, int chargingState)
        {
            if (_panelBattery != null)
            {
                Dispatcher.InvokeAsync(new Action(() =>
                {
                    _panelBattery.UpdateUI(percentage, chargingState);
                }));
            }
        }

        public void RefreshPanelJackInformation()
        {
            if (_panelJackInformation != null)
            {
                Dispatcher.InvokeAsync(new Action(() =>
                {
                    _panelJackInformation.UpdateUI();
                }));
            }
        }

        public void RefreshPanelSession()
        {
            if (_panelSession != null)
            {
                Dispatcher.InvokeAsync(new Action(() =>
                {
                    _panelSession.UpdateUI();
                }));
            }
        }

        public void RefreshPanelVolume()
        {
            if (_panelVolume != null)
            {
                Dispatcher.InvokeAsync(new Action(() =>
                {
                    _panelVolume.UpdateUI();
                }));
            }
        }

        public void RefreshPanelMute()
        {
            if (_panelMute != null)
            {
                Dispatcher.InvokeAsync(new Action(() =>
                {
                    _panelMute.UpdateUI();
                }));
            }
        }

        public void RefreshPanelEffect(string propName)
        {
            if (_panelEffect != null)
            {
                Dispatcher.InvokeAsync(new Action(() =>
                {
                    _panelEffect.UpdateUI(propName);
                }));
            }
        }

        /// <summary>
        /// Only the effect panel is refreshed when the language changes.
        /// </summary>
        public void RefreshLang()
        {
            if (_panelEffect != null)
            {
                Dispatcher.InvokeAsync(new Action(() =>
                {
                    _panelEffect.RefreshLang();
                }));
            }
        }

        /// <summary>
        /// Shifting by the pointer's position inside the control minus grabOffsetX keeps the
        /// grabbed spot under the cursor: grabbed at X=40 and now at X=55, the console moves 15 to
        /// the right. The main window then receives the total shift from the press position, which
        /// is negative when dragging left.
        /// </summary>
        private void Grid_DragArea_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (isMouseDown)
            {
                Canvas.SetLeft(this, Canvas.GetLeft(this) + e.GetPosition(this).X - grabOffsetX);

                MW.OnEndpointConsoleOrderChanged(this, Canvas.GetLeft(this) - startPosition);
                Console.WriteLine(string.Format("MouseMove: {0}", Canvas.GetLeft(this) - startPosition));
            }
        }

        /// <summary>
        /// Presses over the LED button are ignored so that its click still works. Capturing the
        /// mouse keeps move and up events coming to this grid after the pointer leaves it, and a
        /// Z-index of 1 draws the dragged console above its neighbours.
        /// </summary>
        private void Grid_DragArea_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (Button_LEDControl.IsMouseOver) return;
            (sender as Grid).CaptureMouse();
            startPosition = Canvas.GetLeft(this);
            Console.WriteLine(string.Format("startPosition: X:{0}", startPosition));
            Panel.SetZIndex(this, 1);
            grabOffsetX = Convert.ToInt32(e.GetPosition(this).X);
            MW.OnEndpointConsoleMoved();
            // Set last, so the move handler acts only once the start position and grab offset have
            // been recorded.
            isMouseDown = true;
        }

        /// <summary>
        /// Ends the drag, puts the console back at Z-index 0 and passes the drop position to the
        /// main window through AlignConsole.
        /// </summary>
        private void Grid_DragArea_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            isMouseDown = false;
            (sender as Grid).ReleaseMouseCapture();
            Panel.SetZIndex(this, 0);
            MW.AlignConsole();
        }
    }
}

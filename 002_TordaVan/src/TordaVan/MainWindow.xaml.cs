/*
 * Hosts a horizontal strip of audio-endpoint consoles and routes native SDK and HID events onto
 * them. The constructor starts the audio SDK and the HID SDK, creates the window handle and the
 * callback delegates, and reads the command-line options. Window_Loaded then registers for events,
 * builds the device list, the consoles and the canvas. SDK callbacks arrive on foreign threads and
 * are marshalled to the UI thread through the Dispatcher, and bursts of device events are
 * collapsed by 500 ms one-shot timers before a full rebuild. Console order and visibility are
 * persisted through DriverInstance, and drag reordering swaps orderInCanvas values. Window_Closing
 * unregisters everything in reverse order and shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TordaVan.Keyboard;
using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using TordaVan.UserControls.EndpointControl;
using TordaVan.ControlWindow;
using TordaVan.ControlWindow.Content;
using TordaVan.Helpers;
using TordaVan.UserControls;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace TordaVan
{
    using static XearSDK;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stays null until Window_Loaded creates it; Window_Closing disposes it with ?. so that a
        /// close before Loaded does not throw.
        /// </summary>
        SystemTray _systemTray;
        /// <summary>
        /// Set by the "-s" argument in LaunchArguments; when true, Window_Loaded builds the whole
        /// UI and then hides the window, leaving only the tray icon.
        /// </summary>
        bool isSilent = false;
        /// <summary>
        /// Created only when LoadHotKey returns true, which is why Window_Closing checks it for
        /// null before unregistering.
        /// </summary>
        private RegisterHotKeyHelper registerHotKeyHelper;

        /// <summary>
        /// AutoSize picks one of these three widths. Up to two visible consoles gives 730, exactly
        /// three gives 1042, and four or more gives 1366. The guide control or AutoSize(false) also
        /// forces 1366.
        /// </summary>
        private const int FullSize = 1366;
        private const int TripleSize = 1042;
        private const int DualSize = 730;
        /// <summary>
        /// Created by EnsureHandle in the constructor, before the window is shown. It is passed as
        /// userData to the HID callback and to the hotkey helper, and EventCallbackDispatcher maps
        /// it back to this window.
        /// </summary>
        private IntPtr hWnd = IntPtr.Zero;

        /// <summary>
        /// Handler signatures for the six SDK event kinds; EventCallbackDispatcher unpacks the
        /// native payload into these arguments.
        /// </summary>
        public delegate void FuncPtrAudioSession(Guid audEndptUID);
        public delegate void FuncPtrDefaultDevice(Guid audEndptUID);
        public delegate void FuncPtrDefaultFormat(Guid audEndptUID);
        public delegate void FuncPtrDeviceState(Guid audEndptUID, CmDeviceState state);
        public delegate void FuncPtrDeviceVolume(Guid audEndptUID);
        public delegate void FuncPtrEffectValue(Guid audEndptUID, String prop);
        /// <summary>
        /// Each slot holds at most one handler, because each Register method replaces the slot
        /// instead of combining into it. A null slot makes the dispatched ?.Invoke skip the event.
        /// </summary>
        private MainWindow.FuncPtrDeviceState FnPtrDevState;
        private MainWindow.FuncPtrDefaultDevice FnPtrDefaultDev;
        private MainWindow.FuncPtrDefaultFormat FnPtrDefaultFmt;
        private MainWindow.FuncPtrDeviceVolume FnPtrDevVol;
        private MainWindow.FuncPtrEffectValue FnPtrEffectVal;
        private MainWindow.FuncPtrAudioSession FnPtrAudSes;

        /* Init CMCallBack Function Delegates */
        private readonly CmFuncPtrCallback EventCallbackFuncPtr;
        /// <summary>
        /// Kept in a readonly field so the delegate handed to native code stays reachable for the
        /// window's lifetime. Otherwise the garbage collector could reclaim it while the SDK still
        /// calls it.
        /// </summary>
        private readonly HIDSDK.fp_NotifyEventHIDData HIDEventCallbackFuncPtr;

        /// <summary>
        /// Both timers are created lazily by their debouncer, restarted on each new event and set
        /// back to null when they fire. A burst of events therefore yields a single refresh.
        /// </summary>
        private Timer deviceChangedDebouncer;
        private Timer defaultDeviceDebouncer;

        /// <summary>
        /// HIDEventCallback compares buffer[0] with the report IDs. Inside an htReportID report,
        /// buffer[1] holds the command, battery or coordinate sub-ID defined below.
        /// </summary>
        const byte reportID_VelvoniaHID = 0xED;  // 237
        const byte reportID_XSH = 0x02;  // 2
        const byte htReportID = 0x55;   // 85
        const byte htCommandID = 0x6F;      // 111
        const byte htBatteryID = 0x65;  // 101
        const byte htCoordinateQ4 = 0x87;   // 135
        const byte htCoordinateRAW = 0x88;  // 136

        /// <summary>
        /// Previous button bit, used to detect a press edge. It starts as None, so the very first
        /// pressed report counts as a fresh press.
        /// </summary>
        private ButtonState _lastState = ButtonState.None;
        /// <summary>
        /// OnEffectValueChanged drops changes to these property names before logging or refreshing
        /// anything. The match is exact, using CompareTo == 0.
        /// </summary>
        List<string> IgnorePropertyList = new List<string>
        {
            // Except Headtracking coordinate:
            "HeadTracking_OrientationYaw",
            "HeadTracking_OrientationPitch",
            "HeadTracking_OrientationRoll",

            // Excepet Speaker Setup Properties:
            "SS_LF_ANGLE",
            "SS_RF_ANGLE",
            "SS_LS_ANGLE",
            "SS_RS_ANGLE",
            "SS_LB_ANGLE",
            "SS_RB_ANGLE",
            "SS_C_ANGLE",
            "SS_LFE_ANGLE",

            "SS_LF_DIST",
            "SS_RF_DIST",
            "SS_LS_DIST",
            "SS_RS_DIST",
            "SS_LB_DIST",
            "SS_RB_DIST",
            "SS_C_DIST",
            "SS_LFE_DIST",
        };

        /// <summary>
        /// Holds a console for every device, shown or hidden, while the canvas holds only the
        /// visible ones. Rebuild and RefreshCanvas replace the list with a sorted copy rather than
        /// sorting it in place.
        /// </summary>
        List<EndpointConsole> epConsoleList = new List<EndpointConsole>();
        /// <summary>
        /// Taken while the list is rebuilt and while the canvas is laid out from it.
        /// </summary>
        private readonly object consoleListLock = new object();
        // The GAP between Endpoint Control
        public readonly int ControlGap = 320;

        /// <summary>
        /// Non-null only while OpenSubWindow's ShowDialog call is running, so a non-null value
        /// means a modal sub-window is open.
        /// </summary>
        private SubWindow subWindow;
        
        /// <summary>
        /// Single-target hooks fired by the two RefreshSubWindow overloads; when no hook is
        /// registered, a refresh request does nothing.
        /// </summary>
        public delegate void FuncPtrRefresh();
        public delegate void FuncPtrRefreshEffect(string prop);
        private FuncPtrRefresh FnPtrRefresh;
        private FuncPtrRefreshEffect FnPtrRefreshEffect;

        private enum ButtonState
        {
            None = 0,       // 無狀態（未偵測到）
            Pressed = 1,    // 按下
            Released = 2    // 釋放
        }

        /// <summary>
        /// The order matters: the audio SDK and then the HID SDK must initialize before the handle
        /// and the delegates exist. If either step fails, the error is shown, Close is requested
        /// and the remaining steps, including creating the callback delegates, are skipped.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // Takes the title from the entry assembly's AssemblyTitleAttribute; if the attribute
            // is absent, FirstOrDefault gives null and the title becomes null.
            this.Title = Assembly.GetEntryAssembly()
        .GetCustomAttributes(typeof(AssemblyTitleAttribute), false)
        .OfType<AssemblyTitleAttribute>()
        .FirstOrDefault()?.Title;

            DriverInstance.getInstance();
            // On failure, the error is shown, Close is requested and construction stops there.
            if (Initialize(out CmErr errorCode) == false)
            {
                MessageBox.Show("SDK Initial fail!", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                Close();
                return;
            }

            if(DriverInstance.getInstance().HIDSDKInit() == false)
            {
                MessageBox.Show("HIDSDK Initial fail!", "Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                Close();
                return;
            }
            
            
            Window mainWindow = GetWindow(this);
            // EnsureHandle creates the HWND without showing the window, so the handle is valid for
            // the hotkey and the HID registration in Window_Loaded, even in silent mode.
            hWnd = new WindowInteropHelper(mainWindow).EnsureHandle();
            EventCallbackFuncPtr = new CmFuncPtrCallback(EventCallbackDispatcher);
            HIDEventCallbackFuncPtr = new HIDSDK.fp_NotifyEventHIDData(HIDEventCallback);
            // Runs last so that isSilent and the log level are set before Window_Loaded reads
            // them.
            LaunchArguments();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LogHelper.Trace("Begin", nameof(Window_Loaded));
            DriverInstance.getInstance().ActivateGUIDLicense();

            //- Registration for MS callback event
            SetEventSettings(CreateEventSettings(true), out CmErr errorCode);
            // Events raised after SetEventSettings but before this call are still handled. The
            // dispatcher queues them with InvokeAsync onto this same UI thread, and they run only
            // after Window_Loaded returns, when the slots are filled.
            RegisterCallbackFunction();

            _systemTray = new SystemTray();
            // Undoes both minimizing and Btn_Close's Hide: the window is restored to Normal, shown
            // and brought to the front.
            _systemTray.ResumeWindowRequested += () =>
            {
                WindowState = WindowState.Normal;
                Show();
                Activate();
            };
            // This is the path that really ends the program: Close runs Window_Closing, which
            // shuts the application down.
            _systemTray.CloseWindowRequested += () =>
            {
                Close();
            };

            if(DriverInstance.getInstance().LoadHotKey())
            {
                //Register RegisterHotKey Helper
                registerHotKeyHelper = new RegisterHotKeyHelper();
                registerHotKeyHelper.RegisterHotKey(hWnd);
            }

            // Steps run in dependency order. The device list must be rebuilt before consoles are
            // built from GetDeviceList, and the consoles must exist before the canvas can place
            // them. The guide comes last because its AutoSize overrides the width the canvas just
            // set.
            DriverInstance.getInstance().RebuildAllDeviceList();
            InitHIDDevice();
            RebuildEndpointConsoleList();
            RefreshCanvas();
            InitGuideControl();
            if (isSilent)
            {
                Hide();
            }
            LogHelper.Trace("End", nameof(Window_Loaded));
        }

        /// <summary>
        /// Tears down in reverse order: the hotkey first, then the SDK event settings (null
        /// callback and zero handle), then the HID removal/arrival callback. The SDKs are
        /// uninitialized only after that, and the final Shutdown ends the process even if other
        /// windows are open.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Console.WriteLine("MainWindow: Window_Closing()");
            if (registerHotKeyHelper != null)
            {
                registerHotKeyHelper.UnregisterHotKey(hWnd);
            }

            SetEventSettings(CreateEventSettings(false), out CmErr errorCode);

            DriverInstance.getInstance().SetHIDEventCallbackValue(new HIDSDK.CmValueEventCallbackHIDRemovalArrival()
            {
                callback = null,
                userData = IntPtr.Zero,
            });

            Deinitialize(out errorCode);
            DriverInstance.getInstance().HIDSDKUninit();

            _systemTray?.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// GetCommandLineArgs includes the executable path as its first element; it matches neither
        /// option and is ignored. For "-log:X", the text after the colon is parsed
        /// case-insensitively by Enum.TryParse. A name that is not a LogLevel member only logs a
        /// warning and keeps the current level.
        /// </summary>
        private void LaunchArguments()
        {
            var args = Environment.GetCommandLineArgs();

            foreach (var arg in args)
            {
                if (arg.Equals("-s", StringComparison.OrdinalIgnoreCase))
                {
                    isSilent = true;
                }
                else if (arg.StartsWith("-log:", StringComparison.OrdinalIgnoreCase))
                {
                    string levelValue = arg.Substring("-log:".Length);

                    if (Enum.TryParse(levelValue, true, out LogHelper.LogLevel level))
                    {
                        LogHelper.CurrentLevel = level;
                        LogHelper.Info("Log level set to " + level.ToString());
                    }
                    else
                    {
                        LogHelper.Warning("Invalid log level specified: " + levelValue);
                    }
                }
            }
        }

        /// <summary>
        /// Called again after every device rebuild so the HID callback is registered for the
        /// current devices. hWnd goes in as userData because HIDEventCallback ignores calls whose
        /// userData is zero.
        /// </summary>
        private void InitHIDDevice()
        {
            DriverInstance.getInstance().RegisterHIDCallBack(new HIDSDK.CmValueEventCallbackHIDData()
            {
                callback = HIDEventCallbackFuncPtr,
                userData = hWnd
            });
        }

        /// <summary>
        /// The guide is skipped when the config flag equals 1 or when a saved setting disables it.
        /// When the guide asks to be removed, it is dropped from the panel and AutoSize recomputes
        /// the width from the consoles.
        /// </summary>
        private void InitGuideControl()
        {
            if (DriverInstance.getInstance().configManager.jsonAppConfig.DisableMainGuide == 1)
            {
                return;
            }

            if (!DriverInstance.getInstance().LoadIsDisableMainGuide())
            {
                MainGuideControl mainGuideControl = new MainGuideControl();
                mainGuideControl.RequestRemoval += (s, e) =>
                {
                    Panel_GuideControl.Children.Remove((MainGuideControl)s);
                    AutoSize();
                };
                Panel_GuideControl.Children.Add(mainGuideControl);
                AutoSize();
            }
        }

        /*
         *  Auto-Adjust MainWindow Width
         */
        public void AutoSize(bool enable=true)
        {
            // With enable false the window is forced to full width. Dispatcher.Invoke is used so
            // that callers on worker threads still change the width on the UI thread.
            if(!enable)
            {
                Dispatcher.Invoke(new Action(() =>
                {
                    Width = FullSize;
                    Rect_Background.Width = FullSize;
                }));
                return;
            }

            // A guide in the panel needs the full width, whatever the number of consoles.
            foreach (var child in Panel_GuideControl.Children)
            {
                if (child is MainGuideControl)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Width = FullSize;
                        Rect_Background.Width = FullSize;
                    }));
                    return;
                }
            }

            // Counts isShow flags in epConsoleList; after RefreshCanvas these are exactly the
            // consoles on the canvas. For example, three visible consoles select TripleSize, 1042.
            int countShown = 0;
            foreach (var child in epConsoleList)
            {
                if (child.isShow)
                {
                    countShown++;
                }
            }

            Dispatcher.Invoke(new Action(() =>
            {
                if(countShown  <= 2)
                {
                    Width = DualSize;
                    Rect_Background.Width = DualSize;
                }
                else if(countShown == 3)
                {
                    Width = TripleSize;
                    Rect_Background.Width = TripleSize;
                }
                else
                {
                    Width = FullSize;
                    Rect_Background.Width = FullSize;
                }
            }));
        }

        public void UnregisterEventDeviceState() { FnPtrDevState = null; }
        /// <summary>
        /// Each Register method wraps the handler in a new delegate and overwrites any previous
        /// one; Unregister sets the slot to null.
        /// </summary>
        public void RegisterEventDeviceState(FuncPtrDeviceState fnPtr)
        { FnPtrDevState = new FuncPtrDeviceState(fnPtr); }

        public void UnregisterEventDefaultDevice() { FnPtrDefaultDev = null; }
        public void RegisterEventDefaultDevice(FuncPtrDefaultDevice fnPtr)
        { FnPtrDefaultDev = new FuncPtrDefaultDevice(fnPtr); }

        public void UnregisterEventDefaultFormat() { FnPtrDefaultFmt = null; }
        public void RegisterEventDefaultFormat(FuncPtrDefaultFormat fnPtr)
        { FnPtrDefaultFmt = new FuncPtrDefaultFormat(fnPtr); }

        public void UnregisterEventDeviceVolume() { FnPtrDevVol = null; }
        public void RegisterEventDeviceVolume(FuncPtrDeviceVolume fnPtr)
        { FnPtrDevVol = new FuncPtrDeviceVolume(fnPtr); }

        public void UnregisterEventEffectValue() { FnPtrEffectVal = null; }
        public void RegisterEventEffectValue(FuncPtrEffectValue fnPtr)
        { FnPtrEffectVal = new FuncPtrEffectValue(fnPtr); }

        public void UnregisterEventAudioSession() { FnPtrAudSes = null; }
        public void RegisterEventAudioSession(FuncPtrAudioSession fnPtr)
        { FnPtrAudSes = new FuncPtrAudioSession(fnPtr); }

        /// <summary>
        /// With doReg true, the SDK gets the dispatcher delegate and this window's handle. With
        /// false it gets a null callback and a zero handle, which Window_Closing uses to stop
        /// events.
        /// </summary>
        private EventSettings CreateEventSettings(bool doReg)
        {
            return new EventSettings
            {
                Callback = doReg ? EventCallbackFuncPtr : null,
                UserData = doReg ? new WindowInteropHelper(GetWindow(this)).EnsureHandle() : IntPtr.Zero
            };
        }

        private void RegisterCallbackFunction()
        {
            RegisterEventDeviceState(OnDeviceStateChanged);
            RegisterEventDefaultDevice(OnDefaultDeviceChanged);
            RegisterEventDefaultFormat(OnDefaultFormatChanged);
            RegisterEventDeviceVolume(OnDeviceVolumeChanged);
            RegisterEventEffectValue(OnEffectValueChanged);
            RegisterEventAudioSession(OnAudioSessionChanged);
        }

        /// <summary>
        /// Runs on the SDK's thread. It finds the window from the usrDat handle through HwndSource
        /// and converts the native array with ToCSWrappedArray; if that conversion fails, the event
        /// is dropped. InvokeAsync queues the handler on the UI thread without blocking the SDK.
        /// </summary>
        private void EventCallbackDispatcher(CmCallbackType cbType, Guid audEndptUID,
                CmDataType datType, Int32 arrLen, IntPtr arrDat, IntPtr usrDat)
        {
            if (usrDat != IntPtr.Zero)
            {
                var hwndSrc = HwndSource.FromHwnd(usrDat);

                if (hwndSrc?.RootVisual is MainWindow pUI && ToCSWrappedArray(datType, arrLen, arrDat, out dynamic csArrDat))
                {
                    Console.WriteLine("EventCallbackDispatcher(): {0}", cbType.ToString());
                    switch (cbType)
                    {
                        case CmCallbackType.CCT_DeviceState:
                            // The device-state payload is read as an int array, and its first
                            // element is cast to CmDeviceState.
                            pUI.Dispatcher.InvokeAsync(() => FnPtrDevState?.Invoke(audEndptUID, (CmDeviceState)((int[])csArrDat)[0]));
                            break;
                        case CmCallbackType.CCT_DefaultDevice:
                            pUI.Dispatcher.InvokeAsync(() => FnPtrDefaultDev?.Invoke(audEndptUID));
                            break;
                        case CmCallbackType.CCT_DefaultFormat:
                            pUI.Dispatcher.InvokeAsync(() => FnPtrDefaultFmt?.Invoke(audEndptUID));
                            break;
                        case CmCallbackType.CCT_DeviceVolume:
                            pUI.Dispatcher.InvokeAsync(() => FnPtrDevVol?.Invoke(audEndptUID));
                            break;
                        case CmCallbackType.CCT_EffectValue:
                            // The effect payload is read as a string array, and its first element
                            // is the changed property name.
                            pUI.Dispatcher.InvokeAsync(() => FnPtrEffectVal?.Invoke(audEndptUID, ((string[])csArrDat)[0]));
                            break;
                        case CmCallbackType.CCT_AudioSession:
                            pUI.Dispatcher.InvokeAsync(() => FnPtrAudSes?.Invoke(audEndptUID));
                            break;
                    }
                }
            }
        }

        // 傳遞過來的線程：會在不同的線程中運行，不能直接訪問 UI 元素，所以我們需要異步更新 UI
        private async void OnDeviceStateChanged(Guid audEndptUID, CmDeviceState state)
        {
            // These handlers run on the UI thread; the refresh work is moved to Task.Run, and the
            // refresh methods dispatch back for their UI access. Here, any sub-window that asks to
            // close is closed synchronously before the debounced rebuild is scheduled.
            Console.WriteLine("[OnDeviceStateChanged] audEndptUID: {0}, state: {1}", audEndptUID.ToString(), state.ToString());
            // Close subWindow first
            CloseSubWindowOnDeviceChange();
            // Delay Refrash for Default Device
            await Task.Run(() => DeviceChangedDebouncer());
        }

        private async void OnDefaultDeviceChanged(Guid audEndptUID)
        {
            // Uses its own debouncer, separate from device-state changes, so a default-device
            // change refreshes only icons and the sub-window, not the whole device list.
            Console.WriteLine("[OnDefaultDeviceChanged] audEndptUID: {0}", audEndptUID.ToString());
            // Delay Refrash for SubWindow & Default Device
            await Task.Run(() => DefaultDeviceDebouncer());
        }

        private async void OnDefaultFormatChanged(Guid audEndptUID)
        {
            // Not debounced: a format change refreshes the sub-window at once.
            Console.WriteLine("[OnDefaultFormatChanged] audEndptUID: {0}", audEndptUID.ToString());
            // Refresh now for SubWindow
            await Task.Run(() => RefreshSubWindow());
        }

        private async void OnDeviceVolumeChanged(Guid audEndptUID)
        {
            Console.WriteLine("[OnDeviceVolumeChanged] audEndptUID: {0}", audEndptUID.ToString());
            // Only the matching console's mute and volume panels are refreshed.
            await Task.Run(() => RefreshEndpointControl(audEndptUID, CmCallbackType.CCT_DeviceVolume));
        }

        private async void OnEffectValueChanged(Guid audEndptUID, string prop)
        {
            // Ignored names stop here, before any logging or refresh.
            foreach (var child in IgnorePropertyList)
            {
                if (prop.CompareTo(child) == 0)
                {
                    return;
                }
            }
            Console.WriteLine("[OnEffectValueChanged] audEndptUID: {0}, prop: {1}", audEndptUID.ToString(), prop);
            await Task.Run(() =>
            {
                // Refreshes the matching console's effect panel and forwards the property name to
                // the sub-window's effect hook.
                RefreshEndpointControl(audEndptUID, prop);
                RefreshSubWindow(prop);
            });
        }

        private async void OnAudioSessionChanged(Guid audEndptUID)
        {
            Console.WriteLine("[OnAudioSessionChanged] audEndptUID: {0}", audEndptUID.ToString());
            // Only the matching console's session panel is refreshed.
            await Task.Run(() => RefreshEndpointControl(audEndptUID, CmCallbackType.CCT_AudioSession));
        }

        /// <summary>
        /// Reached only through the default-device debouncer. It queues a sub-window refresh and
        /// then, on the UI thread, refreshes the jack panel of every console on the canvas, which
        /// means only the visible ones.
        /// </summary>
        private void RefreshDefaultDeviceIcon()
        {
            Console.WriteLine("Refresh Default Device Icon");
            RefreshSubWindow();
            // if DeviceChanged, we should refresh all EpConsole
            Dispatcher.Invoke(new Action(() =>
            {
                var controls = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();
                foreach (var child in controls)
                {
                    child.RefreshPanelJackInformation();
                }
            }));
        }

        /// <summary>
        /// Does nothing when the canvas is empty or when eventID is neither DeviceVolume nor
        /// SessionVolume, including the CCT_Unknown default. The console lookup searches all
        /// consoles, hidden ones too, and ?. skips endpoints with no console.
        /// </summary>
        private void RefreshEndpointControl(Guid audEndptUID, CmCallbackType eventID = CmCallbackType.CCT_Unknown)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                var controls = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();
                if (controls.Count == 0)
                {
                    return;
                }
                if (eventID == CmCallbackType.CCT_DeviceVolume)
                {
                    var region = GetEndpointConsole(audEndptUID);

                    region?.RefreshPanelMute();
                    region?.RefreshPanelVolume();
                }
                else if (eventID == CmCallbackType.CCT_AudioSession)
                {
                    var region = GetEndpointConsole(audEndptUID);

                    region?.RefreshPanelSession();
                }
            }));
        }

        /// <summary>
        /// Unlike the other overload, this one does not go through the Dispatcher; it runs on the
        /// caller's thread, which is the Task.Run worker in OnEffectValueChanged.
        /// </summary>
        private void RefreshEndpointControl(Guid audEndptUID, string propName)
        {
            var region = GetEndpointConsole(audEndptUID);
            region?.RefreshPanelEffect(propName);
        }

        /// <summary>
        /// Runs on the timer's thread-pool thread and blocks it for 100 ms. Then, on the UI thread,
        /// it rebuilds the device list, re-registers the HID callback, creates new console objects,
        /// lays out the canvas and refreshes the sub-window.
        /// </summary>
        private void AudioEndpointRemovalArrivalCallback()
        {
            Task.Delay(100).Wait();
            Dispatcher.Invoke(new Action(() =>
            {
                DriverInstance.getInstance().RebuildAllDeviceList();
                InitHIDDevice();
                RebuildEndpointConsoleList();
                RefreshCanvas();
                RefreshSubWindow();
            }));
        }

        /// <summary>
        /// Synchronized locks on this instance, the same lock RefreshDevice takes, so an event
        /// cannot run between the timer firing and the field being cleared. For example, events at
        /// 0, 200 and 400 ms each restart the one-shot timer, and it fires once, at about 900 ms.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void DeviceChangedDebouncer()
        {
            // Delay for Device Removal/Arrival
            if (deviceChangedDebouncer == null)
            {
                deviceChangedDebouncer = new Timer(500);
                deviceChangedDebouncer.Elapsed += (s, e) => RefreshDevice();
                deviceChangedDebouncer.AutoReset = false;
            }

            // 若已經在等待中，則重新計時
            deviceChangedDebouncer.Stop();
            deviceChangedDebouncer.Start();
        }

        /// <summary>
        /// The timer's Elapsed handler. It stops and nulls the field so that the next device event
        /// builds a fresh timer, then performs the full rebuild.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void RefreshDevice()
        {
            deviceChangedDebouncer?.Stop();
            deviceChangedDebouncer = null;
            AudioEndpointRemovalArrivalCallback();
        }

        /// <summary>
        /// Same pattern as DeviceChangedDebouncer, but with its own timer, so a default-device
        /// refresh and a device rebuild can be pending at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void DefaultDeviceDebouncer()
        {
            // Delay for OnDefaultDeviceChanged
            if (defaultDeviceDebouncer == null)
            {
                defaultDeviceDebouncer = new Timer(500);
                defaultDeviceDebouncer.Elapsed += (s, e) => RefreshDefaultDevice();
                defaultDeviceDebouncer.AutoReset = false;
            }

            // 若已經在等待中，則重新計時
            defaultDeviceDebouncer.Stop();
            defaultDeviceDebouncer.Start();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        void RefreshDefaultDevice()
        {
            defaultDeviceDebouncer?.Stop();
            defaultDeviceDebouncer = null;
            RefreshDefaultDeviceIcon();
        }

        /// <summary>
        /// Runs on the HID SDK's thread. It copies dataSize bytes from the native pointer into a
        /// managed buffer and logs them as hex. It then branches on buffer[0], the report ID, and
        /// for htReportID reports also on buffer[1].
        /// </summary>
        private void HIDEventCallback(IntPtr sdkObj, IntPtr hidEndpointObj, HIDSDK.CmHIDEventID eventID,
                IntPtr data, int dataSize, IntPtr userData)
        {
            if (userData == IntPtr.Zero)
            {
                return;
            }

            byte[] buffer = new byte[dataSize];
            Marshal.Copy(data, buffer, 0, dataSize);

            StringBuilder dump = new StringBuilder();
            dump.Append(string.Format("[DeviceToHostCallback] sdkObj: {0}, hidEndpointObj: {1}, data: ", sdkObj, hidEndpointObj));
            for (int i = 0; i < buffer.Length; i++)
            {
                dump.Append(buffer[i].ToString("X2"));
                dump.Append(" ");
            }
            Console.WriteLine(dump.ToString());

            if (buffer[0] == htReportID)
            {
                if (buffer[1] == htCommandID)
                {
                    Console.WriteLine(string.Format("Received HID response: 0x{0:X2}", buffer[2]));
                    // Every command report passes its third byte to UpdateDeviceStatus. The
                    // specific three-byte pattern checked below also resets head tracking.
                    DriverInstance.getInstance().UpdateDeviceStatus(buffer[2]);
                    if (buffer[2] == 0xC9 && buffer[3] == 0xFF && buffer[4] == 0xFF)
                    {
                        Console.WriteLine("Received Recenter button command");
                        DriverInstance.getInstance().HeadTrackingReset();
                    }
                }
                else if (buffer[1] == htCoordinateQ4 || buffer[1] == htCoordinateRAW)
                {
                    // Coordinate reports only stamp the time of the last HID data, in
                    // Environment.TickCount milliseconds.
                    DriverInstance.getInstance().lastHIDTime = Environment.TickCount;
                }
                else if (buffer[1] == htBatteryID)
                {
                    LogHelper.Debug(string.Format("hidObj {0} Received Data: {1:X2} {2:X2} {3:X2} {4:X2}",
                        hidEndpointObj, buffer[0], buffer[1], buffer[2], buffer[3]));
                    DriverInstance.getInstance().UpdateDeviceStatus();
                    // Battery report layout: buffer[2] is passed as the percentage and buffer[3]
                    // as the charging value.
                    UpdateBatteryInfo(hidEndpointObj, buffer[2], buffer[3]);
                }
            }
            else if (buffer[0] == reportID_VelvoniaHID)
            {
                // For this report ID, the byte after the report ID is forwarded with the endpoint
                // handle.
                DriverInstance.getInstance().OnHID_PropertyChanged(hidEndpointObj, buffer[1]);
            }

            // Any 5-byte report, whatever its report ID, also goes through this check, which looks
            // at bit 0 of buffer[2]. Only a change from released or none to pressed triggers. For
            // example, three reports with buttonByte 0x00, 0x01 and 0x03 trigger only on the
            // second one.
            if (dataSize == 5)
            {
                byte buttonByte = buffer[2];
                ButtonState currentState = (buttonByte & 0x01) == 0x01 ? ButtonState.Pressed : ButtonState.Released;

                if (_lastState == ButtonState.Released || _lastState == ButtonState.None)
                {
                    if (currentState == ButtonState.Pressed)
                    {
                        LogHelper.Debug("Button pressed, Triggered 7.1 VSS");
                        DriverInstance.getInstance().OnHID_PropertyChanged(hidEndpointObj);
                    }
                }
                _lastState = currentState;
            }
        }

        public void RegisterEventRefresh(FuncPtrRefresh fnPtr)
        { FnPtrRefresh = new FuncPtrRefresh(fnPtr); }

        public void UnregisterEventRefresh() { FnPtrRefresh = null; }

        public void RegisterEventRefreshEffect(FuncPtrRefreshEffect fnPtr)
        { FnPtrRefreshEffect = new FuncPtrRefreshEffect(fnPtr); }

        public void UnregisterEventRefreshEffect() { FnPtrRefreshEffect = null; }

        /// <summary>
        /// The sub-window is centred on Application.Current.MainWindow; for example, a 730-wide
        /// main window and a 400-wide sub-window give centerX = 165. ShowDialog blocks until it
        /// closes, then subWindow is reset to null and focus returns here.
        /// </summary>
        public void OpenSubWindow(UserControl userControl)
        {
            subWindow = new SubWindow(userControl);

            double centerX = (System.Windows.Application.Current.MainWindow.Width - subWindow.Width) / 2;
            double centerY = (System.Windows.Application.Current.MainWindow.Height - subWindow.Height) / 2;
            subWindow.Left = System.Windows.Application.Current.MainWindow.Left + centerX;
            subWindow.Top = System.Windows.Application.Current.MainWindow.Top + centerY;

            subWindow.Owner = this;
            subWindow.ShowDialog();
            subWindow = null;
            this.Activate();
            this.Focus();
        }

        private void RefreshSubWindow()
        {
            // Queues the registered hook and returns immediately, so it can be called from any
            // thread.
            Dispatcher.InvokeAsync(() => FnPtrRefresh?.Invoke());
        }

        private void RefreshSubWindow(String prop)
        {
            Dispatcher.InvokeAsync(() => FnPtrRefreshEffect?.Invoke(prop));
        }

        // To prevent BIG CHANGE between each devboard behavior, wee have decided to implement 
        // this method to automatically close SubWindow when an endpoint change occurs.
        private void CloseSubWindowOnDeviceChange()
        {
            // The sub-window itself decides, through IsNeedToClosed, whether it closes. Invoke
            // makes a caller on another thread wait until the check is done.
            Dispatcher.Invoke(() =>
            {
                if (subWindow != null && subWindow.IsNeedToClosed())
                {
                    subWindow.Close();
                }
            });
        }

        public void RefreshLang()
        {
            // Updates only the consoles currently on the canvas, plus the open sub-window, if any.
            Dispatcher.Invoke(new Action(() =>
            {
                var controls = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();
                foreach (var child in controls)
                {
                    child.RefreshLang();
                }
                if (subWindow != null)
                {
                    subWindow.RefreshLang();
                }
            }));
        }

        private async void UpdateBatteryInfo(IntPtr hidObj, int percentage, int charging)
        {
            // Hops to a worker and back onto the UI thread. A console matches only if its
            // head-tracking handle equals the reporting handle and is non-zero, so consoles
            // without head tracking are never updated.
            await Task.Run(() => Dispatcher.Invoke(new Action(() =>
            {
                var controls = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();

                foreach (var child in controls)
                {
                    if (child.devInfo.HeadTrackingHIDObj == hidObj && child.devInfo.HeadTrackingHIDObj != IntPtr.Zero)
                    {
                        child.RefreshPanelBattery(percentage, charging);
                    }
                }
            })));
        }

        /// <summary>
        /// Without a saved order, the device index becomes the order. A device is shown if it has
        /// more than one license category, or if another device with the same usbDeviceInstanceID
        /// has. For example, A (usb U, 2 categories) and B (usb U, 1) are both shown, while C (usb
        /// V, 1) is hidden. Both the show flags and the order are saved.
        /// </summary>
        void RebuildEndpointConsoleList()
        {
            epConsoleList.Clear();
            lock (consoleListLock)
            {
                var deviceList = DriverInstance.getInstance().GetDeviceList();
                var loadedOrderList = DriverInstance.getInstance().LoadAllOrder();
                  
                if (loadedOrderList.Count == 0)
                {
                    Console.WriteLine("There have no order list. Build new one.");
                    for (int i = 0; i < deviceList.Count(); i++)
                    {
                        EndpointConsole console = new EndpointConsole(deviceList[i]);
                        console.orderInCanvas = i;

                        if (deviceList[i].licenseCategoryList.Count > 1)
                        {
                            console.isShow = true;
                        }
                        else
                        {
                            // Since RingView only produce one license by all endpoints,
                            // we should also show xxx_1
                            string usbDevID = deviceList[i].usbDeviceInstanceID;
                            for (int j = 0; j < deviceList.Count(); j++)
                            {
                                if(j == i)
                                {
                                    continue;
                                }
                                else if(deviceList[j].usbDeviceInstanceID.Equals(usbDevID) &&
                                    deviceList[j].licenseCategoryList.Count > 1)
                                {
                                    console.isShow = true;
                                    break;
                                }
                            }
                        }
                        
                        DriverInstance.getInstance().SaveEndpointShow(deviceList[i].instanceID,
                            console.isShow);

                        epConsoleList.Add(console);
                        loadedOrderList.Add(deviceList[i].instanceID);
                    }
                    DriverInstance.getInstance().SaveAllOrder(loadedOrderList);
                }
                else
                {
                    Console.WriteLine("Order list exist.");
                    for (int i = 0; i < deviceList.Count; i++)
                    {
                        EndpointConsole console = new EndpointConsole(deviceList[i]);
                        if (!loadedOrderList.Contains(deviceList[i].instanceID))
                        {
                            console.orderInCanvas = loadedOrderList.Count;
                            loadedOrderList.Add(deviceList[i].instanceID);
                        }
                        else
                        {
                            console.orderInCanvas = loadedOrderList.FindIndex(
                                x => x.Equals(deviceList[i].instanceID));
                        }

                        int showValue = DriverInstance.getInstance().LoadEndpointShow(deviceList[i].instanceID);
                        // -1 means no saved show value. A new device is then shown only if it has
                        // more than one license category; the sibling rule of the first path is
                        // not applied. A saved 0 means hidden; any other value means shown.
                        if (showValue == -1)
                        {
                            // it's a new device, depenced on devboard
                            if (deviceList[i].licenseCategoryList.Count > 1)
                            {
                                console.isShow = true;
                            }
                            else
                            {
                                console.isShow = false;
                            }
                            DriverInstance.getInstance().SaveEndpointShow(console.devInfo.instanceID,
                            console.isShow);
                        }
                        else if (showValue == 0)
                        {
                            console.isShow = false;
                        }
                        else
                        {
                            console.isShow = true;
                        }
                        epConsoleList.Add(console);
                    }
                    DriverInstance.getInstance().SaveAllOrder(loadedOrderList);
                    epConsoleList = epConsoleList.OrderBy(child => child.orderInCanvas).ToList();
                }
            }
        }

        /// <summary>
        /// Rebuilds the canvas from scratch. It places visible consoles left to right, advancing by
        /// each console's Width plus 10, and widens the canvas to match. For example, three
        /// 300-wide consoles land at 0, 310 and 620, with a canvas width of 930.
        /// </summary>
        public void RefreshCanvas()
        {
            Console.WriteLine("RebuildCanvasFromConsoleList()");
            Dispatcher.Invoke(new Action(() =>
            {
                EndpointControlCanvas.Children.Clear();
                EndpointControlCanvas.Width = 0;

                lock (consoleListLock)
                {
                    int x = 0;
                    epConsoleList = epConsoleList.OrderBy(child => child.orderInCanvas).ToList();
                    for (int i = 0; i < epConsoleList.Count; i++)
                    {
                        if (epConsoleList[i].isShow)
                        {
                            Canvas.SetLeft(epConsoleList[i], x);
                            Canvas.SetTop(epConsoleList[i], 0);
                            EndpointControlCanvas.Children.Add(epConsoleList[i]);

                            x += (int)epConsoleList[i].Width + 10;
                            EndpointControlCanvas.Width = x;
                            Console.WriteLine(string.Format("EndpointControlCanvas.Width: {0}",
                                EndpointControlCanvas.Width));
                        }
                    }
                }
                this.AutoSize();
            }));
        }

        /// <summary>
        /// audEndptUID must belong to a console in epConsoleList, because the Find result is used
        /// without a null check. The new flag is persisted and the canvas is laid out again.
        /// </summary>
        public void ShowDevice(bool isShow, Guid audEndptUID)
        {
            var console = epConsoleList.Find(x => x.devInfo.audEndptUID == audEndptUID);
            console.isShow = isShow;
            DriverInstance.getInstance().SaveEndpointShow(console.devInfo.instanceID,
                        console.isShow);
            RefreshCanvas();
        }

        /// <summary>
        /// Positions use the rank i, not orderInCanvas itself, so gaps in the order numbers leave
        /// no gaps on screen. Consoles sit ControlGap apart, which matches RefreshCanvas only when
        /// each console is ControlGap minus 10 wide.
        /// </summary>
        public void AlignConsole()
        {
            Console.WriteLine("AlignConsole()");
            var controls = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();
            controls = controls.OrderBy(child => child.orderInCanvas).ToList();
            for (int i = 0; i < controls.Count; i++)
            {
                Canvas.SetLeft(controls[i], (i * ControlGap));
            }
        }

        /// <summary>
        /// Drag snapshot filled by OnEndpointConsoleMoved and re-sorted after each swap in
        /// OnEndpointConsoleOrderChanged.
        /// </summary>
        List<EndpointConsole> tempConsoleList = new List<EndpointConsole>();

        /// <summary>
        /// Snapshot of the visible consoles sorted by current Left. OnEndpointConsoleOrderChanged
        /// compares and swaps only against this list.
        /// </summary>
        public void OnEndpointConsoleMoved()
        {
            tempConsoleList.Clear();
            tempConsoleList = EndpointControlCanvas.Children.Cast<EndpointConsole>().ToList();
            // Sorting by the current Left makes each index match the on-screen position at the
            // start of the drag.
            tempConsoleList = tempConsoleList.OrderBy(child => Canvas.GetLeft(child)).ToList();
        }

        /// <summary>
        /// Called during a drag. If the dragged console's Left has passed a neighbour's Left, the
        /// two swap orderInCanvas values. For example, with [A@0, B@320, C@640], dragging A right
        /// to 330 swaps A and B, re-sorts the list to [B, A, C] and moves B to 0. The middle case
        /// ignores movedPixel and checks both neighbours, right first.
        /// </summary>
        public void OnEndpointConsoleOrderChanged(EndpointConsole epConsole, double movedPixel)
        {
            if (tempConsoleList.Contains(epConsole))
            {
                EndpointConsole targetEpConsole = tempConsoleList.Find(x => x == epConsole);

                int index = tempConsoleList.FindIndex(x => x == epConsole);
                bool isChanged = false;
                if (index == 0) // the leftest EndpointConsole
                {
                    Console.WriteLine("The Leftest Console.");
                    // The index + 1 bound check keeps a snapshot holding one console from reading
                    // past the end.
                    if (movedPixel > 0 &&       // move right
                        index + 1 < tempConsoleList.Count &&
                        (Canvas.GetLeft(targetEpConsole) >
                        Canvas.GetLeft(tempConsoleList[index + 1])))
                    {
                        int orderNumber = targetEpConsole.orderInCanvas;
                        targetEpConsole.orderInCanvas = tempConsoleList[index + 1].orderInCanvas;
                        tempConsoleList[index + 1].orderInCanvas = orderNumber;
                        isChanged = true;
                    }
                }
                else if (index == (tempConsoleList.Count - 1)) // The rightest EndpointConsole
                {
                    Console.WriteLine("The Rightest Console.");
                    if (movedPixel < 0 &&       // move left
                        (Canvas.GetLeft(tempConsoleList[index - 1]) > Canvas.GetLeft(targetEpConsole)))
                    {
                        int orderNumber = targetEpConsole.orderInCanvas;
                        targetEpConsole.orderInCanvas = tempConsoleList[index - 1].orderInCanvas;
                        tempConsoleList[index - 1].orderInCanvas = orderNumber;
                        isChanged = true;
                    }
                }
                else // The middle one
                {
                    Console.WriteLine("The middle Console.");
                    if (Canvas.GetLeft(targetEpConsole) > Canvas.GetLeft(tempConsoleList[index + 1]))
                    {
                        int orderNumber = targetEpConsole.orderInCanvas;
                        targetEpConsole.orderInCanvas = tempConsoleList[index + 1].orderInCanvas;
                        tempConsoleList[index + 1].orderInCanvas = orderNumber;
                        isChanged = true;
                    }
                    else if (Canvas.GetLeft(tempConsoleList[index - 1]) > Canvas.GetLeft(targetEpConsole))
                    {
                        int orderNumber = targetEpConsole.orderInCanvas;
                        targetEpConsole.orderInCanvas = tempConsoleList[index - 1].orderInCanvas;
                        tempConsoleList[index - 1].orderInCanvas = orderNumber;
                        isChanged = true;
                    }
                }

                if (isChanged)
                {
                    tempConsoleList = tempConsoleList.OrderBy(child => child.orderInCanvas).ToList();
                    for (int i = 0; i < tempConsoleList.Count; i++)
                    {
                        // The dragged console is not repositioned, since its position follows the
                        // mouse.
                        if (tempConsoleList[i] != targetEpConsole)
                        {
                            Canvas.SetLeft(tempConsoleList[i], i * ControlGap);
                        }
                    }

                    // Save order then.
                    var loadedOrderList = DriverInstance.getInstance().LoadAllOrder();
                    // Swaps only exchange order values between consoles, so each slot still
                    // receives exactly one instance ID. Orders outside the saved list's range are
                    // skipped.
                    foreach(var child in epConsoleList)
                    {
                        if(child.orderInCanvas < loadedOrderList.Count)
                        {
                            loadedOrderList[child.orderInCanvas] = child.devInfo.instanceID;
                        }
                    }
                    DriverInstance.getInstance().SaveAllOrder(loadedOrderList);
                }
            }
        }

        /// <summary>
        /// Searches all consoles, hidden ones too, and returns null when no console has this
        /// endpoint.
        /// </summary>
        public EndpointConsole GetEndpointConsole(Guid audEndptUID)
        {
            return epConsoleList.Find(x => x.devInfo.audEndptUID == audEndptUID);
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the window; the program keeps running in the tray until the tray's close
            // request.
            Hide();
        }

        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Grid_Main_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window drags only while no element holds mouse capture, so mouse actions inside
            // captured controls do not move it.
            if (e.LeftButton == MouseButtonState.Pressed && Mouse.Captured == null)
            {
                DragMove();
            }
        }

        private void Btn_AddDevice_Click(object sender, RoutedEventArgs e)
        {
            // Opens the endpoint list as a modal sub-window; the call returns when it closes.
            var endpointList = new EndpointList();
            OpenSubWindow(endpointList);
        }

        private void Btn_Info_Click(object sender, RoutedEventArgs e)
        {
            var information = new Information();
            OpenSubWindow(information);
        }

        private void Btn_Test_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}

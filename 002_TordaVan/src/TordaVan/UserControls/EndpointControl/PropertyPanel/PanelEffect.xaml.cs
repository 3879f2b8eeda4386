/*
 * Builds the list of effect switches for one audio endpoint from its license categories, and
 * drives a master checkbox bound to the endpoint's SystemEffectsControl property. On load the
 * switch list is built first, and that build records whether the panel is enabled. The checkbox
 * refresh then reads that flag, so the two calls must stay in this order. UpdateUI sends
 * property-change notifications to the matching child switches, and RefreshLang passes language
 * changes on to them. The settings button opens an EffectControl for the same device in a
 * sub-window of the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using TordaVan.ControlWindow.Content;
using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelEffect.xaml 的互動邏輯
    /// </summary>
    public partial class PanelEffect : UserControl
    {
        JackDeviceInfo _devInfo;
        /// <summary>
        /// This is set only by ArrangeEffectButton. It stays false until the first load, so
        /// RefreshSystemEffectsControl run earlier would uncheck and disable the checkbox.
        /// </summary>
        bool _isEffectPanelEnabled = false;

        public void ShowGamingBorder(bool show)
        {
            // Hidden, not Collapsed, so the border keeps its layout space when it is not shown.
            Border_IsCMDevice.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        private MainWindow MW
        {
            get
            {
                // The cast throws InvalidCastException if the application's main window is not a
                // MainWindow.
                return (MainWindow)System.Windows.Application.Current.MainWindow;
            }
        }

        public PanelEffect(JackDeviceInfo devInfo)
        {
            InitializeComponent();

            _devInfo = devInfo;
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            // The children are cleared first inside ArrangeEffectButton, so a reload rebuilds the
            // list instead of duplicating it.
            ArrangeEffectButton();
            RefreshSystemEffectsControl();
        }

        void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        public void UpdateUI(string propName)
        {
            if (StackPanel_EffectButtonList.Children.Count > 0)
            {
                foreach (var node in StackPanel_EffectButtonList.Children)
                {
                    if (node is EffectSwitchControl)
                    {
                        // Only the EffectSwitchControl whose PropertyName equals propName
                        // refreshes. The recorder and AI Magic Voice switches refresh on every
                        // notification, whatever the property.
                        if ((node as EffectSwitchControl).PropertyName().CompareTo(propName) == 0)
                        {
                            (node as EffectSwitchControl).RefreshEffect();
                        }
                    }
                    else if (node is RecEffectSwitchControl)
                    {
                        (node as RecEffectSwitchControl).RefreshEffect();
                    }
                    else if (node is MV2SwitchControl)
                    {
                        (node as MV2SwitchControl).RefreshEffect();
                    }
                }
            }

            // The master checkbox is re-read as well, even when no child switch matched.
            if (propName == "SystemEffectsControl")
            {
                RefreshSystemEffectsControl();
            }
        }

        public void RefreshLang()
        {
            // The whole pass is queued on the dispatcher, so a caller on another thread can
            // trigger it.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (StackPanel_EffectButtonList.Children.Count > 0)
                {
                    foreach (var node in StackPanel_EffectButtonList.Children)
                    {
                        if (node is EffectSwitchControl)
                        {
                            (node as EffectSwitchControl).RefreshLang();
                        }
                        else if (node is RecEffectSwitchControl)
                        {
                            (node as RecEffectSwitchControl).RefreshLang();
                        }
                        else if (node is MV2SwitchControl)
                        {
                            (node as MV2SwitchControl).RefreshLang();
                        }
                    }
                }
            }
            ));
        }

        private void CheckBox_EffectSwitch_Click(object sender, RoutedEventArgs e)
        {
            CmErr err;
            // Writes 1 or 0; an unset IsChecked counts as off. A failed write shows the device's
            // setting again.
            if (!XearSDK.SetProperty(_devInfo.audEndptUID, "SystemEffectsControl", CheckBox_EffectSwitch.IsChecked == true ? 1 : 0, out err))
                RefreshSystemEffectsControl();
        }

        private void Button_EffectSetting_Click(object sender, RoutedEventArgs e)
        {
            var ctrl = new TordaVan.ControlWindow.Content.EffectControl(_devInfo);
            // The new EffectControl gets the same JackDeviceInfo, so it works on the same
            // endpoint.
            MW.OpenSubWindow(ctrl);
        }

        void ArrangeEffectButton()
        {
            StackPanel_EffectButtonList.Children.Clear();

            // More than one license category is required. With a single category or none, the
            // disable overlay shows, no switches are added, and the master checkbox is later
            // unchecked and disabled.
            if (_devInfo.licenseCategoryList.Count > 1)
            {
                Rect_EffectPanel_Disable.Visibility = Visibility.Hidden;
                _isEffectPanelEnabled = true;

                List<CmLicenseCategory> effectList = new List<CmLicenseCategory>();
                // The list is filled in the order the driver supplies, and the per-effect switches
                // below keep that order.
                DriverInstance.getInstance().GetOrderedSupportedEffectList(_devInfo, ref effectList);

                // Capture-only switches go in first, so they sit above the per-effect switches.
                // The recorder switch needs all four listed categories in the device's license
                // list. AI Magic Voice is checked in the ordered effect list instead.
                if (_devInfo.dataFlow == CmDataFlow.CDF_Capture)
                {
                    // Check if capture device support Recorder recording effect
                    if (_devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_NoiseGate) &&
                        _devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_Compressor) &&
                        _devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_LDR) &&
                        _devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_AINoiseReduction))
                    {
                        var recEff = new RecEffectSwitchControl();
                        recEff.AudioEndpointUID = _devInfo.audEndptUID;
                        // A 5‑unit bottom margin spaces each stacked switch; the same margin is
                        // used for every child below.
                        recEff.Margin = new Thickness(0, 0, 0, 5);
                        StackPanel_EffectButtonList.Children.Add(recEff);
                    }

                    // Check if capture device support AI Magic Voice
                    if (effectList.Contains(CmLicenseCategory.CLC_AIMagicVoice))
                    {
                        var mv2Panel = new MV2SwitchControl();
                        mv2Panel.AudioEndpointUID = _devInfo.audEndptUID;
                        mv2Panel.Margin = new Thickness(0, 0, 0, 5);
                        StackPanel_EffectButtonList.Children.Add(mv2Panel);
                    }
                }

                // Each remaining supported category gets its own switch, which carries the
                // endpoint, the category and the data flow.
                foreach (var category in effectList)
                {
                    // Don't arrange AI Magic Voice into custom effect panel
                    if (category == CmLicenseCategory.CLC_AIMagicVoice)
                        continue;

                    var eff = new EffectSwitchControl();
                    eff.AudioEndpointUID = _devInfo.audEndptUID;
                    eff.licenseCategory = category;
                    eff.dataFlow = _devInfo.dataFlow;
                    eff.Margin = new Thickness(0, 0, 0, 5);
                    StackPanel_EffectButtonList.Children.Add(eff);
                }
            }
            else
            {
                Rect_EffectPanel_Disable.Visibility = Visibility.Visible;
                _isEffectPanelEnabled = false;
            }
        }

        void RefreshSystemEffectsControl()
        {
            if (_isEffectPanelEnabled)
            {
                int val;
                CmErr err;
                // A value of exactly 1 checks the box; any other value leaves it unchecked. If the
                // read fails, only a console message is written and the checkbox keeps its current
                // state.
                if (XearSDK.GetProperty(_devInfo.audEndptUID, "SystemEffectsControl", out val, out err))
                {
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        CheckBox_EffectSwitch.IsChecked = val == 1;
                    }));
                }
                else
                {
                    Console.WriteLine("Get SystemEffectsControl Failed.");
                }
            }
            else
            {
                // A disabled panel always unchecks the checkbox and locks it, because the flag is
                // false on this branch.
                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    CheckBox_EffectSwitch.IsChecked = _isEffectPanelEnabled;
                    CheckBox_EffectSwitch.IsEnabled = _isEffectPanelEnabled;
                }));
            }
        }
    }
}

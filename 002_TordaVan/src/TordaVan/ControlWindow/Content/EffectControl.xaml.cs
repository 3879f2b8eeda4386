/*
 * Builds a vertical stack of audio-effect panels for one device endpoint and refreshes them when
 * properties change. Loading the control builds the stack from the driver's ordered list of
 * supported effects, then shows a title cover over the hosting window if the device is licensed
 * for head tracking. Playback endpoints map each supported category to its own panel. Other
 * endpoints may also get combined recording and voice panels ahead of the per-category ones.
 * Refreshes are queued on the UI dispatcher, and a property name can be given to limit which
 * panels are redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using TordaVan.Driver;
using TordaVan.Driver.DeviceInfo;
using static TordaVan.Driver.XearSDK;
using TordaVan.EffectControls;

namespace TordaVan.ControlWindow.Content
{
    /// <summary>
    /// EffectControl.xaml 的互動邏輯
    /// </summary>
    public partial class EffectControl : UserControl
    {
        public EffectControl(JackDeviceInfo devInfo)
        {
            InitializeComponent();
            this.Name = "EffectControl";
            _devInfo = devInfo;
        }

        /// <summary>
        /// Set once in the constructor. It supplies the endpoint ID passed to every effect panel,
        /// the data flow that picks the branch in RebuildEffectPanel, and the license list.
        /// </summary>
        private JackDeviceInfo _devInfo;

        private void EffectControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-added to the visual tree, so this
            // rebuild runs each time. RebuildEffectPanel clears the panel first, so no duplicate
            // panels result.
            RebuildEffectPanel();
            // This tests the device's license list, not the supported-effect list used to build
            // the panels.
            if (_devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_HeadTracking))
            {
                // The control must be hosted in a SubWindow. In any other window parentWindow is
                // null, and reading Top throws.
                SubWindow parentWindow = Window.GetWindow(this) as SubWindow;
                // The cover is inset 2 px from the parent's top, left and right edges. For
                // example, a parent at Left 100 and Width 600 gives a cover at Left 102 and Width
                // 596, and the cover's own height shrinks by 2.
                var cover = new SubWindowTitleCover(parentWindow)
                {
                    Top = parentWindow.Top + 2
                };
                cover.Height -= 2;
                cover.Left = parentWindow.Left + 2;
                cover.Width = parentWindow.Width - 4;
                cover.Show();
            }
        }

        public void UpdateUI(string prop)
        {
            RefreshEffectPanel(prop);
        }

        public void RebuildEffectPanel()
        {
            // Clearing first makes this a full rebuild. Calling it twice leaves one set of panels,
            // not two.
            EffectStackPanel.Children.Clear();

            var supportedEffectList = new List<CmLicenseCategory>();
            // The driver fills the list through ref, and its order decides the order of the panels
            // in the stack.
            DriverInstance.getInstance().GetOrderedSupportedEffectList(_devInfo, ref supportedEffectList);


            // Any data flow other than render takes the capture-side branch below.
            if (_devInfo.dataFlow == CmDataFlow.CDF_Render)
            {
                // Categories with no matching branch are skipped. A category that appears twice in
                // the list adds two panels.
                for (int i = 0; i < supportedEffectList.Count; i++)
                {
                    if (supportedEffectList[i] == CmLicenseCategory.CLC_Equalizer10Bands)
                    {
                        var effect = new EQControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_SpeakerShifter)
                    {
                        var effect = new VirtualSpeakerShifterControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearSurroundHeadphone)
                    {
                        var effect = new XearSurroundHeadphoneControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_EnvironmentEffects)
                    {
                        var effect = new EnvironmentEffectsControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearSingFX_KeyShifting)
                    {
                        var effect = new XearSingFxKeyShiftingControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearSingFX_VocalFading)
                    {
                        var effect = new XearSingFxVocalFadingControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearAudioBrilliant)
                    {
                        var effect = new XearAudioBrilliantControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearDynamicBass)
                    {
                        var effect = new XearDynamicBassControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearSmartVolume)
                    {
                        var effect = new XearSmartVolumeControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearVoiceClarity)
                    {
                        var effect = new XearVoiceClarityControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_SurroundMax)
                    {
                        var effect = new XearSurroundMaxControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_AINoiseReduction)
                    {
                        var effect = new AINRPlaybackControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_HeadTracking)
                    {
                        var effect = new EffectControls.HeadTracking.HeadTrackingControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                }
            }
            else
            {
                // The combined recording panel needs all four categories in the license list,
                // whatever the supported list holds. It always goes to the top of the stack.
                if (_devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_NoiseGate) &&
                        _devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_Compressor) &&
                        _devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_LDR) &&
                        _devInfo.licenseCategoryList.Contains(CmLicenseCategory.CLC_AINoiseReduction))
                {
                    var effect = new EffectControls.RecordingEffect.RecordingEffectControl(this._devInfo.audEndptUID);
                    AddEffectToPanel(effect);
                }
                // MagicVoice2 goes right after the combined recording panel and before any
                // per-category panel from the loop.
                if (supportedEffectList.Contains(CmLicenseCategory.CLC_AIMagicVoice))
                {
                    var effect = new EffectControls.MagicVoice2.MagicVoice2Control(_devInfo.audEndptUID);
                    AddEffectToPanel(effect);
                }
                // An AI noise reduction entry here still adds AINRCaptureControl, even when the
                // combined recording panel above was also added for the same device.
                for (int i = 0; i < supportedEffectList.Count; i++)
                {
                    if (supportedEffectList[i] == CmLicenseCategory.CLC_Equalizer10Bands)
                    {
                        var effect = new MicEQControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearSingFX_Echo)
                    {
                        var effect = new XearSingFxEchoControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_NoiseReduction)
                    {
                        var effect = new NoiseReductionControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_XearSingFX_MagicVoice)
                    {
                        var effect = new XearMagicVoiceControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                    else if (supportedEffectList[i] == CmLicenseCategory.CLC_AINoiseReduction)
                    {
                        var effect = new AINRCaptureControl(_devInfo.audEndptUID);
                        AddEffectToPanel(effect);
                    }
                }
            }
        }

        private void AddEffectToPanel(FrameworkElement effect)
        {
            // A 10 px top margin spaces the panels apart vertically, and each panel is centered
            // horizontally.
            effect.Margin = new Thickness(0, 10, 0, 0);
            effect.HorizontalAlignment = HorizontalAlignment.Center;
            effect.VerticalAlignment = VerticalAlignment.Top;
            EffectStackPanel.Children.Add(effect);
        }

        /// <summary>
        /// A null name refreshes every panel. A non-null name refreshes only the panels whose
        /// propertyNames list contains it.
        /// </summary>
        public void RefreshEffectPanel(string propName = null)
        {
            Console.WriteLine("RefreshEffectPanel()");
            // BeginInvoke queues the work on the UI thread and returns at once. Callers on other
            // threads can use this, but the panels are refreshed only after this method has
            // returned.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (propName == null)
                {
                    Console.WriteLine("RefreshEffectPanel()");
                    foreach (var child in EffectStackPanel.Children)
                    {
                        var control = child as IUsrCtrlProperty;
                        if (control != null)
                        {
                            control.RefreshAllControls();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("RefreshEffectPanel(): {0}", propName);
                    foreach (var child in EffectStackPanel.Children)
                    {
                        var control = child as IUsrCtrlProperty;
                        // Children that do not implement IUsrCtrlProperty are skipped, as are
                        // those that do not list this property name.
                        if (control != null && control.propertyNames.Contains(propName))
                        {
                            Console.WriteLine("Found UserControl, Refresh it.");
                            control?.RefreshAllControls();
                        }
                    }
                }
            }));
        }
    }
}

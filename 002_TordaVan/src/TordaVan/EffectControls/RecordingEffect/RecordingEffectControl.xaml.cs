/*
 * Shows one endpoint's recording effect switch and last mode through the RecordingEffectHandler
 * made in the constructor. Both loading and UpdateUI end in RefreshAllControls, while the clicks
 * write back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using static TordaVan.EffectControls.RecordingEffect.SoftwareEffectControl;

namespace TordaVan.EffectControls.RecordingEffect
{
    /// <summary>
    /// RecordingEffectControl.xaml 的互動邏輯
    /// </summary>
    public partial class RecordingEffectControl : UserControl, IUsrCtrlProperty
    {
        private RecordingEffectHandler handler;

        public List<string> propertyNames { get; set; } = new List<string>();

        public RecordingEffectControl(Guid audioEndpointUID)
        {
            InitializeComponent();
            handler = new RecordingEffectHandler(audioEndpointUID);
            propertyNames.Add(RecordingEffectHandler.propertyName_RecordingEffect_Enable);
            propertyNames.Add(RecordingEffectHandler.propertyName_RecordingEffect_LastMode);
        }

        private void RecordingEffectControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshAllControls();
        }

        public void RefreshAllControls()
        {
            Btn_Enable.IsChecked = handler.IsEnabled();
            int mode = (int)handler.GetLastMode();
            // Every child of Panel_Mode must be a RadioButton whose Tag holds a mode number, or
            // the cast throws. The button whose Tag equals the handler's mode is the one checked.
            foreach (RadioButton btn in Panel_Mode.Children)
            {
                btn.IsChecked = Convert.ToInt32(btn.Tag) == mode;
            }
        }

        public void UpdateUI()
        {
            // BeginInvoke queues the refresh on the control's UI thread and returns at once, so
            // UpdateUI can be called from any thread.
            Dispatcher.BeginInvoke(new Action(RefreshAllControls));
        }

        private void Btn_Enable_Click(object sender, RoutedEventArgs e)
        {
            handler.SetEnable(Btn_Enable.IsChecked == true);
        }

        private void Btn_Mode_Click(object sender, RoutedEventArgs e)
        {
            // The same Tag number is cast back to the mode enum, so the Tags have to match the
            // enum's values.
            handler.SetMode((XearSoftwareRecordingEffectLastMode)Convert.ToInt32(((RadioButton)sender).Tag));
        }
    }
}

/*
 * A checkbox for one endpoint's recording effect. It keeps no handler: a fresh
 * RecordingEffectHandler is built on every call, so each read or write uses whatever
 * AudioEndpointUID is set at that moment.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TordaVan.EffectControls.RecordingEffect;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// RecEffectSwitchControl.xaml 的互動邏輯：錄音效果的開關。
    /// </summary>
    public partial class RecEffectSwitchControl : UserControl
    {
        public Guid AudioEndpointUID { get; set; }

        public RecEffectSwitchControl()
        {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshLang();
            RefreshEffect();
        }

        public void RefreshEffect()
        {
            // Being public, this can be called again later to re-read the endpoint's state.
            CheckBox_Switch.IsChecked = new RecordingEffectHandler(AudioEndpointUID).IsEnabled();
        }

        public void RefreshLang()
        {
            Label_Name.Content = FindResource("Text_RecordingEffect");
        }

        /// <summary>
        /// Turns the recording effect's last mode on or off (RecordingEffectHandler).
        /// </summary>
        private void CheckBox_Switch_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked == true maps an unset three-state value to off.
            new RecordingEffectHandler(AudioEndpointUID).SetEnable(CheckBox_Switch.IsChecked == true);
        }
    }
}

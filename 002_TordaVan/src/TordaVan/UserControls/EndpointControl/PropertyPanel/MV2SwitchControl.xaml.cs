/*
 * A checkbox that switches one endpoint's magic voice 2 effect on and off, refreshing its label
 * and state when loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TordaVan.EffectControls.MagicVoice2;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// MV2SwitchControl.xaml 的互動邏輯：變聲 2 的開關。
    /// </summary>
    public partial class MV2SwitchControl : UserControl
    {
        public Guid AudioEndpointUID { get; set; }

        private IMagicVoice magicVoice;

        /// <summary>
        /// The same choice as MagicVoice2Control's (AI when available), made on first use, once
        /// AudioEndpointUID is set.
        /// </summary>
        private IMagicVoice MagicVoice
        {
            get
            {
                // The result is cached, so later changes to AudioEndpointUID do not rebind it. The
                // out value of CreateMagicVoice is discarded here.
                return magicVoice ?? (magicVoice = MagicVoice2Control.CreateMagicVoice(AudioEndpointUID, out _));
            }
        }

        public MV2SwitchControl()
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
            CheckBox_Switch.IsChecked = MagicVoice.IsEnabled();
        }

        public void RefreshLang()
        {
            Label_Name.Content = FindResource("Text_MagicVoice2");
        }

        private void CheckBox_Switch_Click(object sender, RoutedEventArgs e)
        {
            // The click has already flipped IsChecked, so the new state is what gets sent; a null
            // IsChecked counts as off.
            MagicVoice.SetEnable(CheckBox_Switch.IsChecked == true);
        }
    }
}

using System;
using System.Windows;
using System.Windows.Controls;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// EffectSwitchControl.xaml 的互動邏輯：一個效果的開關。
    /// </summary>
    public partial class EffectSwitchControl : UserControl
    {
        public Guid AudioEndpointUID { get; set; }
        public CmLicenseCategory licenseCategory { get; set; }
        public CmDataFlow dataFlow { get; set; }

        public EffectSwitchControl()
        {
            InitializeComponent();
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshLang();
            RefreshEffect();
        }

        /// <summary>
        /// The effect's enable property (Driver.EffectProperty; the bare name is UIElement's).
        /// </summary>
        public string PropertyName()
        {
            return TordaVan.Driver.EffectProperty.GetEnableName(licenseCategory, dataFlow);
        }

        /// <summary>
        /// Only 1 shows as on; a failed read leaves the switch as it was.
        /// </summary>
        public void RefreshEffect()
        {
            int val;
            CmErr err;
            if (XearSDK.GetProperty(AudioEndpointUID, PropertyName(), out val, out err))
            {
                CheckBox_Switch.IsChecked = val == 1;
            }
        }

        /// <summary>
        /// The name is the string Text_Effect_&lt;category&gt; of the current language.
        /// </summary>
        public void RefreshLang()
        {
            Label_Name.Content = TryFindResource("Text_Effect_" + licenseCategory.ToString());
        }

        private void CheckBox_Switch_Click(object sender, RoutedEventArgs e)
        {
            CmErr err;
            int value = CheckBox_Switch.IsChecked == true ? 1 : 0;
            XearSDK.SetProperty(AudioEndpointUID, PropertyName(), value, out err);
            // The HID device keeps its own copy of the switch, as the effect settings window does.
            DriverInstance.getInstance().SetHIDStatus(AudioEndpointUID, PropertyName(), (byte)value);
        }
    }
}

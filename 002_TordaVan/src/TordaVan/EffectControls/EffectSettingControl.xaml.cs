/*
 * Shows one driver effect on one audio endpoint as an enable toggle plus rows of integer sliders,
 * each tied to a named driver property; derived controls add rows by calling AddSlider in their
 * constructors. Each slider keeps its property name in Tag. RefreshAllControls reads every
 * property into the controls with isRefreshing set, so the slider change events write nothing
 * back. User changes go straight to XearSDK.SetProperty. propertyNames collects the enable name
 * first, then one name per added slider.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TordaVan.Driver;
using static TordaVan.Driver.XearSDK;

namespace TordaVan.EffectControls
{
    /// <summary>
    /// EffectSettingControl.xaml 的互動邏輯：一個效果的啟用開關與其數值滑桿，由各效果控制項繼承。
    /// </summary>
    public partial class EffectSettingControl : UserControl, IUsrCtrlProperty
    {
        protected Guid AudioEndpointUID = System.Guid.Empty;

        private string propertyName_Enable;

        /// <summary>
        /// Set while the controls are filled from the driver, so the sliders write nothing back.
        /// </summary>
        private bool isRefreshing = false;

        /// <summary>
        /// Kept in the order added, so RefreshAllControls can read each slider's property by its
        /// Tag.
        /// </summary>
        private List<Slider> sliders = new List<Slider>();

        public List<string> propertyNames { get; set; } = new List<string>();

        /// <summary>
        /// The switch writes the category's enable property (EffectProperty) and shows the string
        /// Text_Effect_&lt;category&gt;.
        /// </summary>
        public EffectSettingControl(Guid audioEndpointUID, CmLicenseCategory category, CmDataFlow dataFlow)
        {
            InitializeComponent();
            AudioEndpointUID = audioEndpointUID;
            // Qualified: inside a UserControl, EffectProperty alone is UIElement.EffectProperty.
            propertyName_Enable = Driver.EffectProperty.GetEnableName(category, dataFlow);
            propertyNames.Add(propertyName_Enable);
            Btn_Enable.SetResourceReference(ContentProperty, "Text_Effect_" + category.ToString());
        }

        /// <summary>
        /// Adds a row of label, slider and value for an integer driver property from min to max.
        /// </summary>
        protected Slider AddSlider(string propName, string labelKey, int min, int max)
        {
            var label = new Label { MinWidth = 120 };
            label.SetResourceReference(ContentProperty, labelKey);
            // Snapping with a tick step of 1 keeps the value whole, so the int cast in
            // Slider_ValueChanged loses nothing; for example, -12 to 12 gives 25 positions.
            var slider = new Slider { Tag = propName, Minimum = min, Maximum = max, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
            slider.ValueChanged += Slider_ValueChanged;
            var value = new Label { MinWidth = 40 };
            // The value label follows the slider through the binding, so refreshes and drags both
            // update it.
            value.SetBinding(ContentProperty, new Binding("Value") { Source = slider });

            var row = new DockPanel();
            DockPanel.SetDock(label, Dock.Left);
            DockPanel.SetDock(value, Dock.Right);
            row.Children.Add(label);
            row.Children.Add(value);
            // The slider goes in last so that the DockPanel's last child takes the space left
            // between the two labels.
            row.Children.Add(slider);
            Panel_Sliders.Children.Add(row);

            sliders.Add(slider);
            propertyNames.Add(propName);
            return slider;
        }

        private void EffectSettingControl_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshAllControls();
        }

        public void UpdateUI()
        {
            // Invoke lets callers on other threads refresh the control, and they block until the
            // refresh is done.
            Dispatcher.Invoke(() => { RefreshAllControls(); });
        }

        public void RefreshAllControls()
        {
            int iValue = 0;
            CmErr errorCode;
            // Setting slider.Value raises ValueChanged, which this flag turns into a no-op; a
            // failed read leaves that control as it was.
            isRefreshing = true;
            if (XearSDK.GetProperty(AudioEndpointUID, propertyName_Enable, out iValue, out errorCode))
            {
                // Only exactly 1 checks the toggle.
                Btn_Enable.IsChecked = (iValue == 1);
            }
            foreach (Slider slider in sliders)
            {
                if (XearSDK.GetProperty(AudioEndpointUID, (string)slider.Tag, out iValue, out errorCode))
                {
                    slider.Value = iValue;
                }
            }
            isRefreshing = false;
        }

        private void Btn_Enable_Click(object sender, RoutedEventArgs e)
        {
            // An unset (null) IsChecked counts as off.
            int iValue = Btn_Enable.IsChecked.GetValueOrDefault() ? 1 : 0;
            CmErr errorCode;
            XearSDK.SetProperty(AudioEndpointUID, propertyName_Enable, iValue, out errorCode);
            // Also passes the new state to the HID path, which takes only the effects it has.
            DriverInstance.getInstance().SetHIDStatus(AudioEndpointUID, propertyName_Enable, (byte)iValue);
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isRefreshing)
                return;
            var slider = (Slider)sender;
            CmErr errorCode;
            XearSDK.SetProperty(AudioEndpointUID, (string)slider.Tag, (int)slider.Value, out errorCode);
        }
    }
}

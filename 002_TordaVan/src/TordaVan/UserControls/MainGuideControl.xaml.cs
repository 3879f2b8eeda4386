using System;
using System.Windows;
using System.Windows.Controls;
using TordaVan.Driver;

namespace TordaVan.UserControls
{
    /// <summary>
    /// MainGuideControl.xaml 的互動邏輯
    /// </summary>
    public partial class MainGuideControl : UserControl
    {
        /// <summary>
        /// Raised by the close button; the host removes the guide from its panel.
        /// </summary>
        public event EventHandler RequestRemoval;

        public MainGuideControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With "do not show again" checked, the temp config keeps DisableMainGuide = 1, which
        /// LoadIsDisableMainGuide reads at the next start.
        /// </summary>
        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            if (CheckBox_DisableGuide.IsChecked == true)
            {
                DriverInstance.getInstance().configManager.jsonTempConfigAutoSave.Update(x => x.DisableMainGuide = 1);
            }
            RequestRemoval?.Invoke(this, EventArgs.Empty);
        }
    }
}

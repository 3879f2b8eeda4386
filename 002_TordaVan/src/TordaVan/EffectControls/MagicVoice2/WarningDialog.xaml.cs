/*
 * Error panel that the hosting control shows and hides. Its close button only hides it, and the
 * checkbox saves a do-not-show-again choice through an optional INI helper.
 */
using System.Windows;
using System.Windows.Controls;
using TordaVan.Driver;

namespace TordaVan.EffectControls.MagicVoice2
{
    /// <summary>
    /// WarningDialog.xaml 的互動邏輯
    /// </summary>
    public partial class WarningDialog : UserControl
    {
        public TordaVan.Helpers.IniFileHelper iniFile
        {
            get;
            set;
        }

        public WarningDialog()
        {
            InitializeComponent();
        }

        public void SetErrorDescText(string desc)
        {
            lblTitle.Content = "Error";
            lblDesc.Content = desc;
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Hidden;
        }

        private void DoNotShow_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox is saved as false.
            string value = (chkDoNotShowAgain.IsChecked ?? false) ? "true" : "false";
            
            // Without an INI helper the choice is not saved.
            if (this.iniFile != null)
            {
                iniFile.Write("WarningDialog", value, "DoNotShowAgain");
            }
        }
    }
}

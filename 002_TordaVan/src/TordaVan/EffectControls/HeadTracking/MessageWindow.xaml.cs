using System.Windows.Controls;

namespace TordaVan.EffectControls.HeadTracking
{
    /// <summary>
    /// MessageWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MessageWindow : UserControl
    {
        /// <summary>
        /// Tracker-lost warning that HeadTrackingControl shows over the 3D view while no HID
        /// report arrives.
        /// </summary>
        public MessageWindow()
        {
            InitializeComponent();
        }
    }
}

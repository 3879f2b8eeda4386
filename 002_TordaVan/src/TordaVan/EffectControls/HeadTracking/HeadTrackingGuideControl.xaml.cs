/*
 * Overlay whose highlight rectangles and wave image GuideWindow shows and hides as the guide moves
 * through its steps.
 */
using System.Windows;
using System.Windows.Controls;

namespace TordaVan.EffectControls.HeadTracking
{
    /// <summary>
    /// HeadTrackingGuideControl.xaml 的互動邏輯
    /// </summary>
    public partial class HeadTrackingGuideControl : UserControl
    {
        public HeadTrackingGuideControl()
        {
            InitializeComponent();
        }
    }
}

/*
 * Shows the driver's current profile name in a label and hands profile-button clicks to the main
 * window. When the label is wider than its host canvas, it scrolls it with a marquee effect.
 * Refresh is the public entry that re-reads the name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ElmeZa.UI.Driver;
using ElmeZa.UI.Helpers;
using ElmeZa.UI.UserControls.EndpointControl;

namespace ElmeZa.UI.UserControls.GlobalProfile
{
    /// <summary>
    /// GlobalProfileControl.xaml 的互動邏輯
    /// </summary>
    public partial class GlobalProfileControl : UserControl
    {
        public GlobalProfileControl()
        {
            InitializeComponent();
        }
        public void Refresh()
        {
            RefreshCurrentProfile();
        }
        private void GlobalProfileControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        private void RefreshCurrentProfile()
        {
            // Queued on the dispatcher, so the label gets whatever CurrentProfileName is when the
            // action runs, not when Refresh was called.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Label_ProfileName.Content = DriverInstance.getInstance().CurrentProfileName;
            }));
        }
        private void Button_Profile_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).Button_GlobalProfile_Click(this, e);
        }
        private void Label_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Label label = sender as Label;
            // Only a label placed directly in a Canvas is handled; the marquee is driven by
            // whether its rendered width exceeds the canvas width.
            if (label is null || label.Parent as Canvas is null)
                return;
            Canvas canvas = label.Parent as Canvas;
            UIEffect.MarqueeAnimation(label.ActualWidth > canvas.Width, label);
        }
    }
}

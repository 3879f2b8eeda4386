using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElmeZa.UI.UserControls.EndpointControl.PropertyPanel;

namespace TordaVan.UserControls.EndpointControl.PropertyPanel
{
    /// <summary>
    /// PanelVolume.xaml 的互動邏輯：PanelVolumeViewModel 的畫面。
    /// </summary>
    public partial class PanelVolume : UserControl
    {
        PanelVolumeViewModel _viewModel;

        // Knob drag: the pointer's height and the volume at the press.
        double _dragStartY;
        double _dragStartValue;

        /// <summary>
        /// Handed on from the view model, which raises it whenever the volume is set below 0.01.
        /// </summary>
        public event EventHandler VolMinimizeTriggered;

        public PanelVolume(Guid endpointUID)
        {
            InitializeComponent();

            // The view model reads the volume at once, so the SDK must be up here.
            _viewModel = new PanelVolumeViewModel(endpointUID);
            _viewModel.VolMinimizeTriggered += (sender, e) => VolMinimizeTriggered?.Invoke(this, e);
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            this.DataContext = _viewModel;
            RotateKnob();
        }

        public void ShowGamingBorder(bool show)
        {
            _viewModel.GamingBorderVisibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Reads the volume from the SDK again; the bindings show it.
        /// </summary>
        public void UpdateUI()
        {
            _viewModel.RefreshFromSdk();
        }

        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PanelVolumeViewModel.VolumeValue))
            {
                RotateKnob();
            }
        }

        /// <summary>
        /// The knob turns from -135° at 0 to +135° at 100.
        /// </summary>
        void RotateKnob()
        {
            RotateTransform_Knob.Angle = -135 + _viewModel.VolumeValue * 2.7;
        }

        private void Grid_Knob_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Grid_Knob.CaptureMouse();
            _dragStartY = e.GetPosition(this).Y;
            _dragStartValue = _viewModel.VolumeValue;
        }

        /// <summary>
        /// One pixel up raises the volume by one, one down lowers it, within 0 to 100.
        /// </summary>
        private void Grid_Knob_MouseMove(object sender, MouseEventArgs e)
        {
            if (Grid_Knob.IsMouseCaptured)
            {
                double value = _dragStartValue + _dragStartY - e.GetPosition(this).Y;
                _viewModel.VolumeValue = Math.Max(0, Math.Min(100, value));
            }
        }

        private void Grid_Knob_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Grid_Knob.ReleaseMouseCapture();
        }
    }
}

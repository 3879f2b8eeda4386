/*
 * Acts as a separate title-bar window over a parent window. Dragging it moves the parent to 2
 * units above and left of its own position, and its close button or Escape closes both windows.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace TordaVan.ControlWindow
{
    public partial class SubWindowTitleCover : Window
    {
        private Window parentWindow;
        public SubWindowTitleCover(Window parentWindow)
        {
            InitializeComponent();
            this.parentWindow = parentWindow;
            this.Owner = parentWindow;
            // FindResource throws if this key is missing; there is no fallback title here.
            Label_Title.Content = this.FindResource("Label_WindowTitle_EffectControl");
        }
        #region [視窗]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing only after load keeps positioning done before loading from moving the
            // parent.
            this.LocationChanged += Window_LocationChanged;
        }
        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            parentWindow.Close();
            Application.Current.MainWindow.Focus();
            this.Close();
        }
        #endregion
        #region [畫面]
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
                parentWindow.Close();
            }
        }
        private void Grid_Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
        #endregion
        #region [事件]
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            if (parentWindow != null)
            {
                // A cover at Left 100, Top 50 puts the parent at 98, 48.
                parentWindow.Left = this.Left - 2;
                parentWindow.Top = this.Top - 2;
            }
        }
        #endregion
    }
}

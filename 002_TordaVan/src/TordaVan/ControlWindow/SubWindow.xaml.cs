/*
 * Hosts one user control in an owned window sized from that control and titled from a resource
 * keyed by the control's Name, with the Name itself as fallback. When the window loads, it passes
 * UpdateUI to the main window's two refresh registrations, and it releases them when closing.
 * Refreshes reach the hosted content by walking Grid_Content's visual children. The application's
 * main window must be a MainWindow, since MW casts the owner to that type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TordaVan.ControlWindow.Content;
using static TordaVan.ControlWindow.Content.WindowConstantDefinition;

namespace TordaVan.ControlWindow
{
    public partial class SubWindow : Window
    {
        /// <summary>
        /// Reads the owner set in the constructor; an owner of another type makes this cast throw
        /// InvalidCastException.
        /// </summary>
        private MainWindow MW
        {
            get { return (MainWindow)this.Owner; }
        }
        private string _controlName = string.Empty;
        public SubWindow(UserControl userControl)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            this.DataContext = this;
            // RefreshLang only queues its work with BeginInvoke, so it reads _controlName after
            // the constructor has finished and assigned it below.
            RefreshLang();
            _controlName = userControl.Name;
            this.Width = userControl.Width;
            // The window is 40 taller than the hosted control; a control 300 high gives a 340-high
            // window.
            this.Height = userControl.Height + 40;
            this.Grid_Content.Children.Add(userControl);
        }
        #region [視窗]
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both registrations are queued on the dispatcher and run after this handler returns.
            this.Dispatcher.InvokeAsync(() => { MW.RegisterEventRefresh(UpdateUI); });
            this.Dispatcher.InvokeAsync(() => { MW.RegisterEventRefreshEffect(UpdateUI); });
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.Dispatcher.InvokeAsync(() => { MW.UnregisterEventRefresh(); });
            this.Dispatcher.InvokeAsync(() => { MW.UnregisterEventRefreshEffect(); });
        }
        #endregion
        #region [事件]
        public void UpdateUI()
        {
            System.Console.WriteLine("SubWindow UpdateUI()");
            this.Dispatcher.BeginInvoke((Action)delegate ()
            {
                // Only direct visual children of Grid_Content are checked; each that implements
                // IUsrCtrlProperty gets UpdateUI, and the others are skipped.
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(Grid_Content); i++)
                {
                    if (VisualTreeHelper.GetChild(Grid_Content, i) is IUsrCtrlProperty)
                    {
                        ((IUsrCtrlProperty)VisualTreeHelper.GetChild(Grid_Content, i)).UpdateUI();
                    }
                }
            });
        }
        public void UpdateUI(string prop)
        {
            System.Console.WriteLine("SubWindow UpdateUI(string prop)");
            this.Dispatcher.BeginInvoke((Action)delegate ()
            {
                int count = VisualTreeHelper.GetChildrenCount(Grid_Content);
                for (int i = 0; i < count; i++)
                {
                    // Only children that are, or derive from, EffectControl receive the property
                    // name; other hosted controls ignore this overload.
                    EffectControl effect = VisualTreeHelper.GetChild(Grid_Content, i) as EffectControl;
                    if (effect != null)
                        effect.UpdateUI(prop);
                }
            });
        }
        public void RefreshLang()
        {
            this.Dispatcher.BeginInvoke((Action)delegate ()
            {
                string str = "";
                try
                {
                    // FindResource throws when the key is absent, so the catch supplies the
                    // control name; a control named Foo with no Label_WindowTitle_Foo resource is
                    // titled Foo.
                    str = this.FindResource($"Label_WindowTitle_{_controlName}").ToString();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.ToString());
                    str = _controlName;
                }
                WindowTitle.Content = str;
            });
        }
        /// <summary>
        /// Returns true when any logical child of Grid_Content is exactly an EffectControl,
        /// JackSetting or LEDControl; the GetType equality does not match subclasses.
        /// </summary>
        public bool IsNeedToClosed()
        {
            foreach (var control in Grid_Content.Children)
            {
                if (control.GetType() == typeof(EffectControl) ||
                    control.GetType() == typeof(JackSetting) ||
                    control.GetType() == typeof(LEDControl))
                    return true;
            }
            return false;
        }
        #endregion
        #region [名稱]
        private void Grid_Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            CloseWindow();
        }
        #endregion
        #region [畫面]
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                CloseWindow();
        }
        private void CloseWindow()
        {
            this.Close();
            // Owner still holds the main window after Close, so focus returns there.
            this.Owner.Focus();
        }
        #endregion
    }
}

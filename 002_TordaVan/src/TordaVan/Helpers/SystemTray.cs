using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TordaVan.Helpers
{
    /// <summary>
    /// 系統匣圖示：開啟或結束主視窗。
    /// </summary>
    public class SystemTray : IDisposable
    {
        private readonly NotifyIcon notifyIcon;

        public event Action ResumeWindowRequested;
        public event Action CloseWindowRequested;

        /// <summary>
        /// The menu texts are read each time the menu opens, so they follow a language change.
        /// </summary>
        public SystemTray()
        {
            var menu = new ContextMenuStrip();
            var openItem = menu.Items.Add(string.Empty, null, (s, e) => ResumeWindowRequested?.Invoke());
            var exitItem = menu.Items.Add(string.Empty, null, (s, e) => CloseWindowRequested?.Invoke());
            menu.Opening += (s, e) =>
            {
                openItem.Text = FindString("Menu_Tray_Open");
                exitItem.Text = FindString("Menu_Tray_Exit");
            };

            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location);
            notifyIcon.Text = Assembly.GetEntryAssembly().GetName().Name;
            notifyIcon.ContextMenuStrip = menu;
            notifyIcon.DoubleClick += (s, e) => ResumeWindowRequested?.Invoke();
            notifyIcon.Visible = true;
        }

        private static string FindString(string key)
        {
            return System.Windows.Application.Current.FindResource(key).ToString();
        }

        /// <summary>
        /// The icon is hidden first so that it leaves the notification area at once.
        /// </summary>
        public void Dispose()
        {
            notifyIcon.Visible = false;
            notifyIcon.ContextMenuStrip.Dispose();
            notifyIcon.Dispose();
        }
    }
}

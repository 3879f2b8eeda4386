using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using TordaVan.Driver;
using TordaVan.Helpers;

namespace TordaVan.Keyboard
{
    /// <summary>
    /// 頭部追蹤重置的全域熱鍵（HeadTracking.json 的 HotKey）。
    /// HotKey 的低 16 位元為虛擬鍵碼，高 16 位元為 RegisterHotKey 的修飾鍵旗標
    /// (MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8)，例如 Ctrl+Alt+R 為 0x00030052。
    /// </summary>
    public class RegisterHotKeyHelper
    {
        private const int WM_HOTKEY = 0x0312;
        private const int HotKeyID = 0x5254;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// The window's message hook is added first, so the key works as soon as it is registered.
        /// A key that another program holds is logged and left unregistered.
        /// </summary>
        public void RegisterHotKey(IntPtr hWnd)
        {
            int hotKey = DriverInstance.getInstance().configManager.jsonHeadTrackingConfig.HotKey;
            HwndSource.FromHwnd(hWnd).AddHook(WndProc);
            if (!RegisterHotKey(hWnd, HotKeyID, (uint)(hotKey >> 16) & 0xFFFF, (uint)hotKey & 0xFFFF))
            {
                LogHelper.Warning(string.Format("RegisterHotKey 0x{0:X8} failed: {1}", hotKey, Marshal.GetLastWin32Error()));
            }
        }

        public void UnregisterHotKey(IntPtr hWnd)
        {
            UnregisterHotKey(hWnd, HotKeyID);
            HwndSource.FromHwnd(hWnd).RemoveHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt32() == HotKeyID)
            {
                LogHelper.Debug("HotKey pressed, head tracking reset");
                DriverInstance.getInstance().HeadTrackingReset();
                handled = true;
            }
            return IntPtr.Zero;
        }
    }
}

using Microsoft.Win32;

namespace TordaVan.Helpers
{
    /// <summary>
    /// HKEY_CURRENT_USER 下的登錄資料讀寫。
    /// </summary>
    public static class ToolsHelper
    {
        /// <summary>
        /// A missing key or value gives an empty string.
        /// </summary>
        public static string GetRegistryDataString(string subKey, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey))
            {
                return key?.GetValue(name)?.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// A missing key or a value that is no number gives -1.
        /// </summary>
        public static int GetRegistryDataInt(string subKey, string name)
        {
            return int.TryParse(GetRegistryDataString(subKey, name), out int value) ? value : -1;
        }

        /// <summary>
        /// Returns 0 when written, -1 otherwise.
        /// </summary>
        public static int SetRegistryDataInt(string subKey, string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                if (key == null)
                {
                    return -1;
                }
                key.SetValue(name, value, RegistryValueKind.DWord);
                return 0;
            }
        }
    }
}

/*
 * Reads and writes keys of one INI file through the Win32 profile-string functions. The file path
 * is fixed at construction, and the instance holds no other state.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TordaVan.Helpers
{
    /// <summary>
    /// INI 設定檔的讀寫。
    /// </summary>
    public class IniFileHelper
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder value, int size, string filePath);

        private readonly string _path;

        public IniFileHelper(string path)
        {
            _path = path;
        }

        public void Write(string key, string value, string section)
        {
            // The Win32 argument order differs from Write's: section first, then key, value and
            // path.
            WritePrivateProfileString(section, key, value, _path);
        }

        /// <summary>
        /// The value Write kept under the key, or "" when there is none.
        /// </summary>
        public string Read(string key, string section)
        {
            var value = new StringBuilder(256);
            // The buffer's capacity, 256 characters, is passed as its size, so a longer stored
            // value comes back cut to fit.
            GetPrivateProfileString(section, key, "", value, value.Capacity, _path);
            return value.ToString();
        }
    }
}

using System.Runtime.InteropServices;

namespace TordaVan.Helpers
{
    /// <summary>
    /// INI 設定檔的寫入。
    /// </summary>
    public class IniFileHelper
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        private readonly string _path;

        public IniFileHelper(string path)
        {
            _path = path;
        }

        public void Write(string key, string value, string section)
        {
            WritePrivateProfileString(section, key, value, _path);
        }
    }
}

using System.IO;
using Newtonsoft.Json;

namespace TordaVan.Helpers
{
    /// <summary>
    /// JSON 設定檔的讀寫。
    /// </summary>
    public class JsonConfigHelper
    {
        /// <summary>
        /// A missing file gives a new T.
        /// </summary>
        public T Load<T>(string filePath) where T : new()
        {
            if (!File.Exists(filePath))
            {
                return new T();
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath)) ?? new T();
        }

        public void Save<T>(string filePath, T config)
        {
            File.WriteAllText(filePath, JsonConvert.SerializeObject(config, Formatting.Indented));
        }
    }
}

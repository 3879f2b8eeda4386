using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using TordaVan.Driver.Settings;
using Xunit;

namespace TordaVan.Tests
{
    public class ConfigManagerTests : IDisposable
    {
        private readonly string configDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tv-cfg-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tv-tmp-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(configDir, true);
            Directory.Delete(tempDir, true);
        }

        [Fact]
        public void EndpointListOrder_RoundTripsThroughTheFile()
        {
            var order = new List<string> { "{b}", "{a}", "{b}", "{c}" };
            new ConfigManager(configDir, tempDir).SaveEndpointListOrder(order);
            Assert.Equal(order, new ConfigManager(configDir, tempDir).LoadEndpointListOrder());
        }

        [Fact]
        public void EndpointListOrder_StopsAtTheFirstGap()
        {
            string file = Path.Combine(tempDir, "EndpointListOrder.json");
            File.WriteAllText(file, "{\"Device00\":\"A\",\"Device01\":\"B\",\"Device03\":\"D\"}");
            var cm = new ConfigManager(configDir, tempDir);
            Assert.Equal(new List<string> { "A", "B" }, cm.LoadEndpointListOrder());
            File.WriteAllText(file, "{\"Device01\":\"B\"}");
            Assert.Empty(cm.LoadEndpointListOrder());
        }

        [Fact]
        public void EndpointListShow_RoundTripsThroughTheFile()
        {
            var show = new Dictionary<string, int> { { "{a}", 1 }, { "{b}", 0 } };
            new ConfigManager(configDir, tempDir).SaveEndpointListShow(show);
            Assert.Equal(show, new ConfigManager(configDir, tempDir).LoadEndpointListShow());
        }

        [Fact]
        public void TempConfig_IsWrittenWhenAbsentAndKeptWhenPresent()
        {
            var cm = new ConfigManager(configDir, tempDir);
            string file = Path.Combine(tempDir, "Settings.json");
            Assert.Equal("System", JsonConvert.DeserializeObject<JsonTempConfig>(File.ReadAllText(file)).Language);
            Assert.False(File.Exists(Path.Combine(configDir, "Settings.json")));

            cm.jsonTempConfig = new JsonTempConfig { Language = "zh-TW", DisableMainGuide = 1 };
            var again = new ConfigManager(configDir, tempDir).jsonTempConfig;
            Assert.Equal("zh-TW", again.Language);
            Assert.Equal(1, again.DisableMainGuide);
        }

        [Fact]
        public void PathJson_IsWrittenOnlyWhenAbsent()
        {
            string file = Path.Combine(configDir, "Path.json");
            new ConfigManager(configDir, tempDir);
            Assert.Equal(tempDir, JsonConvert.DeserializeObject<JsonTempPathConfig>(File.ReadAllText(file)).Path);

            string otherTemp = Directory.CreateDirectory(Path.Combine(tempDir, "other")).FullName;
            new ConfigManager(configDir, otherTemp);
            Assert.Equal(tempDir, JsonConvert.DeserializeObject<JsonTempPathConfig>(File.ReadAllText(file)).Path);
        }
    }
}

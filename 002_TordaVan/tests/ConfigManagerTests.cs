/*
 * Checks how ConfigManager reads the saved endpoint order. Each test gets its own fresh temp
 * directories, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        public void EndpointListOrder_StopsAtTheFirstGap()
        {
            string file = Path.Combine(tempDir, "EndpointListOrder.json");
            // Keys are read from Device00 upward and stop at the first missing number. 00 and 01
            // give A and B, 02 is absent, so Device03's D is left out.
            File.WriteAllText(file, "{\"Device00\":\"A\",\"Device01\":\"B\",\"Device03\":\"D\"}");
            var cm = new ConfigManager(configDir, tempDir);
            Assert.Equal(new List<string> { "A", "B" }, cm.LoadEndpointListOrder());
            File.WriteAllText(file, "{\"Device01\":\"B\"}");
            // The same instance sees the rewritten file, and without Device00 the list is empty.
            Assert.Empty(cm.LoadEndpointListOrder());
        }
    }
}

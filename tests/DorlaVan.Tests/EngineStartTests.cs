/*
 * Checks the engine's start in the shared host and in fresh runs of the example. The first test
 * compares the types marked with EngineModuleAttribute in the engine assembly against the host's
 * log, and requires the features line to report HeightmapIndex on. The second test starts the
 * example twice in the same new work folder: the first run writes the engine config, the test
 * edits it, and the second run must read the edit.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class EngineStartTests
    {
        public EngineStartTests(HostFixture host) { }

        [Fact]
        public void EveryModuleIsInstalledAndTheFeaturesAreListed()
        {
            string[] log = HostFixture.Log();
            Assembly engine = typeof(DorlaVan.Engine.EnginePlugin).Assembly;
            var modules = engine.GetTypes().Where(t => t.GetCustomAttribute<DorlaVan.Engine.EngineModuleAttribute>() != null).ToList();
            // The count is fixed, so adding or removing a marked module means changing it here.
            Assert.Equal(26, modules.Count);
            foreach (var module in modules)
                Assert.Contains(log, l => l.EndsWith("module " + module.Name + " installed"));
            Assert.DoesNotContain(log, l => l.Contains("failed to install"));
            Assert.Contains(log, l => l.Contains("features: ") && l.Contains("HeightmapIndex=on"));
        }

        [Fact]
        public void AFeatureIsBoundInTheEngineConfigAndAChangeThereIsReadAtTheNextStart()
        {
            // A new folder under the temp path, so the config starts from its defaults and the
            // fixture's own work folder is not touched.
            string work = Path.Combine(Path.GetTempPath(), "dorlavan-config-" + Guid.NewGuid().ToString("N"));
            try
            {
                HostFixture.RunExample("--work", work, "--frames", "1");
                string cfg = Path.Combine(work, "BepInEx", "config", "valheim.dorlavan.engine.cfg");
                string[] lines = File.ReadAllLines(cfg);
                int section = Array.IndexOf(lines, "[Engine]");
                int key = Array.IndexOf(lines, "HeightmapIndex = true");
                // The key must come after the [Engine] header; on failure the message shows the
                // whole file.
                Assert.True(section >= 0 && key > section, string.Join("\n", lines));

                lines[key] = "HeightmapIndex = false";
                File.WriteAllLines(cfg, lines);
                string output = HostFixture.RunExample("--work", work, "--frames", "1");
                Assert.Contains(output.Split('\n'), l => l.Contains("features: ") && l.Contains("HeightmapIndex=off"));
                // After the second start the edited value is still in the file, so loading it did
                // not write the default back.
                Assert.Contains("HeightmapIndex = false", File.ReadAllText(cfg));
            }
            finally
            {
                // Removed with everything in it, even when an assertion failed.
                Directory.Delete(work, true);
            }
        }
    }
}

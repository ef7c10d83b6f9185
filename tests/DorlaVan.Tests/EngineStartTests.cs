using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace DorlaVan.Tests
{
    [Collection("host")]
    public class EngineStartTests
    {
        private readonly HostFixture _host;

        public EngineStartTests(HostFixture host) { _host = host; }

        [Fact]
        public void EveryModuleIsInstalledAndTheFeaturesAreListed()
        {
            string[] log = HostFixture.Log();
            Assembly engine = typeof(DorlaVan.Engine.EnginePlugin).Assembly;
            foreach (var module in engine.GetTypes().Where(t => t.GetCustomAttribute<DorlaVan.Engine.EngineModuleAttribute>() != null))
                Assert.Contains(log, l => l.EndsWith("module " + module.Name + " installed"));
            Assert.DoesNotContain(log, l => l.Contains("failed to install"));
            Assert.Contains(log, l => l.Contains("features: "));
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DorlaVan.Example;
using Xunit;

namespace DorlaVan.Tests
{
    // Harmony patches and the game's statics are process-wide: every test runs in this one collection,
    // on the one host that the fixture starts.
    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }

    public sealed class HostFixture
    {
        public readonly string Work = Path.Combine(Path.GetTempPath(), "dorlavan-tests-" + Guid.NewGuid().ToString("N"));

        public HostFixture()
        {
            BepInEx.Logging.Logger.ToConsole = false;
            GameHost.Start(Work);
            GameWorld.Build(new Options("--walk", "0,0"));
            GameWorld.RunFrames(5);
        }

        public static string[] Log() { return BepInEx.Logging.Logger.Lines.ToArray(); }

        /// <summary>Runs the example program in its own process, as a user starts it; returns what it printed.</summary>
        public static string RunExample(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DorlaVan.Example.dll"));
            foreach (string a in args) psi.ArgumentList.Add(a);
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }
    }
}

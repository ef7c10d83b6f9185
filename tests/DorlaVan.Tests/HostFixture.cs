using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
        /// <summary>
        /// A fresh folder for each run, so a test that saves a world never loads one from an
        /// earlier run; tests put their own subfolders inside it.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "dorlavan-tests-" + Guid.NewGuid().ToString("N"));

        public HostFixture()
        {
            BepInEx.Logging.Logger.ToConsole = false;
            GameHost.Start(Work);
            GameWorld.Build(new Options("--walk", "0,0"));
            GameWorld.RunFrames(5);
        }

        public static string[] Log() { return BepInEx.Logging.Logger.Lines.ToArray(); }

        /// <summary>Runs frames of dt seconds until done, at most the given number; fails when not reached.</summary>
        public static void RunUntil(Func<bool> done, int frames = 600, float dt = 1f / 60f)
        {
            // done is checked before each frame, so a condition that is already true runs no
            // frames.
            for (int i = 0; i < frames && !done(); i++)
            {
                GameWorld.RunFrames(1, dt);
                Thread.Sleep(2);
            }
            // Checked once more after the loop, so a condition met on the last allowed frame still
            // passes.
            Assert.True(done(), "not reached in " + frames + " frames");
        }

        /// <summary>A class of DorlaVan's by name (most are internal).</summary>
        public static Type Dv(string name) { return typeof(PortalWindow).Assembly.GetType("DorlaVan." + name, true); }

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
                // Both streams are read to the end before WaitForExit, so the child is not left
                // blocked on a full pipe while the test waits for it.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A failed run shows everything it printed.
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }
    }
}

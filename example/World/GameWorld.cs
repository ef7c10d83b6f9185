// The game's part of the host: builds a small world from the example's arguments, plays what the game does
// around each frame, and reports the state that the mod computed. Each area of the game lives in its own
// file of this partial class (World/<Area>.cs) and fills its partial methods.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaVan.Example
{
    public static partial class GameWorld
    {
        public static Options Options { get; private set; }

        // the engine features that --feature set
        private static readonly HashSet<string> s_featuresGiven = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Builds the world; the plugins are already loaded.</summary>
        public static void Build(Options options)
        {
            Options = options;
            foreach (string setting in options.All("--feature"))
            {
                string[] kv = setting.Split('=');
                if (kv.Length != 2 || kv[1] != "on" && kv[1] != "off" || !Features.Set(kv[0], kv[1] == "on"))
                    throw new UsageException("--feature NAME=on|off with a known engine feature, got " + setting);
                s_featuresGiven.Add(kv[0]);
            }
            BuildNetwork(options);
            BuildTerrain(options);
            BuildLife(options);
            BuildRendering(options);
            BuildPortals(options);
            BuildCrossing(options);
            BuildFarVisuals(options);
            BuildFar(options);
        }

        /// <summary>
        /// Switches the engine features that the world shows, except where --feature or the work folder's cfg (as it was
        /// before this start) says otherwise.
        /// </summary>
        public static void ShowFeatures(bool on, params string[] names)
        {
            GameHost.ConfigBefore.TryGetValue("valheim.dorlavan.engine.cfg", out string[] cfg);
            foreach (string name in names)
                if (!s_featuresGiven.Contains(name) && (cfg == null || !cfg.Any(l => l.StartsWith(name + " =")))) Features.Set(name, on);
        }

        /// <summary>Frames run so far.</summary>
        public static int Frame { get; private set; }

        /// <summary>Runs <paramref name="count"/> frames, with what the game does before each.</summary>
        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
            {
                BeforeFrame(Frame++);
                GameHost.Frames(1, deltaTime);
            }
        }

        /// <summary>What the game does before each frame (moving the player, say), frame counted from 0.</summary>
        private static void BeforeFrame(int frame)
        {
            FrameNetwork(frame);
            FrameTerrain(frame);
            FrameLife(frame);
            FrameRendering(frame);
            FramePortals(frame);
            FrameCrossing(frame);
            FrameFar(frame);
            FrameFarVisuals(frame);
        }

        /// <summary>After the frames: saves when asked, and the like.</summary>
        public static void Finish()
        {
            FinishNetwork();
        }

        /// <summary>Lines of state that the mod computed, printed after the log.</summary>
        public static List<string> Report()
        {
            var lines = new List<string>();
            ReportNetwork(lines);
            ReportTerrain(lines);
            ReportLife(lines);
            ReportRendering(lines);
            ReportPortals(lines);
            ReportCrossing(lines);
            ReportFar(lines);
            ReportFarVisuals(lines);
            return lines;
        }

        static partial void BuildNetwork(Options options);
        static partial void FrameNetwork(int frame);
        static partial void FinishNetwork();
        static partial void ReportNetwork(List<string> lines);

        static partial void BuildTerrain(Options options);
        static partial void FrameTerrain(int frame);
        static partial void ReportTerrain(List<string> lines);

        static partial void BuildLife(Options options);
        static partial void FrameLife(int frame);
        static partial void ReportLife(List<string> lines);

        static partial void BuildRendering(Options options);
        static partial void FrameRendering(int frame);
        static partial void ReportRendering(List<string> lines);

        static partial void BuildPortals(Options options);
        static partial void FramePortals(int frame);
        static partial void ReportPortals(List<string> lines);

        static partial void BuildCrossing(Options options);
        static partial void FrameCrossing(int frame);
        static partial void ReportCrossing(List<string> lines);
        static partial void BuildFar(Options options);
        static partial void FrameFar(int frame);
        static partial void ReportFar(List<string> lines);

        static partial void BuildFarVisuals(Options options);
        static partial void FrameFarVisuals(int frame);
        static partial void ReportFarVisuals(List<string> lines);
    }
}

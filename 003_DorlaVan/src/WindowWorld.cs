/*
 * Implements IWindowWorld over the running game, answering the window manager from the portal
 * system, the player, the main camera and the game's singletons. Crossing tests whether the player
 * or the camera stands in a window's opening. LifeInView counts moving characters inside a
 * window's cached view, using a character list gathered once per frame and frustum planes kept in
 * a reused array. WeatherActive reads the environment on the far side. TargetFrameMs picks a frame
 * budget from vsync or the frame cap and the cost model's measured need, and recomputes it at most
 * once a second.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    /// Answers the window manager's questions about the game world: grouping, whether a
    /// window may show, crossings, moving life in view, weather, water level and frame budget.
    internal sealed class WindowWorld : IWindowWorld
    {
        private readonly PortalSystem _system;
        /// <summary>
        /// Characters count as life only within this many metres of the window's eye and when
        /// moving at least this fast.
        /// </summary>
        private const float LifeRange = 60f;
        private const float LifeSpeed = 0.25f;
        private int _movingCount;
        private readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// The last budget, the time it may next be recomputed, and the vsync interval multiple
        /// currently held.
        /// </summary>
        private float _targetMs = 16.7f;
        private float _targetAt = -1f;
        private int _multiple = 1;
        /// <summary>
        /// Positions of the characters moving in frame _movingFrame; only the first _movingCount
        /// entries are valid, and the array doubles when full.
        /// </summary>
        private Vector3[] _moving = new Vector3[64];
        private int _movingFrame = -1;

        internal WindowWorld(PortalSystem system)
        {
            _system = system;
        }

        public int GroupOf(PortalWindow window)
        {
            return _system.WindowGroupKey(window);
        }

        public bool CanShow(PortalWindow window)
        {
            // A window shows only while it has a partner and the system counts it live.
            return window != null && window.Partner != null && _system.IsLiveWindow(window);
        }

        public bool Crossing(PortalWindow window)
        {
            if (window == null)
            {
                return false;
            }

            PortalFrame frame = window.Frame;
            Player player = Player.m_localPlayer;
            // The player is tested a metre above its position, within 1.2 either side of the
            // plane; the camera is tested within 1.
            if (player != null && Near(frame, player.transform.position + Vector3.up, 1.2f, 0.5f))
            {
                return true;
            }

            Camera camera = _system.MainForWindows;
            return camera != null && Near(frame, camera.transform.position, 1f, 0.5f);
        }

        private static bool Near(PortalFrame frame, Vector3 at, float depth, float margin)
        {
            if (Mathf.Abs(frame.SignedDistance(at)) > depth)
            {
                return false;
            }

            // The point is turned into the frame's space and its z is dropped, so the opening
            // test, clip included, sees only its position across the plane; margin widens the
            // opening.
            return frame.ContainsLocal(Quaternion.Inverse(frame.Rotation) * (at - frame.Center), margin);
        }

        /// How many moving characters are within range and inside the window's view.
        public int LifeInView(WindowState state)
        {
            // Without a valid cache there is no view projection to test against.
            if (state == null || !state.Cache.Valid)
            {
                return 0;
            }

            int moving = Moving();
            if (moving == 0)
            {
                return 0;
            }

            WindowCache cache = state.Cache;
            // The planes come from the window's cached view projection, so the test matches that
            // view rather than the main camera's.
            GeometryUtility.CalculateFrustumPlanes(cache.VP, _planes);
            float farSq = LifeRange * LifeRange;
            int visible = 0;
            for (int i = 0; i < moving; i++)
            {
                Vector3 position = _moving[i];
                // Each point a metre above a character is treated as a sphere of radius 1.5, so it
                // counts as outside only when it lies beyond some inward-facing plane by more than
                // that radius.
                if ((position - cache.Eye).sqrMagnitude > farSq || !Inside(position + Vector3.up, 1.5f))
                {
                    continue;
                }

                visible++;
            }

            return visible;
        }

        /// All moving things in the world, gathered once per frame.
        private int Moving()
        {
            int frame = Time.frameCount;
            // All callers in one frame share one gathering. The frame is stamped before the list
            // is read, so a null list also yields zero for the rest of that frame.
            if (_movingFrame == frame)
            {
                return _movingCount;
            }

            _movingFrame = frame;
            _movingCount = 0;
            List<Character> characters = Character.GetAllCharacters();
            if (characters == null)
            {
                return 0;
            }

            for (int i = 0; i < characters.Count; i++)
            {
                Character character = characters[i];
                // The squares are compared to avoid a square root; any character slower than 0.25
                // is left out.
                if (character == null || character.GetVelocity().sqrMagnitude < LifeSpeed * LifeSpeed)
                {
                    continue;
                }

                if (_movingCount == _moving.Length)
                {
                    Array.Resize(ref _moving, _moving.Length * 2);
                }

                _moving[_movingCount++] = character.transform.position;
            }

            return _movingCount;
        }

        private bool Inside(Vector3 p, float radius)
        {
            for (int i = 0; i < _planes.Length; i++)
            {
                if (_planes[i].GetDistanceToPoint(p) < -radius)
                {
                    return false;
                }
            }

            return true;
        }

        /// The weather seen through the window, not the one over the player.
        public bool WeatherActive(PortalWindow window)
        {
            if (window == null || window.Partner == null)
            {
                return false;
            }

            EnvSetup env = null;
            Camera camera = _system.MainForWindows;
            if (Plugin.FarWeather.Value && camera != null)
            {
                Vector3 cameraAt = camera.transform.position;
                // With far weather on, the camera position is carried through the window's view
                // mapping to the partner side and the environment there is picked; if none is
                // found, or the option is off, the current environment over the player is used.
                env = FarEnvironment.Pick(PortalMath.View(window.Frame, window.Partner.Frame, cameraAt, out _).MultiplyPoint3x4(cameraAt));
            }

            if (env == null)
            {
                env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            }

            // Weather counts as active when the environment is wet or has any particle systems.
            return env != null && (env.m_isWet || (env.m_psystems != null && env.m_psystems.Length > 0));
        }

        public float WaterLevel
        {
            // Falls back to 30 when the zone system is not present.
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        public float TargetFrameMs
        {
            get
            {
                float now = Time.unscaledTime;
                if (now < _targetAt)
                {
                    return _targetMs;
                }

                // Recomputed at most once a second; calls in between get the stored value.
                _targetAt = now + 1f;
                float display = 1000f / 60f;
                bool vsyncLocked = false;
                bool capped = false;
                int vsync = QualitySettings.vSyncCount;
                if (vsync > 0)
                {
                    // Under vsync the interval is the vsync count over the refresh rate, so 1 at
                    // 60 Hz gives 16.67 ms. A refresh rate of 1 or less keeps the 60 Hz default
                    // and is not treated as locked.
                    double refresh = Screen.currentResolution.refreshRateRatio.value;
                    if (refresh > 1d)
                    {
                        display = (float)(1000d * vsync / refresh);
                        vsyncLocked = true;
                    }
                }
                else if (Application.targetFrameRate > 0)
                {
                    display = 1000f / Application.targetFrameRate;
                    capped = true;
                }

                display = Mathf.Clamp(display, 2f, 100f);
                float chosen = display;
                float need = NeedMs();
                if (vsyncLocked)
                {
                    // The fewest whole intervals that hold the need, with a little slack so an
                    // exact multiple does not round up. Need 20 at 16.67 gives 2, a 33.3 ms
                    // budget; an unknown need of -1 gives 1.
                    int next = need > 0f ? Mathf.Max(1, Mathf.CeilToInt(need / display - 0.001f)) : 1;
                    // Keeps a higher multiple until the need falls below 90% of the next lower
                    // one. At multiple 2 and 16.67 ms, a need of 15.5 keeps 2 and 14 drops to 1,
                    // so the budget does not flap.
                    if (next < _multiple && need > (_multiple - 1) * display * 0.9f)
                    {
                        next = _multiple;
                    }

                    // Caps the multiple so the budget stays within 100 ms; at 16.67 ms the cap is
                    // 5.
                    _multiple = Mathf.Clamp(next, 1, Mathf.Max(1, (int)(100f / display)));
                    chosen = display * _multiple;
                }
                else
                {
                    _multiple = 1;
                    // When the need exceeds a capped interval by more than 5%, the budget relaxes
                    // to no tighter than 60 Hz pace: a 144 cap gives 6.94 ms, and a need of 10
                    // then chooses 16.67.
                    if (capped && need > display * 1.05f)
                    {
                        chosen = Mathf.Max(display, 1000f / 60f);
                    }
                }

                _targetMs = Mathf.Clamp(chosen, 2f, 100f);
                return _targetMs;
            }
        }

        private float NeedMs()
        {
            IWindowManager manager = _system.Manager;
            WindowCostModel cost = manager != null ? manager.Cost as WindowCostModel : null;
            if (cost == null || cost.RestEmaMs < 0f)
            {
                // -1 marks no measurement; TargetFrameMs then treats the need as none.
                return -1f;
            }

            WindowPipelineSettings settings = manager.Settings;
            // The cost model's RestEmaMs plus the settings' CPU margin and CPU minimum, in
            // milliseconds.
            return cost.RestEmaMs + settings.CpuMarginMs + settings.CpuMinMs;
        }
    }
}

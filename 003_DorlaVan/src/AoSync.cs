using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DorlaVan
{
    // Ambient occlusion for the slot cameras. Each slot camera carries its own copy of the game camera's
    // `AmplifyOcclusionEffect`, its public settings taken over from the game's whenever they may have changed,
    // and switched per render by the window's tier: off, at half resolution, or with the temporal filter.
    // With `Win.FarAoTint` the copy takes the tint and strength of the far side's environment.
    //
    // Threading: the main thread only.
    internal static class AoSync
    {
        /// <summary>
        /// Every public instance field of the effect. Make copies all of them from the game
        /// camera's copy.
        /// </summary>
        private static readonly FieldInfo[] s_fields =
            typeof(AmplifyOcclusionEffect).GetFields(BindingFlags.Instance | BindingFlags.Public);

        private static readonly List<Slot> s_slots = new List<Slot>();
        private static GameCamera s_gameCamera;
        private static AmplifyOcclusionEffect s_game;
        private static bool s_gameOn;
        /// <summary>
        /// Raised whenever the settings may have changed. A slot whose Version differs is copied
        /// again in Make.
        /// </summary>
        private static int s_version;
        private static bool s_stale = true;
        private static float s_fullAt;

        private sealed class Slot
        {
            public Camera Cam;
            public AmplifyOcclusionEffect Ao;
            /// <summary>
            /// -1 so a new slot is copied on first use, since s_version is at least 1 after the
            /// first FrameSync.
            /// </summary>
            public int Version = -1;
        }

        private static Slot Find(Camera cam)
        {
            for (int i = 0; i < s_slots.Count; i++)
                if (ReferenceEquals(s_slots[i].Cam, cam)) return s_slots[i];
            return null;
        }

        internal static void Attach(Camera cam)
        {
            if (ReferenceEquals(cam, null) || Find(cam) != null) return;
            s_slots.Add(new Slot { Cam = cam });
        }

        internal static void Detach(Camera cam)
        {
            for (int i = s_slots.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(s_slots[i].Cam, cam)) continue;
                Release(s_slots[i]);
                s_slots.RemoveAt(i);
            }
        }

        // Once per frame: the game camera's occlusion, whether it is on, and slots whose camera is gone.
        internal static void FrameSync(GameCamera gameCamera, IWindowManager manager)
        {
            // With no game effect the lookup is repeated every frame until one turns up.
            if (gameCamera != s_gameCamera || s_game == null)
            {
                s_gameCamera = gameCamera;
                s_game = gameCamera != null ? gameCamera.GetComponent<AmplifyOcclusionEffect>() : null;
                s_stale = true;
            }
            s_gameOn = Plugin.AmbientOcclusion.Value && s_game != null && s_game.enabled;
            // Copies everything again every 5 seconds, even without a SettingsChanged call.
            if (Time.unscaledTime >= s_fullAt)
            {
                s_fullAt = Time.unscaledTime + 5f;   // a full copy now and then, as for the shared window camera
                s_stale = true;
            }
            if (s_stale)
            {
                s_stale = false;
                s_version++;
            }
            // Unity's == catches destroyed cameras. Find and Detach use ReferenceEquals, so they
            // still match a slot whose camera is destroyed.
            for (int i = s_slots.Count - 1; i >= 0; i--)
            {
                if (s_slots[i].Cam != null) continue;
                Release(s_slots[i]);
                s_slots.RemoveAt(i);
            }
        }

        internal static void Before(WindowState s, Camera cam)
        {
            Slot slot = Find(cam);
            if (slot == null) return;
            // With no window state the Legacy tier applies.
            TierParams p = s != null ? s.ParamsNow(Time.frameCount) : TierParams.Legacy;
            if (!s_gameOn || !p.Ao)
            {
                if (slot.Ao != null && slot.Ao.enabled) slot.Ao.enabled = false;
                return;
            }
            Make(slot);
            AmplifyOcclusionEffect ao = slot.Ao;
            // A tier can only turn half resolution or the filter on, never off against the game's
            // setting. Under DepthOnly the game's filter setting is not taken.
            ao.Downsample = p.AoHalfRes || s_game.Downsample;
            ao.FilterEnabled = p.AoTemporal || !WindowFlags.DepthOnly && s_game.FilterEnabled;
            // Must follow Make: the full copy there overwrites Tint and Intensity, and these lines
            // set them again.
            if (WindowFlags.FarAoTint) Shared(ao, s_game);
            else
            {
                ao.Tint = s_game.Tint;
                ao.Intensity = s_game.Intensity;
            }
            ao.enabled = true;
        }

        // A slot camera also renders for other windows: its occlusion stays off until the next Before.
        internal static void After(WindowState s, Camera cam)
        {
            Slot slot = Find(cam);
            if (slot != null && slot.Ao != null) slot.Ao.enabled = false;
        }

        // Makes the slot's copy ahead of time; true when one had to be made or brought up to date.
        internal static bool Prewarm(Camera cam)
        {
            Slot slot = Find(cam);
            // Returns false when occlusion is off or the copy is already at the current version.
            if (slot == null || cam == null || !s_gameOn || slot.Ao != null && slot.Version == s_version) return false;
            Make(slot);
            slot.Ao.enabled = false;
            return true;
        }

        internal static void SettingsChanged() => s_stale = true;

        /// <summary>The tint and strength of the environment the window shows: the far side's when one is
        /// applied, else the game's.</summary>
        internal static void Shared(AmplifyOcclusionEffect into, AmplifyOcclusionEffect from)
        {
            if (into == null || from == null) return;
            EnvSetup env = FarEnvironment.Applied;
            if (env != null)
            {
                FarEnvironment.AoOf(env, out Color tint, out float intensity);
                into.Tint = tint;
                into.Intensity = intensity;
                return;
            }
            into.Tint = from.Tint;
            into.Intensity = from.Intensity;
        }

        internal static void Clear()
        {
            for (int i = 0; i < s_slots.Count; i++) Release(s_slots[i]);
            s_slots.Clear();
            s_gameCamera = null;
            s_game = null;
            s_stale = true;
        }

        private static void Make(Slot slot)
        {
            if (slot.Ao == null)
            {
                // Disabled straight away, so the copy never renders until Before turns it on.
                slot.Ao = slot.Cam.gameObject.AddComponent<AmplifyOcclusionEffect>();
                slot.Ao.enabled = false;
                slot.Version = -1;
            }
            if (slot.Version == s_version || s_game == null) return;
            foreach (FieldInfo f in s_fields) f.SetValue(slot.Ao, f.GetValue(s_game));
            slot.Version = s_version;
        }

        private static void Release(Slot slot)
        {
            if (slot.Ao == null) return;
            Object.Destroy(slot.Ao);
            slot.Ao = null;
        }
    }
}

using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// How far and how soon a window matters: the distance windows render to, whether a
    /// window is on screen, and whether it is about to be, from how fast the game camera
    /// turns and moves. The camera's pace is measured once a frame, its peaks fading over a
    /// second.
    /// </summary>
    internal static class WindowReach
    {
        /// <summary>Seconds looked ahead for a window about to show.</summary>
        internal const float Lead = 0.5f;

        /// <summary>The least pace assumed: a slow turn and a walk.</summary>
        const float MinTurnRate = 60f, MinSpeed = 4f;

        /// <summary>Share of a measured peak kept after one second.</summary>
        const float Fade = 0.25f;

        static int s_frame = -1;
        static float s_at;
        static bool s_have;
        static Vector3 s_pos, s_eye, s_forward;
        static Quaternion s_rot;
        static float s_turnRate = MinTurnRate, s_speed = MinSpeed, s_halfFov = 45f;

        /// <summary>Windows farther than this (m) do not render: Window.MaxDistance, or with
        /// Win.DistantLive as far as their far end stays loaded.</summary>
        internal static float Render
        {
            get
            {
                if (WindowFlags.DistantLive && Plugin.PreloadDistance != null && Plugin.UnloadMargin != null)
                    return Plugin.PreloadDistance.Value + Plugin.UnloadMargin.Value;
                return Plugin.MaxDistance != null ? Plugin.MaxDistance.Value : 60f;
            }
        }

        /// <summary>Degrees a second the game camera turns, its recent peak.</summary>
        internal static float TurnRate { get { Measure(); return s_turnRate; } }

        /// <summary>Metres a second the game camera moves, its recent peak.</summary>
        internal static float Speed { get { Measure(); return s_speed; } }

        /// <summary>The link's window was shown or rendered this frame or the last.</summary>
        internal static bool OnScreen(PortalLink link)
        {
            var w = link != null ? link.Window : null;
            if (w == null) return false;
            int frame = Time.frameCount;
            return w.ShownAtFrame >= frame - 1 || w.RenderedAtFrame >= frame - 1;
        }

        /// <summary>The link is live, within reach of the camera and inside the view the camera can
        /// turn and move to within the lead time; a window on screen is about to show too.</summary>
        internal static bool AboutToShow(PortalLink link)
        {
            if (link == null || !link.IsActive || link.Window == null || !link.FrameSet) return false;
            if (OnScreen(link)) return true;
            Measure();
            if (!s_have) return false;
            PortalFrame f = link.Frame;
            float radius = Mathf.Max(f.HalfSize.x, f.HalfSize.y);
            Vector3 to = f.Center - s_eye;
            float distance = to.magnitude;
            float reach = Render + radius + s_speed * Lead;
            if (distance > reach) return false;
            if (distance <= radius + s_speed * Lead) return true;
            float angle = Vector3.Angle(s_forward, to);
            float spread = Mathf.Asin(Mathf.Min(1f, radius / distance)) * Mathf.Rad2Deg;
            return angle - spread <= s_halfFov + s_turnRate * Lead;
        }

        /// <summary>Which half of the far side a window shows to an eye: +1 in front of the far
        /// portal, -1 behind it. An eye in front of the portal looks through into the far
        /// portal's front.</summary>
        internal static int ShownHalf(PortalLink link, Vector3 eye)
            => link.Frame.SignedDistance(eye) >= 0f ? 1 : -1;

        /// <summary>Whether a point, widened by slack, lies in the given half of a portal's
        /// plane (+1 in front, -1 behind).</summary>
        internal static bool InHalf(PortalFrame plane, Vector3 pos, int half, float slack)
        {
            float d = plane.SignedDistance(pos);
            return half < 0 ? d - slack < 0f : d + slack > 0f;
        }

        static void Measure()
        {
            int frame = Time.frameCount;
            if (frame == s_frame) return;
            s_frame = frame;
            Camera cam = PortalSystem.Instance != null ? PortalSystem.Instance.MainForWindows : null;
            if (cam == null) cam = Utils.GetMainCamera();
            if (cam == null) { s_have = false; return; }
            Transform t = cam.transform;
            float now = Time.unscaledTime;
            Vector3 pos = t.position;
            Quaternion rot = t.rotation;
            float dt = now - s_at;
            float keep = dt > 0f ? Mathf.Pow(Fade, dt) : 1f;
            if (s_have && dt > 0f && dt < 1f)
            {
                s_turnRate = Mathf.Max(MinTurnRate, Mathf.Max(s_turnRate * keep, Quaternion.Angle(s_rot, rot) / dt));
                s_speed = Mathf.Max(MinSpeed, Mathf.Max(s_speed * keep, (pos - s_pos).magnitude / dt));
            }
            s_at = now;
            s_pos = pos;
            s_rot = rot;
            s_eye = pos;
            s_forward = t.forward;
            s_halfFov = 0.5f * Mathf.Max(cam.fieldOfView, Camera.VerticalToHorizontalFieldOfView(cam.fieldOfView, cam.aspect));
            s_have = true;
        }
    }
}

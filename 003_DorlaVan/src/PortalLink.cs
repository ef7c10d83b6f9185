using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// Rides on vanilla portal prefabs. Finds the ZDO connection to its partner, reads the portal's collider
    /// for its frame, and gates the dorlavan in and out of the world.
    /// </summary>
    public sealed class PortalLink : MonoBehaviour
    {
        /// <summary>
        /// Holds only enabled links: OnEnable adds each one and OnDisable removes it.
        /// </summary>
        internal static readonly List<PortalLink> All = new List<PortalLink>();

        /// <summary>
        /// Created on the first Refresh that finds the link active, and destroyed in OnDestroy.
        /// </summary>
        internal PortalWindow Window;
        /// <summary>
        /// Rebuilt by Check every half second and cleared on disable, so it may lag a portal that
        /// has just loaded or unloaded.
        /// </summary>
        internal PortalLink Partner;
        /// <summary>The vanilla portal this rides on.</summary>
        internal TeleportWorld Portal;
        /// <summary>
        /// One instance for the component's whole life, changed in place by UpdateFrame and
        /// UpdateClip. The window is built on this same object, so it sees every later change.
        /// </summary>
        internal readonly PortalFrame Frame = new PortalFrame();

        ZNetView _nview;
        /// <summary>
        /// Set by Check: true only while the plugin is enabled and this portal has a valid ZDO.
        /// </summary>
        bool _real;
        float _nextCheck;
        bool _geometryLogged;

        /// <summary>
        /// The transform seen when the opening was last measured. UpdateFrame does nothing while
        /// position and rotation still match it.
        /// </summary>
        bool _frameSet;
        Vector3 _framePos;
        Quaternion _frameRot;
        /// <summary>
        /// The other mod's window component, looked up at most once. Its enabled state at that
        /// moment is kept so it can be put back.
        /// </summary>
        MonoBehaviour _ottoWindow;
        bool _ottoSearched;
        bool _ottoWasEnabled;

        /// <summary>
        /// Can be set while the partner's GameObject is not loaded, in which case Partner stays
        /// null.
        /// </summary>
        internal ZDO PartnerZdo;
        /// <summary>
        /// True when the partner ZDO exists but its own partner is not this portal's ZDO.
        /// </summary>
        internal bool OneWay;
        bool _live;
        internal FarArea FarArea;

        internal bool IsReal => _real;

        /// <summary>
        /// Both sides must point at each other, so a partner that has been relinked elsewhere
        /// breaks the link for both.
        /// </summary>
        bool Linked => _real && !OneWay && Partner != null && Partner._real && Partner.isActiveAndEnabled && Partner.Partner == this;

        /// <summary>True while the window was drawn lately or the local player stands close to the portal.</summary>
        internal bool Watched
        {
            get
            {
                if (!IsActive) return false;
                // A window drawn within the last 3 seconds counts as watched.
                if (Window != null && Time.time - Window.LastRendered < 3f) return true;
                Player player = Player.m_localPlayer;
                // 64 is 8 m squared, so a player within 8 m of the opening's centre also counts.
                return player != null && (player.transform.position - Frame.Center).sqrMagnitude < 64f;
            }
        }

        /// <summary>
        /// While true, the wall and the rim are turned off and the portal behaves as the game's
        /// own.
        /// </summary>
        internal bool Vanilla => !_real || OneWay || PartnerZdo == null;

        internal bool FrameSet => _frameSet;

        /// <summary>The partner's frame once it is known, else the stand-in end of the area if that is on.</summary>
        internal PortalFrame FarFrame => Partner != null && Partner._frameSet ? Partner.Frame
                                       : FarWorld.VirtualEndOn ? VirtualFrame : null;

        /// <summary>
        /// The Ride patch adds this component after TeleportWorld.Awake, so both components are
        /// already on the same object here.
        /// </summary>
        void Awake()
        {
            Portal = GetComponent<TeleportWorld>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>Every portal the game makes gets its link; the first starts the portal system.</summary>
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        static class Ride
        {
            /// <summary>
            /// Runs after the game's Awake. The existing-component check keeps a second Awake from
            /// adding a second link.
            /// </summary>
            static void Postfix(TeleportWorld __instance)
            {
                PortalSystem.Ensure();
                if (__instance.GetComponent<PortalLink>() == null) __instance.gameObject.AddComponent<PortalLink>();
            }
        }

        void OnEnable() => All.Add(this);

        /// <summary>
        /// Clearing Partner and _live means a link that is enabled again stays unlinked until its
        /// next Check and live update.
        /// </summary>
        void OnDisable()
        {
            All.Remove(this);
            Partner = null;
            _live = false;
            SetWindowVisible(false);
            if (_wall != null) _wall.gameObject.SetActive(false);
        }

        /// <summary>
        /// -2 marks a layer that has not been looked up yet. NameToLayer returns -1 for a missing
        /// layer, and that -1 then turns the wall and the rim off.
        /// </summary>
        static int s_wallLayer = -2;

        /// <summary>Vanilla's blocker layer, which the player and most creatures walk into. We borrow it.</summary>
        internal static int WallLayer => s_wallLayer == -2 ? s_wallLayer = LayerMask.NameToLayer("blocker") : s_wallLayer;

        MeshCollider _wall;
        Mesh _wallMesh;
        bool _wallBuilt;

        /// <summary>The solid wall across the opening, or null while it is off.</summary>
        internal Collider Wall => _wall != null && _wall.gameObject.activeSelf ? _wall : null;

        /// <summary>
        /// Keeps a thin convex slab across the opening, 0.1 m deep, while the portal is linked and
        /// measured. UpdateFrame clears _wallBuilt when the portal moves, which forces the mesh to
        /// be rebuilt.
        /// </summary>
        void UpdateWall()
        {
            if (!_real || Vanilla || !_frameSet || WallLayer < 0)
            {
                if (_wall != null && _wall.gameObject.activeSelf) _wall.gameObject.SetActive(false);
                return;
            }

            if (_wall == null)
            {
                var go = new GameObject("DorlaVanWall");
                go.layer = WallLayer;
                _wall = go.AddComponent<MeshCollider>();
                _wallBuilt = false;
            }

            if (!_wallBuilt)
            {
                const int OutlinePoints = 32;
                var points = new Vector3[OutlinePoints];
                // The outline comes back in world space. Subtracting Center and undoing Rotation
                // moves it into the wall object's local space, because the object is later placed
                // at Center with Rotation.
                Frame.Outline(points, OutlinePoints, 0f);

                var back = new Vector3[OutlinePoints * 2];
                Quaternion inverse = Quaternion.Inverse(Frame.Rotation);
                for (int i = 0; i < OutlinePoints; i++)
                {
                    Vector3 p = inverse * (points[i] - Frame.Center);
                    back[i] = new Vector3(p.x, p.y, -0.05f);
                    back[OutlinePoints + i] = new Vector3(p.x, p.y, 0.05f);
                }
                if (_wallMesh == null) _wallMesh = new Mesh { name = "DorlaVanWall" };
                _wallMesh.Clear();
                _wallMesh.vertices = back;

                // Two triangle fans, one for each face: (32 - 2) × 2 × 3 = 180 indices. The back
                // fan is wound the other way, so each face points outward.
                int[] tris = new int[(OutlinePoints - 2) * 2 * 3];
                for (int i = 0, k = 0; i < OutlinePoints - 2; i++)
                {
                    tris[k++] = 0;
                    tris[k++] = i + 1;
                    tris[k++] = i + 2;
                    tris[k++] = OutlinePoints;
                    tris[k++] = OutlinePoints + i + 2;
                    tris[k++] = OutlinePoints + i + 1;
                }
                _wallMesh.triangles = tris;

                // Clearing sharedMesh first makes the collider take the rebuilt mesh again, even
                // though the reference has not changed.
                _wall.sharedMesh = null;
                _wall.convex = true;
                _wall.sharedMesh = _wallMesh;
                _wallBuilt = true;
            }

            Transform t = _wall.transform;
            // The transform is written only when it differs, which avoids moving the physics
            // object every frame.
            if (t.position != Frame.Center || t.rotation != Frame.Rotation) t.SetPositionAndRotation(Frame.Center, Frame.Rotation);
            if (!_wall.gameObject.activeSelf) _wall.gameObject.SetActive(true);
        }

        // What this portal may look through: the shared opening once its partner's shape is known,
        // until then the area's placeholder end, so the viewer is the right size on the first frame.
        object _clipPartner;
        internal static int LabClipsVirtual, LabClipsKept;

        // What the mouth was up against the last time the mask was actually built.
        PortalFrame _clipStood;
        /// <summary>
        /// A snapshot of both frames at the last build. UpdateClip compares against it to skip
        /// rebuilding.
        /// </summary>
        Vector3 _clipAt, _clipFarAt;
        Quaternion _clipRot, _clipFarRot;
        float _clipDrop, _clipFarDrop;

        void UpdateClip()
        {
            PortalLink partner = Partner;
            PortalFrame far = partner != null && partner._frameSet ? partner.Frame
                             : FarWorld.VirtualEndOn ? VirtualFrame : null;
            object link = partner != null && partner._frameSet ? (object)partner : far;

            // With nothing to clip against, the whole opening is used and the view is not scaled.
            if (far == null || !_frameSet)
            {
                Frame.Clip = null;
                Frame.ViewFit = 1f;
                _clipPartner = null;
                return;
            }

            PortalFrame mine = Frame;
            // Nothing moved on either side since the last build, so the clip and the view fit
            // still hold.
            if (link == _clipPartner && mine.Center == _clipAt && mine.Rotation == _clipRot && mine.BaseDrop == _clipDrop
                && far.Center == _clipFarAt && far.Rotation == _clipFarRot && far.BaseDrop == _clipFarDrop) return;

            bool real = link == (object)partner;
            if (FarWorld.VirtualEndOn && _clipPartner != null && _clipStood != null
                && mine.Center == _clipAt && mine.Rotation == _clipRot && mine.BaseDrop == _clipDrop
                && VirtualEnd.SameOpening(_clipStood, far))
            {
                // The partner's frame wobbled on its own: nothing that affects the clip changed.
                _clipPartner = link;
                _clipFarAt = far.Center; _clipFarRot = far.Rotation; _clipFarDrop = far.BaseDrop;
                LabClipsKept++;
                return;
            }
            if (!real) LabClipsVirtual++;
            // _clipStood is created on first use and holds a copy of the far opening, for the
            // SameOpening test on later calls.
            if (FarWorld.VirtualEndOn) VirtualEnd.CopyOpening(far, _clipStood ?? (_clipStood = new PortalFrame()));

            _clipPartner = link;
            _clipAt = mine.Center; _clipRot = mine.Rotation; _clipDrop = mine.BaseDrop;
            _clipFarAt = far.Center; _clipFarRot = far.Rotation; _clipFarDrop = far.BaseDrop;
            // Clip holds per-direction radii, 64 of them, for the part of this opening the far one
            // also covers. It stays null when nothing needs cutting away, which turns the rim off.
            Frame.Clip = PortalFrame.Overlap(mine, far, 64);
            PortalFrame.FitView(mine, far, out mine.ViewFit, out mine.ViewLift);
            // A new clip means the rim's shape is out of date.
            _rimBuilt = false;

            string what = real ? partner.name : "the stand-in of its far portal";
            if (mine.ViewFit < 0.999f)
                Plugin.Debug($"Portal {name}: the view onto {what} is scaled by {mine.ViewFit:0.00} from 5 m away (lift {mine.ViewLift:0.00} m)");
            if (Frame.Clip != null)
            {
                // Min and max over the clip radii, used only for the log line.
                float small = Frame.Clip.Min(), big = Frame.Clip.Max();
                Plugin.Debug($"Portal {name}: its partner {what}'s opening is smaller, only the overlap goes through ({small:0.00}..{big:0.00} m from the centre)");
            }
        }

        MeshCollider _rim;
        Mesh _rimMesh;
        bool _rimBuilt;

        /// <summary>Solid around the mouth: the part of this opening that lies outside the partner's outline.</summary>
        void UpdateRim()
        {
            // The rim exists only while a clip is in force and the link is active. Otherwise the
            // whole opening is passable apart from the wall.
            if (!_real || Vanilla || !_frameSet || Frame.Clip == null || !IsActive || WallLayer < 0)
            {
                if (_rim != null && _rim.gameObject.activeSelf) _rim.gameObject.SetActive(false);
                return;
            }

            if (_rim == null)
            {
                var go = new GameObject("DorlaVanRim");
                go.layer = WallLayer;
                _rim = go.AddComponent<MeshCollider>();
                _rimBuilt = false;
            }

            if (!_rimBuilt)
            {
                float[] radii = Frame.Clip;
                int n = radii.Length;
                var verts = new List<Vector3>();
                var tris = new List<int>();

                // Each step spans one angular segment, from direction i to the next, wrapping
                // around to 0. It fills the band between the clip radius and the real opening
                // edge.
                for (int i = 0; i < n; i++)
                {
                    int j = (i + 1) % n;
                    float a = 2f * Mathf.PI * i / n, b = 2f * Mathf.PI * j / n;
                    var da = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var db = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
                    float oa = OpeningRadius(da), ob = OpeningRadius(db);
                    // Where the opening reaches less than 2 cm past the clip at both ends of the
                    // segment, there is nothing to block and no quad is made.
                    if (oa - radii[i] < 0.02f && ob - radii[j] < 0.02f) continue;

                    // Each quad is made twice, at z = -0.05 and z = +0.05, to give the rim the
                    // same depth as the wall.
                    foreach (float z in new[] { -0.05f, 0.05f })
                    {
                        int o = verts.Count;
                        // The Vector2 points widen to Vector3 with z = 0, and the line below then
                        // sets their depth.
                        verts.Add(da * radii[i]); verts.Add(db * radii[j]); verts.Add(db * ob); verts.Add(da * oa);
                        for (int k = o; k < o + 4; k++) verts[k] = new Vector3(verts[k].x, verts[k].y, z);
                        // Both windings of the two triangles are added, so the quad is solid from
                        // either side.
                        tris.AddRange(new[] { o, o + 1, o + 2, o, o + 2, o + 3, o, o + 2, o + 1, o, o + 3, o + 2 });
                    }
                }

                if (_rimMesh == null) _rimMesh = new Mesh { name = "DorlaVanRim" };
                _rimMesh.Clear();
                _rimMesh.SetVertices(verts);
                _rimMesh.SetTriangles(tris, 0);
                _rim.sharedMesh = null;
                // The rim is a ring with a hole in it; a convex collider would fill that hole.
                _rim.convex = false;
                _rim.sharedMesh = _rimMesh;
                _rimBuilt = true;
            }

            Transform t = _rim.transform;
            if (t.position != Frame.Center || t.rotation != Frame.Rotation) t.SetPositionAndRotation(Frame.Center, Frame.Rotation);
            if (!_rim.gameObject.activeSelf) _rim.gameObject.SetActive(true);
        }

        float OpeningRadius(Vector2 d)
        {
            // Bisects between 0 and 1.5 × the larger half size + 0.1 m for the point where
            // InOpening stops holding along d, and returns the last inside distance. For a 1.5 m
            // half size the range is 2.35 m, and 20 halvings bring it to about 2 µm.
            float lo = 0f, hi = Mathf.Max(Frame.HalfSize.x, Frame.HalfSize.y) * 1.5f + 0.1f;
            for (int it = 0; it < 20; it++)
            {
                float m = (lo + hi) * 0.5f;
                if (Frame.InOpening(d * m, 0f)) lo = m; else hi = m;
            }
            return lo;
        }

        PortalFrame VirtualFrame
        {
            get
            {
                // Null unless this portal's far area exists and its end has been measured.
                FarArea area = FarAreas.Of(this);
                return area != null && area.End.Known ? area.End.Frame : null;
            }
        }

        Renderer[] _own;
        float _ownAt = -10f;

        /// <summary>Renderers that are part of this portal itself. Excludes our own window quad.</summary>
        internal Renderer[] OwnRenderers()
        {
            // Cached for 5 seconds. Inactive children are included, and anything under the
            // window's root is left out.
            if (_own != null && Time.time - _ownAt < 5f) return _own;
            _ownAt = Time.time;
            Transform window = Window != null ? Window.Root.transform : null;
            return _own = GetComponentsInChildren<Renderer>(true)
                .Where(r => window == null || !r.transform.IsChildOf(window)).ToArray();
        }

        readonly List<Renderer> _nearby = new List<Renderer>();
        readonly HashSet<GameObject> _nearbyRoots = new HashSet<GameObject>();
        float _nearbyAt = -10f;
        static readonly Collider[] s_overlap = new Collider[256];

        /// <summary>Renderers of what stands near this portal, gathered at most once a second.</summary>
        internal List<Renderer> NearbyRenderers()
        {
            // Gathered at most once a second. Callers get the same list object, which is cleared
            // and refilled on the next gathering.
            if (Time.time - _nearbyAt < 1f) return _nearby;
            _nearbyAt = Time.time;
            _nearby.Clear();
            _nearbyRoots.Clear();
            // An 8 m sphere over all layers, ignoring triggers. The shared buffer holds 256
            // colliders, and any beyond that are not seen.
            int count = Physics.OverlapSphereNonAlloc(Frame.Center, 8f, s_overlap, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = s_overlap[i];
                // Terrain colliders are skipped.
                if (col == null || col.GetComponent<Heightmap>() != null) continue;
                ZNetView view = col.GetComponentInParent<ZNetView>();
                // Colliders are grouped under their networked object, or their own object when
                // there is none. The root set makes sure each object's renderers are added once.
                GameObject root = view != null ? view.gameObject : col.gameObject;
                if (!_nearbyRoots.Add(root)) continue;
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
                    if (r.gameObject.name != "DorlaVanWindow") _nearby.Add(r);
            }
            return _nearby;
        }

        /// <summary>
        /// Unity's built-in Ignore Raycast layer.
        /// </summary>
        const int IgnoreRaycastLayer = 2;

        GameObject[] _colliderObjects;
        int[] _colliderLayers;
        bool _camHidden;

        GameObject[] _frameObjects;
        int[] _frameLayers;
        bool _frameHidden;

        /// <summary>Moves the portal's trigger colliders onto the Ignore Raycast layer while the world camera works.</summary>
        internal void HideFromCamera()
        {
            // Without this guard, a second hide would save layer 2 over the real layers.
            if (_camHidden) return;

            // The list is built once, including inactive children, with one entry for each
            // GameObject so each saved layer belongs to exactly one object.
            if (_colliderObjects == null)
            {
                var seen = new List<GameObject>();
                foreach (Collider col in GetComponentsInChildren<Collider>(true))
                    if (col.isTrigger && !seen.Contains(col.gameObject)) seen.Add(col.gameObject);
                _colliderObjects = seen.ToArray();
                _colliderLayers = new int[_colliderObjects.Length];
            }
            for (int i = 0; i < _colliderObjects.Length; i++)
            {
                GameObject go = _colliderObjects[i];
                if (go == null) continue;
                // The current layer is saved on every hide, so a layer changed since the last call
                // is still restored correctly.
                _colliderLayers[i] = go.layer;
                go.layer = IgnoreRaycastLayer;
            }
            _camHidden = true;
        }

        internal void RestoreAfterCamera()
        {
            // The frame colliders are restored first and regardless of _camHidden, so this one
            // call undoes both kinds of hide.
            RestoreFrameAfterCamera();
            if (!_camHidden) return;
            for (int i = 0; i < _colliderObjects.Length; i++)
                if (_colliderObjects[i] != null) _colliderObjects[i].layer = _colliderLayers[i];
            _camHidden = false;
        }

        /// <summary>
        /// -1 means not yet measured. UpdateFrame resets it whenever the portal moves.
        /// </summary>
        float _frameMargin = -1f;

        /// <summary>How far the frame reaches past the opening, measured from the frame's own colliders.</summary>
        internal float FrameMargin
        {
            get
            {
                if (_frameMargin < 0f) _frameMargin = MeasureFrame();
                return _frameMargin;
            }
        }

        /// <summary>
        /// Casts inward over the upper half circle, at 0° to 180° in 15° steps. A hit at distance
        /// near lies reach - near from the centre; margin is that radius minus the opening's
        /// elliptical radius in that direction. With HalfSize (1, 1.5) at 0°: reach 3.5 and near
        /// 2.2 give a 1.3 m radius and a 0.3 m margin. The result is kept between 0.10 and 0.6 m.
        /// </summary>
        float MeasureFrame()
        {
            float margin = 0.10f;
            // Only enabled solid colliders are used; inactive children are left out because the
            // include-inactive flag is not passed.
            Collider[] cols = GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.enabled).ToArray();
            float reach = Mathf.Max(Frame.HalfSize.x, Frame.HalfSize.y) + 2f;

            // The frame is a ring around the opening, so readings taken straight at the opening are empty.
            // Shoot a few metres out from further along each direction instead, where the frame is.
            for (int i = 0; i <= 12; i++)
            {
                float angle = Mathf.PI * i / 12f;
                Vector3 dir = Frame.Rotation * new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                float opening = new Vector2(Mathf.Cos(angle) * Frame.HalfSize.x, Mathf.Sin(angle) * Frame.HalfSize.y).magnitude;
                var ray = new Ray(Frame.Center + dir * reach, -dir);

                float near = float.MaxValue;
                foreach (Collider col in cols)
                    if (col.Raycast(ray, out RaycastHit hit, reach) && hit.distance < near) near = hit.distance;
                // No solid part was hit in this direction, so it does not affect the margin.
                if (near >= reach) continue;

                margin = Mathf.Max(margin, reach - near - opening);
            }
            margin = Mathf.Min(margin, 0.6f);
            Plugin.Log.LogInfo($"portal frame reaches {margin:F2} m past the opening");
            return margin;
        }

        /// <summary>Moves the frame's solid colliders onto the Ignore Raycast layer while the world camera works.</summary>
        internal void HideFrameFromCamera()
        {
            // Works like HideFromCamera but for solid colliders, with its own flag and saved
            // layers, so the two can be hidden separately.
            if (_frameHidden) return;
            if (_frameObjects == null)
            {
                // Trigger colliders are left to HideFromCamera.
                var seen = new List<GameObject>();
                foreach (Collider col in GetComponentsInChildren<Collider>(true))
                    if (!col.isTrigger && !seen.Contains(col.gameObject)) seen.Add(col.gameObject);
                _frameObjects = seen.ToArray();
                _frameLayers = new int[_frameObjects.Length];
            }
            for (int i = 0; i < _frameObjects.Length; i++)
            {
                GameObject go = _frameObjects[i];
                if (go == null) continue;
                _frameLayers[i] = go.layer;
                go.layer = IgnoreRaycastLayer;
            }
            _frameHidden = true;
        }

        internal void RestoreFrameAfterCamera()
        {
            if (!_frameHidden) return;
            for (int i = 0; i < _frameObjects.Length; i++)
                if (_frameObjects[i] != null) _frameObjects[i].layer = _frameLayers[i];
            _frameHidden = false;
        }

        /// <summary>
        /// The wall and the rim live on their own GameObjects with no parent, so they would outlive
        /// the portal unless destroyed here.
        /// </summary>
        void OnDestroy()
        {
            Window?.Destroy();
            Window = null;
            if (_wall != null) Destroy(_wall.gameObject);
            if (_wallMesh != null) Destroy(_wallMesh);
            if (_rim != null) Destroy(_rim.gameObject);
            if (_rimMesh != null) Destroy(_rimMesh);
        }

        /// <summary>
        /// The steps run in this order on purpose. The partner is found first, then the frame is
        /// measured, then the clip is built, and the wall and rim come last. UpdateRim reads the
        /// Clip that UpdateClip has just set.
        /// </summary>
        internal void Refresh()
        {
            if (Time.time >= _nextCheck)
            {
                // Partner lookups are limited to twice a second.
                _nextCheck = Time.time + 0.5f;
                Check();
            }
            if (_real)
            {
                UpdateFrame();
                if (!_frameLearned && _frameSet && FarWorld.VirtualEndOn) LearnFrame();
            }
            UpdateClip();
            UpdateWall();
            UpdateRim();

            bool linked = Linked;
            RemoteAreas areas = PortalSystem.Instance != null ? PortalSystem.Instance.Areas : null;
            // When the areas ask for a recheck of the partner, a live link must pass StaysLive,
            // and a link that is not live must pass CanGoLive. Which recheck is asked depends on
            // FarFlags.LiveRecheck. Otherwise _live latches: once it is live it stays so while
            // linked, and any break in the link clears it.
            if (linked && areas != null && (FarFlags.LiveRecheck ? areas.Rechecks(PartnerZdo) : areas.SideRechecks(PartnerZdo)))
                _live = _live ? areas.StaysLive(this) : areas.CanGoLive(this);
            else
                _live = linked && (_live || (areas != null && areas.CanGoLive(this)));
            // IsActive also needs the partner to be live, so a window only appears once both ends
            // have gone live.
            bool on = IsActive;
            if (on)
            {
                if (Window == null) Window = new PortalWindow(Frame, transform, Plugin.WindowMaterial, ModelLayer());
                // Partner cannot be null here, because IsActive implies Linked. Its Window may
                // still be null if the partner has not refreshed yet.
                Window.Partner = Partner.Window;
            }
            // An active window is still hidden while the portal system is suspended.
            SetWindowVisible(on && !PortalSystem.Suspended);

            // Otto would draw its own window over ours; turn it off while ours is on.
            SetOttoWindow(!on);
        }

        void Check()
        {
            // The partner fields are cleared first, so a partner that has vanished is dropped at
            // the next check.
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            _real = Plugin.Enabled.Value && zdo != null;
            Partner = null;
            PartnerZdo = null;
            OneWay = false;

            if (!_real || ZDOMan.instance == null || ZNetScene.instance == null) return;

            ZDO far = PartnerOf(zdo);
            // When no partner ZDO is known locally, the portal server is asked for it.
            if (far == null) PortalServer.AskForPartner(zdo);
            PartnerZdo = far;

            // Null while the far portal is outside the loaded area, which leaves Partner null.
            ZNetView farView = far != null ? ZNetScene.instance.FindInstance(far) : null;
            Partner = farView != null ? farView.GetComponent<PortalLink>() : null;

            // Make sure a partner found across the load distance knows it is real, so a round trip works.
            if (Partner != null && !Partner._real) Partner.Check();

            OneWay = far != null && PartnerOf(far) != zdo;
            LogState(zdo, far, farView);
        }

        /// <summary>
        /// The lookups run in a fixed order. A PT_GoldlightGate ZDO with pt_gold_has set is matched
        /// by its stored position. Any ZDO then tries the game's portal connection. Only a ZDO of
        /// another prefab with pt_gold_back_has set falls back to its own stored position.
        /// </summary>
        internal static ZDO PartnerOf(ZDO zdo)
        {
            if (zdo == null || ZDOMan.instance == null) return null;

            if (zdo.GetPrefab() == s_goldGate && zdo.GetBool("pt_gold_has", false))
                return PortalAt(zdo.GetVec3("pt_gold_pos", Vector3.zero), zdo);
            ZDOID connected = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (connected != ZDOID.None) return ZDOMan.instance.GetZDO(connected);

            if (zdo.GetPrefab() != s_goldGate && zdo.GetBool("pt_gold_back_has", false))
                return PortalAt(zdo.GetVec3("pt_gold_back_pos", Vector3.zero), zdo);

            return null;
        }

        static ZDO PortalAt(Vector3 pos, ZDO not)
        {
            // Reads ZDOMan's private m_portalObjects by reflection and walks its lists. It returns
            // null when the field or the dictionary cannot be had.
            var map = s_portalObjects?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            if (map == null) return null;
            foreach (object list in map.Values)
                if (list is List<ZDO> zdos)
                    foreach (ZDO z in zdos)
                        if (z != not && z.IsValid() && (z.GetPosition() - pos).sqrMagnitude < 0.25f) return z;
            return null;
        }

        /// <summary>
        /// Stable name hashes, compared against the ZDO prefab hash.
        /// </summary>
        static readonly int s_woodPortal = StringExtensionMethods.GetStableHashCode("portal_wood");
        static readonly int s_goldGate = StringExtensionMethods.GetStableHashCode("PT_GoldlightGate");
        static readonly System.Reflection.FieldInfo s_portalObjects =
            HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_portalObjects");

        string _lastState;

        void LogState(ZDO zdo, ZDO far, ZNetView view)
        {
            string state = $"tag '{zdo.GetString(ZDOVars.s_tag)}', far ZDO {(far == null ? "none" : far.m_uid.ToString() + " at " + Vector3.Distance(transform.position, far.GetPosition()).ToString("0") + " m")}, " +
                $"far instance {(view != null ? "loaded" : "not loaded")}, partner points back {(Partner != null && Partner.Partner == this)}, one-way {OneWay}, active {IsActive}";
            // Check runs twice a second, so a line is logged only when the state text changes.
            if (state == _lastState) return;
            _lastState = state;
            Plugin.Debug($"Portal {zdo.m_uid} ({name}): {state}");
        }

        /// <summary>True once the far end is loaded and checked out.</summary>
        internal bool IsActive { get { return _live && Linked && Partner._live; } }

        /// <summary>True when the far world may be shown.</summary>
        internal bool CanShow { get { return IsActive; } }

        /// <summary>True when also the rules for throwing through hold.</summary>
        internal bool CanThrow { get { return IsActive && Readiness.CanThrow(this); } }

        /// <summary>True when also the rules for stepping through hold.</summary>
        internal bool CanWalk { get { return IsActive && Readiness.CanWalk(this); } }

        void SetWindowVisible(bool visible)
        {
            if (Window == null) return;
            // Both the window's own flag and its root object are switched.
            Window.Enabled = visible;
            if (Window.Root.activeSelf != visible) Window.Root.SetActive(visible);
        }

        int ModelLayer()
        {
            // The window is drawn on the model's layer, falling back to this object's layer.
            return Portal != null && Portal.m_model != null ? Portal.m_model.gameObject.layer : gameObject.layer;
        }

        /// <summary>
        /// Cleared on every new measurement, so each new frame is handed to the cache again.
        /// </summary>
        bool _frameLearned;
        string _frameSource;

        /// <summary>
        /// Works out the opening whenever the portal has moved: the wood portal as a round disc, other portals
        /// from their frame colliders or their trigger, and a default box when neither gives an answer.
        /// </summary>
        void UpdateFrame()
        {
            Transform t = transform;
            // A still portal keeps its frame, so nothing below reruns.
            if (_frameSet && t.position == _framePos && t.rotation == _frameRot) return;

            _frameSet = true;
            _framePos = t.position;
            _frameRot = t.rotation;
            // A move invalidates the frame margin and the wall mesh, which are rebuilt lazily from
            // the new frame.
            _frameMargin = -1f;
            _wallBuilt = false;
            // Only the yaw is kept, so the opening stays upright even if the portal is tilted.
            Frame.Rotation = Quaternion.Euler(0f, t.eulerAngles.y, 0f);
            // Shape is set again only by MeasureShape; the other sources leave the outline as the
            // plain round or box shape.
            Frame.Shape = null;
            string source;
            if (WoodLike())
            {
                Transform local = Portal.m_model != null ? Portal.m_model.transform : t;
                // The configured height is taken in the model's local space, so it scales and
                // turns with the model.
                Frame.Center = local.TransformPoint(new Vector3(0f, Plugin.WoodCenterHeight.Value, 0f));
                float d = Plugin.WoodDiameter.Value * 0.5f;
                Frame.HalfSize = new Vector2(d, d);
                Frame.Round = true;
                source = "wood disc";
            }
            else if (!MeasureShape(t, out source) && !TriggerBox(t, out source))
            {
                Frame.Center = t.position + Vector3.up * 1.5f;
                Frame.HalfSize = new Vector2(1.2f, 1.5f);
                Frame.Round = false;
                source = "default box";
            }

            // BaseDrop is how far the opening's centre sits above the highest solid floor found
            // under it.
            Frame.BaseDrop = Frame.Center.y - FloorHeight(t);
            _frameSource = source;
            _frameLearned = false;
            if (!_geometryLogged)
            {
                _geometryLogged = true;
                Vector3 local = t.InverseTransformPoint(Frame.Center);
                Plugin.Debug($"Portal {name} ({source}): centre local {local}, half size {Frame.HalfSize}, round {Frame.Round}, centre {Frame.BaseDrop:0.00} m above the floor, " +
                    $"partner {(Partner != null ? Partner.name : "none")} at {Vector3.Distance(t.position, Partner != null ? Partner.transform.position : t.position):0.0} m");
            }
        }

        /// <summary>Hands the measured frame to the frame cache.</summary>
        void LearnFrame()
        {
            _frameLearned = true;
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return;
            FrameCache.Learn(zdo.GetPrefab(), Utils.GetPrefabName(gameObject), transform.position, transform.rotation, Frame, _frameSource);
        }

        // Rays cast outwards from the trigger to measure the outline.
        const int ShapePoints = 48;

        float FloorHeight(Transform root)
        {
            // Starts at the portal root's height. The ray reaches 0.5 m below the root, but only
            // hits above the root can raise the floor.
            float floor = root.position.y;
            var down = new Ray(Frame.Center, Vector3.down);
            float reach = Frame.Center.y - floor + 0.5f;
            foreach (Collider col in GetComponentsInChildren<Collider>(true))
            {
                if (col.isTrigger || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                if (col.Raycast(down, out RaycastHit hit, reach) && hit.point.y > floor) floor = hit.point.y;
            }
            return floor;
        }

        static Mesh s_woodMesh;

        /// <summary>
        /// True for the wood portal, which has no frame to measure and is drawn round. Identified by its prefab,
        /// or else by its model's mesh.
        /// </summary>
        bool WoodLike()
        {
            // The prefab hash decides first. The wood mesh is looked up once and kept in a static
            // field, and the lookup is tried again while it is still null.
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo != null && zdo.GetPrefab() == s_woodPortal) return true;

            // Otherwise compare the model's mesh with the wood portal prefab's.
            if (s_woodMesh == null && ZNetScene.instance != null)
            {
                GameObject wood = ZNetScene.instance.GetPrefab("portal_wood");
                var tw = wood != null ? wood.GetComponent<TeleportWorld>() : null;
                s_woodMesh = tw != null && tw.m_model != null ? tw.m_model.GetComponent<MeshFilter>()?.sharedMesh : null;
            }
            var mesh = Portal != null && Portal.m_model != null ? Portal.m_model.GetComponent<MeshFilter>()?.sharedMesh : null;
            return mesh != null && mesh == s_woodMesh;
        }

        /// <summary>Measures the opening by casting rays from the trigger's centre out to the frame's colliders.</summary>
        bool MeasureShape(Transform root, out string source)
        {
            source = null;
            var trigger = GetComponentInChildren<TeleportWorldTrigger>(true);
            Collider col = trigger != null ? trigger.GetComponent<Collider>() : null;
            if (col == null) return false;
            // A box trigger's own centre in world space is used when there is one; otherwise the
            // centre of the collider's bounds.
            Vector3 focus = col is BoxCollider box ? box.transform.TransformPoint(box.center) : col.bounds.center;

            Collider[] cols = GetComponentsInChildren<Collider>(true)
                .Where(x => !x.isTrigger && x.enabled && x.gameObject.activeInHierarchy).ToArray();
            if (cols.Length == 0) return false;

            var distances = new float[ShapePoints];
            int onStand = 0;
            // 48 rays in the portal's plane, one every 7.5°, each checked against the solid
            // colliders up to 8 m.
            for (int i = 0; i < ShapePoints; i++)
            {
                float angle = 2f * Mathf.PI * i / ShapePoints;
                var ray = new Ray(focus, Frame.Rotation * new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f));
                float distance = float.MaxValue;
                foreach (Collider c in cols)
                    if (c.Raycast(ray, out var hit, 8f) && hit.distance < distance) distance = hit.distance;
                distances[i] = distance < float.MaxValue ? distance : -1f;
                if (distances[i] > 0f) onStand++;
            }

            // At least 60% must hit: 28.8, so 29 of 48 rays.
            if (onStand < ShapePoints * 0.6f) return false;

            // A ray that met nothing takes the larger of its nearest measured neighbours on either side.
            for (int i = 0; i < ShapePoints; i++)
                if (distances[i] < 0f)
                {
                    // Filled values are stored negative, and the search stops only at a
                    // non-negative value, so one filled ray is never used to fill another. Abs
                    // below restores the sign.
                    float near = -1f, far = -1f;
                    for (int s = 1; s < ShapePoints && near < 0f; s++) near = distances[(i - s + ShapePoints) % ShapePoints];
                    for (int s = 1; s < ShapePoints && far < 0f; s++) far = distances[(i + s) % ShapePoints];
                    distances[i] = -Mathf.Max(near, far);
                }

            float reach = 0f;
            for (int i = 0; i < ShapePoints; i++)
            {
                // Each radius gets 5 cm added, so the outline reaches slightly into the frame. A
                // 1.20 m hit becomes 1.25 m.
                distances[i] = Mathf.Abs(distances[i]) + 0.05f;
                reach = Mathf.Max(reach, distances[i]);
            }
            Frame.Center = focus;
            // HalfSize becomes the largest radius on both axes, and Shape holds each direction
            // scaled by it, so no offset is longer than 1.
            Frame.HalfSize = new Vector2(reach, reach);
            Frame.Round = true;
            var offsets = new Vector2[ShapePoints];
            for (int i = 0; i < ShapePoints; i++)
            {
                float angle = 2f * Mathf.PI * i / ShapePoints;
                offsets[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (distances[i] / reach);
            }
            Frame.Shape = offsets;
            // Indices 0, 12, 24 and 36 are the rays at 0°, 90°, 180° and 270° in the frame's
            // plane.
            source = $"measured outline ({onStand}/{ShapePoints} rays met the frame; left {distances[24]:0.00} m, right {distances[0]:0.00} m, up {distances[12]:0.00} m, down {distances[36]:0.00} m)";
            return true;
        }

        /// <summary>The fallback: from the trigger's own box or bounds.</summary>
        bool TriggerBox(Transform root, out string source)
        {
            source = null;
            var trigger = GetComponentInChildren<TeleportWorldTrigger>(true);
            Collider col = trigger != null ? trigger.GetComponent<Collider>() : null;
            if (col == null) return false;

            // The box is taken axis-aligned in the portal root's local space, then its centre is
            // moved back to world space.
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            if (col is BoxCollider box)
            {
                Vector3 e = box.size * 0.5f;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving each of the 8
                    // corners once.
                    Vector3 o = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    Vector3 p = root.InverseTransformPoint(box.transform.TransformPoint(box.center + o));
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
                source = "trigger box";
            }
            else
            {
                Bounds b = col.bounds;
                // For a non-box trigger, the two corners of its world-space bounds are moved into
                // local space.
                lo = root.InverseTransformPoint(b.min);
                hi = root.InverseTransformPoint(b.max);
                source = "trigger bounds";
            }

            var centre = (lo + hi) * 0.5f;
            Frame.Center = root.TransformPoint(new Vector3(centre.x, centre.y, centre.z));
            Frame.HalfSize = new Vector2(Mathf.Abs(hi.x - lo.x) * 0.5f, Mathf.Abs(hi.y - lo.y) * 0.5f);
            Frame.Round = false;
            // Frame is already overwritten even when this returns false; the default box then
            // overwrites it again. A trigger under 0.2 m half size on either axis is rejected.
            return Frame.HalfSize.x > 0.2f && Frame.HalfSize.y > 0.2f;
        }

        // Another mod, OttoBifrost, may put its own window component on portals. Its quad would sit over ours,
        // so its component is turned off while ours is active and put back to its saved state afterwards.

        void SetOttoWindow(bool enabled)
        {
            if (_ottoWindow == null)
            {
                // The search runs only when our window turns on, and only once. If it finds
                // nothing, the later calls return at once.
                if (!enabled && !_ottoSearched)
                {
                    _ottoSearched = true;
                    // Its window component, found by name.
                    foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
                    {
                        Type type = behaviour.GetType();
                        if (type.Name == "PortalWindow" && type.Namespace != null && type.Namespace.StartsWith("OttoBifrost"))
                        {
                            _ottoWindow = behaviour;
                            _ottoWasEnabled = behaviour.enabled;
                            break;
                        }
                    }
                    if (_ottoWindow == null) return;
                }
                else return;
            }

            // The other mod's window is off while ours is on. Afterwards it goes back to the state
            // it had when it was found.
            bool want = enabled && _ottoWasEnabled;
            if (_ottoWindow.enabled != want) _ottoWindow.enabled = want;

            if (!enabled)
            {
                // It may have drawn its quad already; hide that too.
                Transform model = Portal != null && Portal.m_model != null ? Portal.m_model.transform : transform;
                // Only the model's direct children are checked for a quad with that name.
                foreach (Transform t in model)
                    if (t.name == "OttoBifrostWindow" && t.TryGetComponent<MeshRenderer>(out var mesh) && mesh.enabled)
                        mesh.enabled = false;
            }
        }
    }
}

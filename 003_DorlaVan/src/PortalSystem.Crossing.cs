/*
 * Camera, physics and crossing hooks for a portal scene: reflection-probe renders get a separate
 * pass, and the main camera renders the portal windows once per frame. When the camera has passed
 * through a portal this frame, the main camera borrows the far side's globals, followers, weather
 * and player pose, and MainPostRender restores each one behind its own flag. FixedUpdate moves
 * owned creatures whose centres cross a live portal between physics steps. A grid lists bodies
 * straddling a portal into _crossing, stamped with _crossingFrame. CopyCrossing and CarryToGame
 * move those bodies' direct children for one draw, and PutBack undoes the moves in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using DorlaVan.Api;
using DorlaVan.Engine;
using UnityEngine;
using AntialiasingMode = UnityEngine.PostProcessing.AntialiasingModel.Method;
using PPBehaviour = UnityEngine.PostProcessing.PostProcessingBehaviour;


namespace DorlaVan
{
    public sealed partial class PortalSystem : MonoBehaviour
    {
        /// <summary>
        /// Before a camera culls. Reflection probes get their own pass. For the main camera the
        /// previous frame's borrowed state is restored, the windows are rendered once per frame,
        /// and when the camera stands through a portal the far side's state is borrowed for its draw.
        /// </summary>
        private void MainPreCull(Camera cam)
        {
            // Reflection cameras are handled here and return early, so a probe render never
            // renders windows or borrows far-side state.
            if (cam != null && cam.cameraType == CameraType.Reflection)
            {
                if (WindowFlags.VanillaLook)
                {
                    // The probe flag stays set until ProbeRenderDone clears it, either in the
                    // probe's post render or at the next main-camera pre-cull.
                    Shader.SetGlobalFloat(s_probeRender, 1f);
                    _probeRenderSet = true;
                }
                // _probeShowing records whether the reflections pass changed anything, so
                // MainPostRender only undoes it in that case.
                _probeShowing = _reflections.PreCull(this, cam);
                return;
            }
            if (cam == null || cam != _main || _gameCamera == null) return;
            if (_probeRenderSet) ProbeRenderDone();
            // The post-render restore runs first, so state still borrowed from an earlier draw is
            // put back before this frame borrows again; each restore step is guarded by its own
            // flag or list.
            MainPostRender(_main);
            Matrix4x4 jp = cam.projectionMatrix;
            Matrix4x4 jn = cam.nonJitteredProjectionMatrix;
            // Antialiasing jitter appears as an offset in the m02 and m12 entries, so any
            // difference from the unjittered matrix means this frame's projection is jittered.
            JitteredAtPreCull = jp.m02 != jn.m02 || jp.m12 != jn.m12;
            CheckJitter(cam, jp, jn);
            // Comparing with Time.frameCount makes window rendering happen at most once per frame,
            // even if this hook fires again for the main camera.
            if (_windowsFrame != Time.frameCount)
            {
                _windowsFrame = Time.frameCount;
                // The jitter is half the projection offset difference, scaled: m02 entries of
                // 0.004 and 0.002 give x = 0.001 × LabJitterScale.
                _settings.Jitter = new Vector2((jp.m02 - jn.m02) * 0.5f,
                                               (jp.m12 - jn.m12) * 0.5f) * LabJitterScale;
                // An exception is caught so the rest of the frame still runs; _errorLogAt, shared
                // with shaft planning, limits logging to one error every ten seconds.
                try { RenderWindows(_gameCamera); }
                catch (Exception e)
                {
                    if (Time.unscaledTime >= _errorLogAt)
                    {
                        _errorLogAt = Time.unscaledTime + 10f;
                        Plugin.Log.LogError("Window rendering failed: " + e);
                    }
                }
                if (_shadowResLight != null) ShadowResAfter();
                // _playerCrossedFrame equals this frame only when the player crossed in it, so
                // arrival is reported once per crossing.
                if (_playerCrossedFrame == Time.frameCount && Plugin.FarWeather.Value) FarEnvironment.Arrived(cam.transform.position);
                TraceFrame();
                try { PlanShafts(cam); }
                catch (Exception e)
                {
                    // After a failed plan, the chain count, the masks and the shaft frame stamp
                    // are cleared; -1 never equals a frame count, so no half-built plan is used.
                    _chainCount = 0;
                    _shaftsFrame = -1;
                    _shaftMasks.Clear();
                    if (Time.unscaledTime >= _errorLogAt)
                    {
                        _errorLogAt = Time.unscaledTime + 10f;
                        Plugin.Log.LogError("Win.FarShafts: planning the window suns failed: " + e);
                    }
                }
            }

            // Bodies straddling a portal are listed for the game camera's draw first, then the
            // base view and audio update, then the listed bodies are moved.
            if (_crossing.Count > 0) CrossingToGame(cam);
            // The base view is hidden when the system is suspended or when the camera is through a
            // portal this frame.
            BaseView.Hide(this, cam, Suspended || CameraThroughFrame == Time.frameCount);
            _audio.Update(this, cam);
            if (_crossToGame.Count > 0) CarryToGame();

            // Everything below borrows far-side state only for a through-portal, unsuspended
            // frame; every borrow sets the flag or field that MainPostRender checks.
            if (CameraThroughFrame != Time.frameCount || Suspended) return;
            ProxyDraw.GameCameraThrough(cam);
            if (ZNet.instance != null)
            {
                // The current global value is saved first, so MainPostRender can write it back
                // after the draw.
                _mainNetRefPos = Shader.GetGlobalVector(s_netRefPos);
                _mainNetRefMoved = true;
                Shader.SetGlobalVector(s_netRefPos, CameraMatrix.MultiplyPoint3x4(
                    ZNet.instance.GetReferencePosition()));
            }
            // RestorePlayerGlobals in MainPostRender runs without a flag, so this move is undone
            // after every draw.
            MovePlayerGlobals(CameraMatrix);
            if (Player.m_localPlayer != null && !LabNoSkyOcclusion)
                _sky.Show(s_mainSkyView,
                    CameraMatrix.MultiplyPoint3x4(Player.m_localPlayer.transform.position));
            if (!LabFollowersStay)
            {
                // Followers are moved by CameraMatrix relative to the camera's position;
                // _mainFollowersMoved makes MainPostRender restore them.
                MoveFollowers(CameraMatrix, cam.transform.position);
                _mainFollowersMoved = true;
            }
            if (Plugin.FarWeather.Value)
            {
                FarEnvironment.Apply(cam.transform.position);
                _mainEnvApplied = true;
                FarMist.Show(cam.transform.position);
            }

            // The player's visual is moved along with the camera; MainPostRender puts it back.
            if (!Plugin.ShowPlayer.Value) return;
            var player = Player.m_localPlayer;
            var visual = player != null ? player.GetVisual() : null;
            if (visual == null) return;
            // The visual's world pose is saved, and a non-null _mainMovedVisual tells
            // MainPostRender to put it back.
            _mainMovedVisual = visual.transform;
            _mainVisualPos = _mainMovedVisual.position;
            _mainVisualRot = _mainMovedVisual.rotation;
            // The position is mapped as a point, and the mapping's rotation is applied on the left
            // so it turns the visual in world space.
            _mainMovedVisual.SetPositionAndRotation(CameraMatrix.MultiplyPoint3x4(_mainVisualPos),
                PortalMath.Rotation(CameraMatrix) * _mainVisualRot);
        }

        /// <summary>Counts a frame the game's antialiasing jitter was not this frame's at the
        /// windows' preparation: the window camera borrows the main camera's jitter at that
        /// moment.</summary>
        private void CheckJitter(Camera cam, in Matrix4x4 jp, in Matrix4x4 jn)
        {
            // The post-processing component is cached per camera and fetched again when the camera
            // changes or the cached one is gone.
            if (cam != _taaCamera || _taaPost == null)
            {
                _taaCamera = cam;
                _taaPost = cam.GetComponent<PPBehaviour>();
            }
            var post = _taaPost;
            // Frames without running post-processing, or with an interrupting debug view, are not
            // counted, so only frames where TAA can act are measured.
            if (post == null || !post.enabled || post.profile == null
                || post.profile.debugViews.willInterrupt) return;
            var taa = s_taa(post);
            if (taa == null || taa.model == null || !taa.active) return;
            // JitterTaaFrames counts frames with active TAA, and JitterMisses counts those among
            // them whose jitter differed from this frame's.
            JitterTaaFrames++;
            // A squared difference under 1e-10 means the two vectors lie within 1e-5 of each other
            // and the frame counts as a match.
            if ((new Vector2((jp.m02 - jn.m02) * 0.5f,
                             (jp.m12 - jn.m12) * 0.5f) - taa.jitterVector).sqrMagnitude < 1e-10f)
                return;
            JitterMisses++;
            JitterLastMissFrame = Time.frameCount;
            // The warning is tied to exactly the 60th miss, so it is logged once per run of the
            // counter.
            if (JitterMisses == 60)
                Plugin.Log.LogWarning("The game's antialiasing jitter was not yet this frame's "
                    + "when the portal windows rendered (60 frames so far): windows may shimmer "
                    + "or trail when the camera turns.");
        }

        private void ProbeRenderDone()
        {
            Shader.SetGlobalFloat(s_probeRender, 0f);
            _probeRenderSet = false;
        }

        /// <summary>The main camera's frame is finished: the bodies carried through come back and
        /// everything borrowed for the draw is restored.</summary>
        private void MainPostRender(Camera cam)
        {
            // For a probe camera, undo the probe pass only if it borrowed state, then clear the
            // probe render flag.
            if (cam != null && cam.cameraType == CameraType.Reflection)
            {
                if (_probeShowing) _reflections.PostRender(this, cam);
                _probeShowing = false;
                if (_probeRenderSet) ProbeRenderDone();
                return;
            }
            if (cam != _main) return;
            CaptureForVirtual(cam);
            BaseView.Show();
            // Bodies carried for the game camera's draw are put back; PutBack also empties
            // _crossMain.
            if (_crossMain.Count > 0) PutBack(_crossMain);
            // Pending carries and the base view's crossing list are cleared, so a pre-cull that
            // listed bodies without carrying them leaves nothing behind.
            _crossToGame.Clear();
            BaseView.Crossing.Clear();
            if (_mainNetRefMoved)
            {
                _mainNetRefMoved = false;
                Shader.SetGlobalVector(s_netRefPos, _mainNetRefPos);
            }
            if (_mainFollowersMoved)
            {
                _mainFollowersMoved = false;
                RestoreFollowers();
            }
            RestorePlayerGlobals();
            _sky.Hide();
            FarMist.Hide();
            if (_mainEnvApplied)
            {
                _mainEnvApplied = false;
                FarEnvironment.Restore();
            }
            // A null _mainMovedVisual means the player visual was not moved this frame.
            if (_mainMovedVisual == null) return;
            _mainMovedVisual.SetPositionAndRotation(_mainVisualPos, _mainVisualRot);
            _mainMovedVisual = null;
        }

        #region State trace, for setting the portal by it

        /// <summary>Each frame: whether the camera is through a portal. On a change the temporal
        /// post effects may be reset and, when verbose, the change is logged with the camera's
        /// place and this frame's jump. A ring of recent frame notes is kept; a trace prints them
        /// and the frames that follow.</summary>
        private void TraceFrame()
        {
            bool through = CameraThroughFrame == Time.frameCount;
            // Temporal effects blend in earlier frames, which show the other side after a switch,
            // so their history can be reset on a change of side.
            if (through != _lastThrough && LabResetTemporal &&
                _main.TryGetComponent<PPBehaviour>(out var taaReset))
                taaReset.ResetTemporalEffects();
            if (through != _lastThrough && Plugin.Verbose.Value)
                Plugin.Log.LogInfo($"Camera f{Time.frameCount}: {(through ? "now behind you through the portal" : "back on your side")} at "
                    + $"{_main.transform.position:F2}"
                    + (_renderer.LastJumpFrame == Time.frameCount
                        ? $"; jump {_renderer.LastJumpLength:F2} m, off the portal pair by {_renderer.LastJumpMiss:F2} m"
                        : "; no jump of the camera this frame"));
            _lastThrough = through;
            var p = Player.m_localPlayer;
            var note = new FrameNote
            {
                Frame = Time.frameCount,
                Player = p != null ? p.transform.position : Vector3.zero,
                Eye = p != null ? p.m_eye.rotation.eulerAngles : Vector3.zero,
                Camera = _main.transform.position,
                CameraRot = _main.transform.rotation.eulerAngles,
                Through = through,
                Windows = _windows.Count,
            };
            foreach (var w in _windows)
                if (w.RenderedThisFrame) note.Rendered++;
            // While eight frames remain to trace, the ring is printed as "before" notes in frame
            // order; unused slots have Frame 0 and are skipped. The current note is not yet in the
            // ring.
            if (_traceFrames == 8)
            {
                foreach (var n in _recent.Where(n => n.Frame > 0).OrderBy(n => n.Frame))
                    LogNote("before", n);
            }
            // The ring slot is frameCount modulo its length, so with length 16, frame 35
            // overwrites frame 19 and the ring holds only the latest frames.
            _recent[Time.frameCount % _recent.Length] = note;
            // With verbose on, each frame lowers the trace count by one and prints its own note as
            // "after".
            if (_traceFrames <= 0 || !Plugin.Verbose.Value) return;
            _traceFrames--;
            LogNote("after", note);
        }

        private static void LogNote(string when, FrameNote n) =>
            Plugin.Log.LogInfo($"Trace {when} f{n.Frame}: player {n.Player:F2}, eye rot "
                + $"{n.Eye:F1}, camera {n.Camera:F2} rot {n.CameraRot:F1}, "
                + $"through portal {n.Through}, windows rendered {n.Rendered}/{n.Windows}");

        #endregion

        /// <summary>The dump hotkey requests a dump.</summary>
        private void LateUpdate()
        {
            if (Plugin.DumpKey.Value.IsDown()) _dumpRequested = true;
            KeepFarSides();
        }


        /// <summary>Smooth mode interpolates between discrete positions, which the player has only
        /// on its own camera: in a window it would blend between two different rooms.</summary>
        private void RestoreInterpolation()
        {
            // Only one body has its interpolation suspended at a time; its saved mode is written
            // back here.
            if (_interpolationBody != null)
                _interpolationBody.interpolation = _interpolationMode;
            _interpolationBody = null;
        }

        private void SuspendInterpolation(Rigidbody body)
        {
            // Any earlier suspended body is restored first, so switching bodies never leaves one
            // without interpolation.
            RestoreInterpolation();
            // A body already without interpolation is not recorded, so there is nothing to restore
            // later.
            if (body.interpolation == RigidbodyInterpolation.None) return;
            _interpolationBody = body;
            _interpolationMode = body.interpolation;
            body.interpolation = RigidbodyInterpolation.None;
        }

        private void FixedUpdate()
        {
            // Suspension lasts at most until the next physics step, which restores the mode first.
            RestoreInterpolation();
            UpdateWalls();
            // With no live portal, the tracked player and item positions are dropped, so a later
            // step has no old position to test a crossing against.
            if (Live().Count == 0)
            {
                _playerTracked = null;
                _itemLast.Clear();
                return;
            }
            UpdatePlayer();
            if (Plugin.Items.Value) UpdateItems();
            if (Plugin.WildCrossing.Value || Mechanics.IsOn(Mechanics.FriendlyCross))
                UpdateCreatures();
        }

        private void UpdateCreatures()
        {
            // _creatureNow collects this step's centres, and _creatureLast holds the previous
            // step's for the crossing test.
            _creatureNow.Clear();
            var live = FarFlags.LinkScaling ? Live() : null;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsAttached()) continue;
                // Only creatures whose network object this client owns are moved, and only
                // creatures with a rigidbody.
                if (!c.TryGetComponent<ZNetView>(out var view) || !view.IsValid() || !view.IsOwner()) continue;
                if (!c.TryGetComponent<Rigidbody>(out var body)) continue;
                if (!FarLife.MayCross(c)) continue;
                var center = c.GetCenterPoint();
                PortalLink local = null;
                foreach (var link in live ?? Live())
                {
                    var d = link.Frame.Center - center;
                    // The first live portal whose centre is within 6 m qualifies: 5.9 m does, 6 m
                    // does not.
                    if (d.sqrMagnitude < 6f * 6f) { local = link; break; }
                }
                if (local == null) continue;
                // A creature without a previous centre is only recorded this step, so its first
                // step in range cannot cross.
                if (_creatureLast.TryGetValue(c, out var last))
                {
                    var move = center - last;
                    // A move of 5 m or more between steps is not tested. The segment is then
                    // tested against every live portal, not only the nearby one.
                    if (move.sqrMagnitude < 5f * 5f)
                        foreach (var link in live ?? Live())
                            if (link.Frame.Crosses(last, center, out _, out _))
                            {
                                if (Readiness.CanThrow(link)) MoveCreature(c, body, link);
                                else Readiness.LabCreaturesHeld++;
                                // The centre is read again after the move, so the next step starts
                                // on the far side and does not see a crossing back.
                                center = c.GetCenterPoint();
                                break;
                            }
                }
                _creatureNow[c] = center;
            }
            // The dictionaries are swapped by copying, so creatures not seen this step drop out of
            // _creatureLast.
            _creatureLast.Clear();
            foreach (var kv in _creatureNow) _creatureLast[kv.Key] = kv.Value;
        }

        private void MoveCreature(Character c, Rigidbody body, PortalLink from)
        {
            // m maps the source frame onto its partner, and r is that mapping's rotation, applied
            // to every direction below.
            var m = PortalMath.Pair(from.Frame, from.Partner.Frame);
            var r = PortalMath.Rotation(m);
            var pos = body.position;
            var np = m.MultiplyPoint3x4(pos);
            body.position = np;
            // Rotating the body's orientation and velocities keeps the creature moving the same
            // way relative to the portal.
            body.rotation = r * body.rotation;
            c.transform.SetPositionAndRotation(np, body.rotation);
            body.linearVelocity = r * body.linearVelocity;
            body.angularVelocity = r * body.angularVelocity;
            s_currentVel(c) = r * s_currentVel(c);
            s_lookYaw(c) = r * s_lookYaw(c);
            s_lookDir(c) = r * s_lookDir(c);
            s_moveDir(c) = r * s_moveDir(c);
            // The peak air altitude is shifted by the height change, so the jump in height is not
            // counted as climbing or falling.
            s_maxAirAltitude(c) += np.y - pos.y;
            // Stored positions are mapped as points, so they stay consistent with the creature's
            // new place.
            s_lastPos(c) = m.MultiplyPoint3x4(s_lastPos(c));
            s_lazyPos(c) = m.MultiplyPoint3x4(s_lazyPos(c));
            s_lastGroundPoint(c) = m.MultiplyPoint3x4(s_lastGroundPoint(c));
            if (c.GetBaseAI() is { } ai)
            {
                // The cached path was built on the near side, so it is emptied and the
                // path-finding time and target are reset.
                s_aiPath(ai).Clear();
                s_aiFindPathTime(ai) = -999f;
                s_aiFindPathTarget(ai) = new Vector3(-999999f, -999999f, -999999f);
            }
            if (c.TryGetComponent<ZNetView>(out var view) && view.IsValid())
            {
                // The network object's position is set to the new point and the object is handed
                // to area tracking and the server.
                view.GetZDO().SetPosition(np);
                Areas.Track(view.GetZDO());
                PortalServer.Crossed(view.GetZDO());
                CrossedNotify(view);
            }
            ApplyWalls(c);
            // Transforms are synced so physics queries later in this step see the new pose.
            Physics.SyncTransforms();
            FarWorld.OnCrossed(from, false);
            FarLife.Moved();
            LabCreaturesThrough++;
            Plugin.Debug($"{c.name} through {from.name} -> {from.Partner.name}: {pos:F1} -> {np:F1}");
        }
        #region Things already in the world, seen through the walls

        /// <summary>Tells Sector Instances that an object moved across a portal.</summary>
        private static void CrossedNotify(ZNetView view)
        {
            SectorInstanceIndexModule.NotifyMoved(view);
        }


        /// <summary>Lists the characters, ships and carts that straddle a live portal this frame,
        /// using a grid of cells around each portal; the local player is left out. Stale body
        /// records are swept every ten seconds.</summary>
        private void ListCrossing()
        {
            _crossing.Clear();
            _crossingFrame = Time.frameCount;
            LabCrossingBodies = 0;
            // With the feature off, the body cache is dropped as well.
            if (!WindowFlags.CrossingBodies)
            {
                if (_crossBodies.Count > 0) _crossBodies.Clear();
                return;
            }
            var live = Live();
            if (live.Count == 0) return;
            float now = Time.unscaledTime;
            _crossCells.Clear();
            int entries = 0;
            for (int li = 0; li < live.Count; li++)
            {
                PortalFrame f = live[li].Frame;
                // Each portal covers a square of cells around its centre on x and z: with centre x
                // 10, reach 3 and a cell size of 4, cells 1 to 3.
                float reach = CreatureReach + Mathf.Max(f.HalfSize.x, f.HalfSize.y);
                int x0 = Mathf.FloorToInt((f.Center.x - reach) / CrossCell);
                int x1 = Mathf.FloorToInt((f.Center.x + reach) / CrossCell);
                int y0 = Mathf.FloorToInt((f.Center.z - reach) / CrossCell);
                int y1 = Mathf.FloorToInt((f.Center.z + reach) / CrossCell);
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                    {
                        // The cell chains are singly linked lists in two parallel arrays that grow
                        // by doubling.
                        if (entries == _crossNodeLink.Length)
                        {
                            Array.Resize(ref _crossNodeLink, entries * 2);
                            Array.Resize(ref _crossNodeNext, entries * 2);
                        }
                        long key = ViewCellKey(x, y);
                        _crossNodeLink[entries] = li;
                        // Each new entry points to the cell's previous head, so a cell's chain
                        // lists every portal whose square covers it, newest first.
                        _crossNodeNext[entries] = _crossCells.TryGetValue(key, out int head) ? head : -1;
                        _crossCells[key] = entries++;
                    }
            }
            var player = Player.m_localPlayer;
            var chars = Character.GetAllCharacters();
            for (int i = 0; i < chars.Count; i++)
            {
                var c = chars[i];
                if (c == null || c == player) continue;
                var tr = c.transform;
                var p = tr.position;
                // A character in a cell with no entry is not near any portal and is skipped before
                // the costlier checks.
                if (!_crossCells.TryGetValue(ViewCellKey(Mathf.FloorToInt(p.x / CrossCell),
                    Mathf.FloorToInt(p.z / CrossCell)), out int node)) continue;
                if (c.IsDead() || !c.gameObject.activeInHierarchy) continue;
                // body starts null and is shared by all of this character's tests, so BodyOf runs
                // at most once per character.
                Body body = null;
                while (node >= 0)
                {
                    // The first portal the character straddles wins, so each character is listed
                    // at most once.
                    if (Consider(tr, live[_crossNodeLink[node]], CreatureReach, now, ref body)) break;
                    node = _crossNodeNext[node];
                }
            }
            var ships = Ship.Instances;
            for (int i = 0; i < ships.Count; i++)
                if (ships[i] is Ship { } ship && ship != null) ConsiderAll(ship.transform, live, now);
            var carts = s_carts();
            if (carts != null)
                for (int i = 0; i < carts.Count; i++)
                {
                    var cart = carts[i];
                    if (cart != null && cart.isActiveAndEnabled) ConsiderAll(cart.transform, live, now);
                }
            LabCrossingBodies = _crossing.Count;
            // Every ten seconds, records whose root is destroyed or not listed for over 30 s are
            // collected and then removed, since a dictionary cannot change while being enumerated.
            if (now < _crossSweepAt) return;
            _crossSweepAt = now + 10f;
            foreach (var kv in _crossBodies)
                if (kv.Key == null || now - kv.Value.ListedAt > 30f) _crossGone.Add(kv.Key);
            for (int i = 0; i < _crossGone.Count; i++) _crossBodies.Remove(_crossGone[i]);
            _crossGone.Clear();
        }


        private void ConsiderAll(Transform root, List<PortalLink> live, float now)
        {
            Body body = null;
            for (int pi = 0; pi < live.Count; pi++)
                if (Consider(root, live[pi], VehicleReach, now, ref body)) break;
        }

        private bool Consider(Transform root, PortalLink link, float reach, float now, ref Body body)
        {
            var f = link.Frame;
            float near = reach + Mathf.Max(f.HalfSize.x, f.HalfSize.y);
            // A portal beyond reach plus its larger half size from the root is rejected before the
            // body is measured.
            if ((f.Center - root.position).sqrMagnitude > near * near) return false;
            // The bounds are fetched lazily, only once some portal is close enough.
            body ??= BodyOf(root, now);
            Vector3 c = root.TransformPoint(body.Center);
            if (!Straddles(f, root, body, c)) return false;
            _crossing.Add(new Crossing { Body = body, Link = link, Center = c });
            return true;
        }

        private static bool Straddles(PortalFrame f, Transform root, Body body, Vector3 c)
        {
            var n = f.Forward;
            var e = body.Extents;
            // The box's half-thickness along the portal normal is the sum of the absolute
            // projections of its three scaled axes: extents (1, 2, 0.5) with the normal along z
            // give 0.5.
            float extent = Mathf.Abs(Vector3.Dot(root.TransformVector(new Vector3(e.x, 0f, 0f)), n)) +
                           Mathf.Abs(Vector3.Dot(root.TransformVector(new Vector3(0f, e.y, 0f)), n)) +
                           Mathf.Abs(Vector3.Dot(root.TransformVector(new Vector3(0f, 0f, e.z)), n));
            // The centre must lie within that half-thickness plus StraddleSlack of the portal
            // plane.
            if (Mathf.Abs(f.SignedDistance(c)) > extent + StraddleSlack) return false;
            var v = Quaternion.Inverse(f.Rotation) * (c - f.Center);
            // The centre is taken into portal space, and its x and y are tested against the
            // aperture with OverMargin.
            return f.ContainsLocal(new Vector2(v.x, v.y), OverMargin);
        }

        /// <summary>The body's bounds in its root's space, from its enabled renderers; cached per
        /// root and rebuilt when the child count changes or after ten seconds.</summary>
        private Body BodyOf(Transform root, float now)
        {
            int n = root.childCount;
            // The cache is used while the child count is unchanged and the record is younger than
            // BodyRelist.
            if (_crossBodies.TryGetValue(root, out var b) && b.Children == n && now - b.ListedAt < BodyRelist)
                return b;
            if (b == null)
            {
                // Past 4096 records the whole cache is emptied, which bounds its size.
                if (_crossBodies.Count > 4096) _crossBodies.Clear();
                b = new Body { Root = root };
                _crossBodies[root] = b;
            }
            b.ListedAt = now;
            b.Children = n;
            // The parts array is reused when the child count matches.
            if (b.Parts.Length != n) b.Parts = n > 0 ? new Transform[n] : s_noParts;
            for (int i = 0; i < n; i++) b.Parts[i] = root.GetChild(i);
            root.GetComponentsInChildren(false, _crossRenderers);
            var toLocal = root.worldToLocalMatrix;
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            foreach (var r in _crossRenderers)
            {
                if (r == null || !r.enabled) continue;
                // Particle, line and trail renderers are left out of the bounds.
                if (r is ParticleSystemRenderer or LineRenderer or TrailRenderer) continue;
                var bb = r.bounds;
                var center = bb.center;
                var ext = bb.extents;
                // The three low bits of corner pick the sign on each axis: corner 5 (binary 101)
                // is +x, −y, +z.
                for (int corner = 0; corner < 8; corner++)
                {
                    var world = new Vector3(
                        center.x + ((corner & 1) != 0 ? ext.x : -ext.x),
                        center.y + ((corner & 2) != 0 ? ext.y : -ext.y),
                        center.z + ((corner & 4) != 0 ? ext.z : -ext.z));
                    // The eight world corners are taken into root space, so the box encloses the
                    // world box and can be looser for a rotated body.
                    var p = toLocal.MultiplyPoint3x4(world);
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            _crossRenderers.Clear();
            // With no usable renderer, min stays at +∞ and the body gets a box with half-extents
            // of 0.5 in root space.
            if (min.x > max.x)
            {
                b.Center = Vector3.zero;
                b.Extents = new Vector3(0.5f, 0.5f, 0.5f);
            }
            else
            {
                b.Center = (min + max) * 0.5f;
                b.Extents = (max - min) * 0.5f;
            }
            return b;
        }

        /// <summary>Moves the bodies straddling this window's portal for the window camera's draw:
        /// by the given matrix when the camera is at the window's view position, otherwise by the
        /// pair mapping. The moved parts are recorded to be put back.</summary>
        private void CopyCrossing(PortalWindow entry, Matrix4x4 m, Vector3 camPos)
        {
            // Only a list built this frame is used, and only for a window with a partner.
            if (_crossingFrame != Time.frameCount || entry.Partner == null) return;
            // Vector3 equality in Unity is approximate, so a position within about 1e-5 of the
            // view position counts as at the source.
            bool atSource = entry.HasView && entry.ViewPos == camPos;
            bool havePair = false;
            var pair = Matrix4x4.identity;
            for (int i = 0; i < _crossing.Count; i++)
            {
                var x = _crossing[i];
                if (x.Link == null || x.Link.Window != entry) continue;
                // The pair mapping is computed at most once, and only if some body needs it.
                if (!atSource && !havePair)
                {
                    pair = PortalMath.Pair(entry.Frame, entry.Partner.Frame);
                    havePair = true;
                }
                // The original poses go into _crossMoved, which holds them for putting back.
                MoveBody(x.Body, atSource ? m : pair, _crossMoved);
            }
        }

        /// <summary>When the camera is nearer the partner portal, bodies straddling a portal that
        /// are out of the camera's view are listed to be moved to where the partner shows them for
        /// the game camera's draw; they go back after it.</summary>
        private void CrossingToGame(Camera cam)
        {
            _crossToGame.Clear();
            if (_crossingFrame != Time.frameCount) return;
            var camPos = cam.transform.position;
            bool havePlanes = false;
            for (int i = 0; i < _crossing.Count; i++)
            {
                var x = _crossing[i];
                var from = x.Link;
                var into = from != null ? from.Partner : null;
                // The partner window must have rendered this frame and be registered in _byWindow.
                if (into == null || into.Window == null || !into.Window.RenderedThisFrame
                    || !_byWindow.ContainsKey(into.Window)) continue;
                // Only when the camera is strictly nearer the partner portal than the body's own
                // portal.
                if ((camPos - into.Frame.Center).sqrMagnitude >= (camPos - from.Frame.Center).sqrMagnitude)
                    continue;
                var body = x.Body;
                var root = body.Root;
                if (root == null) continue;
                if (!havePlanes)
                {
                    GeometryUtility.CalculateFrustumPlanes(cam, s_crossPlanes);
                    havePlanes = true;
                }
                // The world-axis half size of the rotated box is the sum of the absolute
                // components of its three scaled axes.
                var rx = root.TransformVector(body.Extents.x, 0f, 0f);
                var ry = root.TransformVector(0f, body.Extents.y, 0f);
                var rz = root.TransformVector(0f, 0f, body.Extents.z);
                var half = new Vector3(Mathf.Abs(rx.x) + Mathf.Abs(ry.x) + Mathf.Abs(rz.x),
                                       Mathf.Abs(rx.y) + Mathf.Abs(ry.y) + Mathf.Abs(rz.y),
                                       Mathf.Abs(rx.z) + Mathf.Abs(ry.z) + Mathf.Abs(rz.z));
                // Bodies inside the camera frustum stay where they are; only those out of view are
                // moved.
                if (GeometryUtility.TestPlanesAABB(s_crossPlanes,
                        new Bounds(root.TransformPoint(body.Center), half * 2f))) continue;
                // The stored matrix is the inverse of the partner-to-source view at the camera's
                // position.
                _crossToGame.Add((body, PortalMath.View(into.Frame, from.Frame, camPos, out _).inverse));
                BaseView.Crossing.Add(body.Root);
            }
        }

        private void CarryToGame()
        {
            // The moves are recorded in _crossMain, which MainPostRender empties through PutBack.
            for (int i = 0; i < _crossToGame.Count; i++)
                MoveBody(_crossToGame[i].Item1, _crossToGame[i].Item2, _crossMain);
            _crossToGame.Clear();
        }

        /// <summary>Only direct children count, so each part moves once; each child's scale
        /// follows the mapping's scale.</summary>
        private static void MoveBody(Body b, Matrix4x4 m,
            List<(Transform T, Vector3 Pos, Quaternion Rot, Vector3 Scale)> into)
        {
            var rot = PortalMath.Rotation(m);
            // The scale is taken from the first column's length, so a length of 1.5 multiplies
            // each child's local scale by 1.5; values within 0.0001 of 1 leave scale untouched.
            float scale = m.GetColumn(0).magnitude;
            bool scaled = Mathf.Abs(scale - 1f) > 0.0001f;
            foreach (var t in b.Parts)
            {
                // Listed parts that were destroyed or now have another parent are skipped.
                if (t == null || t.parent != b.Root) continue;
                var pos = t.position;
                var ls = t.localScale;
                var rot0 = t.rotation;
                // The original pose and scale are saved before the move, so PutBack can restore
                // them.
                into.Add((t, pos, rot0, ls));
                t.SetPositionAndRotation(m.MultiplyPoint3x4(pos), rot * rot0);
                if (scaled) t.localScale = ls * scale;
            }
            LabCrossingCopies++;
        }

        private static void PutBack(List<(Transform T, Vector3 Pos, Quaternion Rot, Vector3 Scale)> moved)
        {
            // The list is walked backwards, so if a transform was moved twice, its earliest saved
            // pose is written last and wins.
            for (int i = moved.Count - 1; i >= 0; i--)
            {
                var (t, pos, rot, scale) = moved[i];
                if (t == null) continue;
                t.SetPositionAndRotation(pos, rot);
                // localScale is written only when it differs.
                if (t.localScale != scale) t.localScale = scale;
            }
            moved.Clear();
        }
        #endregion
    }
}

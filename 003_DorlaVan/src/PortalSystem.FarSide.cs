/*
 * Renders the far side of a portal window by moving state onto the partner portal's frame before
 * the window's camera draws, then putting it all back afterwards. The moved state is shader
 * globals, objects that follow the player and their particles, terrain visibility, particle size
 * caps, the sun's shadow resolution and the player's visual. BeforeWindowRender and
 * AfterWindowRender bracket each window pass, and ShowFarSide/HideFarSide and
 * MoveFollowers/RestoreFollowers pair up through saved fields and flags. A Harmony postfix on
 * ClutterSystem.LateUpdate grows grass around the player's mapped far points, with per-link wait
 * times and a per-frame budget. Once a frame, KeepFarSides keeps weather, mists, probes and
 * particles running for the windows that are shown or about to show.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

public sealed partial class PortalSystem : MonoBehaviour
{
    /// <summary>
    /// Shifts a follower's particles by after minus before so they stay where they were while the
    /// follower jumps. The first loop restores each saved rate-over-distance multiplier once its
    /// entry is older than the previous frame or its system is gone. It walks backwards so RemoveAt
    /// does not skip entries. For example, an entry saved at frame 100 survives frame 101 and is
    /// restored at frame 102.
    /// </summary>
    internal void CarryParticles(FollowPlayer f, Vector3 before, Vector3 after)
    {
        Vector3 delta = after - before;

        for (int i = _distanceEmitters.Count - 1; i >= 0; i--)
        {
            if (_distanceEmitters[i].Item1 == null || _distanceEmitters[i].Item3 < Time.frameCount - 1)
            {
                if (_distanceEmitters[i].Item1 != null)
                {
                    ParticleSystem.EmissionModule em = _distanceEmitters[i].Item1.emission;
                    em.rateOverDistanceMultiplier = _distanceEmitters[i].Item2;
                }
                _distanceEmitters.RemoveAt(i);
            }
        }

        // Jumps shorter than 30 units (squared length under 900) carry nothing; a 20-unit move is
        // skipped. The expiry loop above still runs on these calls. The move back from
        // ResetParticleSpace has the same length, so it passes or fails this test exactly as the
        // move out did.
        if (delta.sqrMagnitude < 30f * 30f || LabNoCarry) return;

        ParticleSystem[] systems = ParticlesOf(f);
        Transform space = SpaceOf(f);
        foreach (ParticleSystem ps in systems)
        {
            if (ps == null || !ps.gameObject.activeInHierarchy) continue;
            if (!InParticleSpace(ps, space)) continue;

            ParticleSystem.EmissionModule em = ps.emission;
            // The multiplier is zeroed so the jump does not emit particles along the whole
            // distance. The value is saved together with the frame so the loop above restores it
            // later. The move back within the same frame finds the multiplier already 0 and adds
            // no second entry, so the saved value stays the original.
            if (em.rateOverDistanceMultiplier > 0f)
            {
                _distanceEmitters.Add((ps, em.rateOverDistanceMultiplier, Time.frameCount));
                em.rateOverDistanceMultiplier = 0f;
            }

            // One buffer is shared by every system; it grows to the largest maxParticles seen and
            // never shrinks.
            if (_particles.Length < ps.main.maxParticles) _particles = new ParticleSystem.Particle[ps.main.maxParticles];
            int count = ps.GetParticles(_particles);
            for (int i = 0; i < count; i++) _particles[i].position += delta;
            ps.SetParticles(_particles, count);
        }
    }

    /// <summary>
    /// Restores positions by index, so it relies on _followers not being relisted since
    /// MoveFollowers. Only MoveFollowers calls ListFollowers. The loop is bounded by both counts in
    /// case the lists differ in length.
    /// </summary>
    private void RestoreFollowers()
    {
        for (int i = 0; i < _followers.Count && i < _followerPos.Count; i++)
        {
            if (_followers[i] != null) _followers[i].transform.position = _followerPos[i];
        }
        _followerPos.Clear();
        ResetParticleSpace();
    }

    /// <summary>Moves what follows the player (weather, mists) by the mapping onto the side the view is
    /// rendered from (not those that run for a far place already), remembering where each stood; RestoreFollowers puts them back. Particles that do not
    /// move with their follower are carried along, and back by ResetParticleSpace.</summary>
    private void MoveFollowers(Matrix4x4 m, Vector3 camPos)
    {
        // Every follower, including null or placed-away ones, gets an entry in _followerPos. This
        // keeps _followerPos[i] matched to _followers[i] for RestoreFollowers.
        ListFollowers();
        _followerPos.Clear();
        _carried.Clear();
        for (int i = 0; i < _followers.Count; i++)
        {
            FollowPlayer f = _followers[i];
            if (f == null || FarEnvironment.PlacedAway(f))
            {
                _followerPos.Add(f != null ? f.transform.position : Vector3.zero);
                continue;
            }
            Transform t = f.transform;
            Vector3 before = t.position;
            _followerPos.Add(before);
            // The mapped position can have its height kept or capped. For example, before.y 40
            // mapped to 900 with m_maxYPos 500 ends at 500; with m_lockYPos set it stays at 40.
            Vector3 after = m.MultiplyPoint3x4(before);
            if (f.m_lockYPos) after.y = before.y;
            if (after.y > f.m_maxYPos) after.y = f.m_maxYPos;
            t.position = after;
            CarryParticles(f, before, after);
            _carried.Add((f, before, after));
        }
        // This flag lets ResetParticleSpace return at once when no follower was actually moved.
        _particleSpaceMoved = _carried.Count > 0;
    }

    /// <summary>The followers in the scene, listed again once a second.</summary>
    private void ListFollowers()
    {
        float now = Time.time;
        // Returns while the last listing is under a second old. A negative _followersAt forces a
        // listing.
        if (now - _followersAt < 1f && _followersAt >= 0f) return;
        _followersAt = now;
        _followers.Clear();
        _followers.AddRange(FindObjectsOfType<FollowPlayer>());
        // These caches are keyed by follower, so they are emptied once they exceed 256 entries,
        // and entries for destroyed followers do not pile up.
        if (_followerParticles.Count > 256) _followerParticles.Clear();
        if (_spaces.Count > 256) _spaces.Clear();
    }

    /// <summary>The follower's particle systems, looked up once.</summary>
    private ParticleSystem[] ParticlesOf(FollowPlayer f)
    {
        // A missing or null entry is looked up again. Inactive children are included, so systems
        // that switch on later are already cached.
        if (!_followerParticles.TryGetValue(f, out ParticleSystem[] systems) || systems == null)
            _followerParticles[f] = systems = f.GetComponentsInChildren<ParticleSystem>(true);
        return systems;
    }

    /// <summary>The space the follower's own particles move with: the follower's transform.</summary>
    private Transform SpaceOf(FollowPlayer f)
    {
        if (!_spaces.TryGetValue(f, out Transform space) || space == null)
            _spaces[f] = space = f.transform;
        return space;
    }

    /// <summary>Whether a system's particles stay where they are when the space moves: simulated in world
    /// space, or in a custom space outside it.</summary>
    private static bool InParticleSpace(ParticleSystem ps, Transform space)
    {
        // Local-space systems return false because their particles already move with the
        // transform.
        ParticleSystem.MainModule main = ps.main;
        if (main.simulationSpace == ParticleSystemSimulationSpace.World) return true;
        if (main.simulationSpace != ParticleSystemSimulationSpace.Custom) return false;
        Transform custom = main.customSimulationSpace;
        // A custom space counts as outside unless it is the follower's transform or one of its
        // children. A null custom space or a null space also counts as outside.
        return custom == null || space == null || !custom.IsChildOf(space);
    }

    /// <summary>Carries the particles MoveFollowers carried along back to where their followers stand again.</summary>
    private void ResetParticleSpace()
    {
        // The flag is cleared before carrying back so a second call in the same pass does nothing.
        if (!_particleSpaceMoved) return;
        _particleSpaceMoved = false;
        // Walks in reverse order of MoveFollowers and swaps after and before, so each follower's
        // particles get the negated delta.
        for (int i = _carried.Count - 1; i >= 0; i--)
        {
            var (f, before, after) = _carried[i];
            if (f != null) CarryParticles(f, after, before);
        }
        _carried.Clear();
    }

    /// <summary>
    /// Holds one entry per follower MoveFollowers actually moved, with its old and new positions,
    /// for ResetParticleSpace.
    /// </summary>
    private readonly List<(FollowPlayer Follower, Vector3 Before, Vector3 After)> _carried =
        new List<(FollowPlayer, Vector3, Vector3)>();

    /// <summary>
    /// Maps the network reference point, player shader globals and sky onto the far portal, then
    /// sets up terrain and weather there. The probe flag is passed inverted to the sky and turns
    /// off the once-per-area shortcut.
    /// </summary>
    private void ShowFarSide(PortalWindow entry,
        Matrix4x4 m, Vector3 camPos, bool probe = false)
    {
        // Saved every call so HideFarSide can write it back even when ZNet is missing or
        // LabNoNetRef leaves it unchanged.
        _netRefPos = Shader.GetGlobalVector(s_netRefPos);
        if (ZNet.instance != null && !LabNoNetRef)
            Shader.SetGlobalVector(s_netRefPos,
                m * PlayerToCamera.MultiplyPoint3x4(ZNet.instance.GetReferencePosition()));
        // MovePlayerGlobals saves the originals only on its first call before a restore.
        MovePlayerGlobals(m * PlayerToCamera);
        Player player = Player.m_localPlayer;
        bool wired = _byWindow.TryGetValue(entry, out PortalLink wire);
        if (player != null && !LabNoSkyOcclusion)
            _sky.Show(SkyView(entry), (m * PlayerToCamera).MultiplyPoint3x4(player.transform.position),
                !probe, WindowFlags.SkyPerArea && wired && wire != null ? Areas.Stage(wire.PartnerZdo) : 0);

        // The once-per-area shortcut needs Grouped, EnvOncePerArea, a known partner area, and the
        // camera sitting at the window's own view.
        ZDO area = wired && wire != null ? wire.PartnerZdo : null;
        bool oncePerArea = Grouped && WindowFlags.EnvOncePerArea && !probe && area != null
            && entry != null && entry.HasView && entry.ViewPos == camPos;
        // When the same area was already set up by the previous call, terrain and weather are left
        // as they are. The net reference, player globals and sky above still ran.
        if (oncePerArea && area == _setUpArea) return;
        // Any call that does not qualify clears _setUpArea, so the next qualifying call sets the
        // area up again.
        _setUpArea = oncePerArea ? area : null;

        if (oncePerArea)
        {
            FarTerrain t = Areas.TerrainFor(area);
            // KeepTerrain keeps the area's terrain shown across windows. The other branch shows
            // terrain only for this window, and HideFarSide hides it again.
            KeepTerrain(t != null && t.Built && !LabNoFarTerrain ? t : null);
        }
        else
        {
            KeepTerrain(null);
            _shownTerrain = wired ? Areas.TerrainFor(wire.PartnerZdo) : null;
            if (_shownTerrain != null && _shownTerrain.Built && !LabNoFarTerrain)
            {
                _shownTerrain.SetVisible(true);
                FarTerrain.SetMainVisible(false);
            }
            else _shownTerrain = null;
        }

        if (Plugin.FarWeather.Value)
        {
            FarEnvironment.Apply(camPos);
            FarMist.Show(camPos);
        }
    }

    /// <summary>
    /// Hides the previously kept terrain when it differs and shows t. The main terrain is toggled
    /// only when the hidden state changes. For example, passing null after an area's terrain hides
    /// that terrain and shows the main terrain again.
    /// </summary>
    private void KeepTerrain(FarTerrain t)
    {
        if (_keptTerrain != null && _keptTerrain != t) _keptTerrain.SetVisible(false);
        _keptTerrain = t;
        if (t != null) t.SetVisible(true);
        bool keeping = t != null;
        if (_gameTerrainHidden != keeping)
        {
            _gameTerrainHidden = keeping;
            FarTerrain.SetMainVisible(!_gameTerrainHidden);
        }
    }

    private bool FirstWakeThisFrame(ZDO far)
    {
        // The list is emptied on the first call of a new frame. The method returns true only the
        // first time an area is asked about in that frame, comparing with ==.
        if (_wokenFrame != Time.frameCount) { _wokenFrame = Time.frameCount; _wokenAreas.Clear(); }
        for (int i = 0; i < _wokenAreas.Count; i++)
            if (_wokenAreas[i] == far) return false;
        _wokenAreas.Add(far);
        return true;
    }

    private void MovePlayerGlobals(Matrix4x4 toView)
    {
        // Guarded so a second call before RestorePlayerGlobals cannot save already-moved values as
        // the originals.
        if (_playerGlobalsMoved) return;
        _playerPosition = Shader.GetGlobalVector(s_playerPosition);
        _playerOldPosition = Shader.GetGlobalVector(s_playerOldPosition);
        // Originals are saved and the flag is set even when no player exists, so
        // RestorePlayerGlobals writes back the unchanged values.
        _playerGlobalsMoved = true;
        if (Player.m_localPlayer == null || LabNoPlayerGlobals) return;
        Shader.SetGlobalVector(s_playerPosition, toView.MultiplyPoint3x4(_playerPosition));
        Shader.SetGlobalVector(s_playerOldPosition, toView.MultiplyPoint3x4(_playerOldPosition));
    }

    private void RestorePlayerGlobals()
    {
        if (!_playerGlobalsMoved) return;
        _playerGlobalsMoved = false;
        Shader.SetGlobalVector(s_playerPosition, _playerPosition);
        Shader.SetGlobalVector(s_playerOldPosition, _playerOldPosition);
    }

    private object SkyView(PortalWindow entry)
    {
        // With SkyPerArea, the sky is keyed by the partner window's link when one is known;
        // otherwise it is keyed by the window itself.
        return WindowFlags.SkyPerArea && entry != null && entry.Partner != null
            && _byWindow.TryGetValue(entry.Partner, out PortalLink partnerLink) && partnerLink != null
            ? (object)partnerLink : entry;
    }

    private void HideFarSide()
    {
        _sky.Hide();
        RestorePlayerGlobals();
        // When Grouped, far environment and mist are left as they are here.
        if (!Grouped) { FarEnvironment.Restore(); FarMist.Hide(); }
        if (_shownTerrain != null)
        {
            _shownTerrain.SetVisible(false);
            FarTerrain.SetMainVisible(true);
            _shownTerrain = null;
        }
        Shader.SetGlobalVector(s_netRefPos, _netRefPos);
    }

    internal void GrowGrass(ClutterSystem clutter)
    {
        Player p = Player.m_localPlayer;
        // Returns when there are no live links, clutter quality is 0, or the overworld group is
        // inactive. Live().Count being non-zero is what keeps the modulo in GrowGrassShared from
        // dividing by zero.
        if (LabNoGrass || p == null || Live().Count == 0 || (int)s_clutterQuality(clutter) == 0
            || !RenderGroupSystem.IsGroupActive(RenderGroup.Overworld)) return;
        Vector3 point = p.transform.position;
        // Links farther than the render reach plus the clutter distance cannot show grass near the
        // player, so they are skipped.
        float reach = WindowReach.Render + clutter.m_distance;
        bool ahead = FarFlags.GrassAhead;
        bool budget = FarFlags.GrassGrowBudget;
        if (ahead) { GrowGrassAhead(clutter, point, reach, budget); return; }
        if (budget) { GrowGrassShared(clutter, point, reach); return; }

        foreach (PortalLink link in Live())
        {
            if ((link.transform.position - point).sqrMagnitude > reach * reach || !link.Watched) continue;
            // _grassNext holds the earliest time to try a link again. It is set to 0 after grass
            // was generated, so the link tries again next frame; when nothing was generated, the
            // link waits half a second.
            if (_grassNext.TryGetValue(link, out float next) && Time.time < next) continue;

            Matrix4x4 toFar = PortalMath.Pair(link.Frame, link.Partner.Frame);
            Vector3 here = toFar.MultiplyPoint3x4(point);
            // Skipped while a heightmap rebuild is queued around the mapped point. No wait time is
            // set, so the link is retried the next frame.
            if (Heightmap.HaveQueuedRebuild(here, clutter.m_distance)) continue;

            bool generated = GeneratePatchesPast(clutter, here, link.Partner.Frame);
            _grassNext[link] = generated ? 0f : Time.time + 0.5f;
        }

        // Emptying the table only drops wait times, so it is a cheap bound on its size.
        if (_grassNext.Count > 64) _grassNext.Clear();
    }

    /// <summary>After the game's clutter around the player, the grass around the player's far points.</summary>
    [HarmonyPatch(typeof(ClutterSystem), "LateUpdate")]
    private static class Clutter
    {
        /// <summary>
        /// Instance may be null, in which case nothing runs.
        /// </summary>
        private static void Postfix(ClutterSystem __instance) => Instance?.GrowGrass(__instance);
    }

    /// <summary>
    /// Visits links round-robin from _grassTurn. At most GrassPerFrame links grow per frame, and
    /// after the first only while the stopwatch is under GrassBudgetMs. For example, 5 links with
    /// _grassTurn 7 are visited in the order 2, 3, 4, 0, 1.
    /// </summary>
    private void GrowGrassShared(ClutterSystem clutter, Vector3 at, float reach)
    {
        List<PortalLink> all = Live();
        int count = all.Count;
        int grew = 0;
        int start = _grassTurn % count;
        float now = Time.time;
        s_grassWatch.Restart();
        for (int n = 0; n < count; n++)
        {
            int i = (start + n) % count;
            PortalLink link = all[i];
            if ((link.transform.position - at).sqrMagnitude > reach * reach || !link.Watched) continue;
            bool growBudget = (!_grassNext.TryGetValue(link, out float next) || now >= next)
                && grew < GrassPerFrame && (grew == 0 || s_grassWatch.Elapsed.TotalMilliseconds < GrassBudgetMs);
            // A link that gets no growing turn still gets a touch-only pass, but at most once per
            // half second through _grassTouch.
            if (!growBudget && _grassTouch.TryGetValue(link, out float touch) && now < touch) continue;

            Matrix4x4 toFar = PortalMath.Pair(link.Frame, link.Partner.Frame);
            Vector3 here = toFar.MultiplyPoint3x4(at);
            if (Heightmap.HaveQueuedRebuild(here, clutter.m_distance)) continue;

            bool touchOnly = !growBudget;
            bool generated = GeneratePatchesPast(clutter, here, link.Partner.Frame, touchOnly);
            _grassTouch[link] = now + 0.5f;
            if (!growBudget) continue;
            _grassNext[link] = generated ? 0f : now + 0.5f;
            if (!generated) continue;
            grew++;
            LabGrassGrown++;
            // The next frame starts after the last link that grew, so links later in the list get
            // their turn.
            _grassTurn = i + 1;
        }
        if (_grassNext.Count > 64) _grassNext.Clear();
        if (_grassTouch.Count > 64) _grassTouch.Clear();
    }

    /// <summary>
    /// First sorts watched or about-to-show links in reach, then grows them in that order. Links in
    /// reach that are neither get a touch-only pass, at most GrassTouchesPerFrame per frame and
    /// each at most every half second.
    /// </summary>
    private void GrowGrassAhead(ClutterSystem clutter, Vector3 at, float reach, bool budget)
    {
        List<PortalLink> all = Live();
        float now = Time.time;

        int order = 0;
        int touched = 0;
        for (int i = 0; i < all.Count; i++)
        {
            PortalLink link = all[i];
            float d2 = (link.transform.position - at).sqrMagnitude;
            if (d2 > reach * reach) continue;

            bool ahead = WindowReach.AboutToShow(link);
            if (ahead || link.Watched)
            {
                // The three parallel arrays are doubled together when full, so one slot index
                // stays valid for all three.
                if (order == _growOrder.Length)
                {
                    System.Array.Resize(ref _growOrder, order * 2);
                    System.Array.Resize(ref _growDist, order * 2);
                    System.Array.Resize(ref _growAhead, order * 2);
                }
                int slot = order++;
                // Insertion sort puts about-to-show links before watched ones, and nearer before
                // farther within each group. For example, given [ahead at 100, watched at 9], a
                // new ahead link at 50 ends first: [50, 100, 9].
                while (slot > 0 && (ahead && !_growAhead[slot - 1]
                    || ahead == _growAhead[slot - 1] && d2 < _growDist[slot - 1]))
                {
                    _growOrder[slot] = _growOrder[slot - 1];
                    _growDist[slot] = _growDist[slot - 1];
                    _growAhead[slot] = _growAhead[slot - 1];
                    slot--;
                }
                _growOrder[slot] = link;
                _growDist[slot] = d2;
                _growAhead[slot] = ahead;
                continue;
            }

            if (_grassTouch.TryGetValue(link, out float t) && now < t) continue;
            if (touched >= GrassTouchesPerFrame) continue;
            touched++;
            Vector3 hereT = PortalMath.Pair(link.Frame, link.Partner.Frame).MultiplyPoint3x4(at);
            if (Heightmap.HaveQueuedRebuild(hereT, clutter.m_distance)) continue;
            GeneratePatchesPast(clutter, hereT, link.Partner.Frame, true);
            _grassTouch[link] = now + 0.5f;
            LabGrassTouched++;
        }

        int grew = 0;
        s_grassWatch.Restart();
        for (int n = 0; n < order; n++)
        {
            PortalLink link = _growOrder[n];
            // The slot is cleared so the array does not keep links alive between frames.
            _growOrder[n] = null;
            // When budget is off, every listed link may grow once its wait is over. When budget is
            // on, the same per-frame count and time limits as GrowGrassShared apply.
            bool growBudget = (!_grassNext.TryGetValue(link, out float next) || now >= next)
                && (!budget || (grew < GrassPerFrame
                    && (grew == 0 || s_grassWatch.Elapsed.TotalMilliseconds < GrassBudgetMs)));
            if (!growBudget && _grassTouch.TryGetValue(link, out float touch) && now < touch) continue;

            Matrix4x4 toFar = PortalMath.Pair(link.Frame, link.Partner.Frame);
            Vector3 here = toFar.MultiplyPoint3x4(at);
            if (Heightmap.HaveQueuedRebuild(here, clutter.m_distance)) continue;
            // Near the entry portal (within GrassByPortal), GeneratePatchesRound also grows the
            // patches behind the exit plane.
            bool full = (at - link.Frame.Center).sqrMagnitude < GrassByPortal * GrassByPortal;
            bool generated = GeneratePatchesRound(clutter, here, link.Partner.Frame, !growBudget, full, out bool behindGrown);
            _grassTouch[link] = now + 0.5f;
            if (!growBudget) continue;
            _grassNext[link] = generated ? 0f : now + 0.5f;
            if (!generated) continue;
            grew++;
            LabGrassGrown++;
            if (behindGrown || !link.Watched) LabGrassAheadGrown++;
        }
        if (_grassNext.Count > 64) _grassNext.Clear();
        if (_grassTouch.Count > 64) _grassTouch.Clear();
    }

    /// <summary>
    /// Runs the usual pass of patches past the exit plane. When full, it also runs a second pass
    /// over the complementary patches, which are skipped by the pass past the plane. behind is true
    /// only when neither touchOnly nor the first pass produced anything, and touched became true
    /// during the second pass.
    /// </summary>
    private static bool GeneratePatchesRound(ClutterSystem clutter, Vector3 center,
        PortalFrame exit, bool touchOnly, bool full, out bool behind)
    {
        behind = false;
        bool generated = GeneratePatchesPast(clutter, center, exit, touchOnly);
        if (!full) return generated;

        bool touched = touchOnly || generated;
        float patch = clutter.m_grassPatchSize;
        Vector2Int origin = clutter.GetVegPatch(center);

        // This counts the rings of patches needed to cover the clutter distance. For example,
        // distance 40 with patch size 2 gives ceil(39 / 2) = 20 rings.
        int perSide = Mathf.CeilToInt((clutter.m_distance - patch / 2f) / patch);
        float side = -Mathf.Sign(exit.SignedDistance(center));
        for (int ring = 0; ring <= perSide; ring++)
        {
            for (int x = origin.x - ring; x <= origin.x + ring; x++)
            {
                for (int y = origin.y - ring; y <= origin.y + ring; y++)
                {
                    if (Mathf.Max(Mathf.Abs(x - origin.x), Mathf.Abs(y - origin.y)) != ring) continue;
                    Vector2Int c = new(x, y);
                    if (side * exit.SignedDistance(clutter.GetVegPatchCenter(c)) >= -patch * 0.75f) continue;
                    s_generatePatch(clutter, center, c, ref touched, false);
                }
            }
        }

        behind = touched && !touchOnly && !generated;
        return generated || behind;
    }

    /// <summary>
    /// Walks square rings of grass patches outward from the patch holding center. It keeps patches
    /// on the side of the exit plane opposite center, plus a band of 0.75 patch on center's side.
    /// With touchOnly, touched starts true, so the result is always false.
    /// </summary>
    private static bool GeneratePatchesPast(ClutterSystem clutter, Vector3 center, PortalFrame exit, bool touchOnly = false)
    {
        bool touched = touchOnly;
        float patch = clutter.m_grassPatchSize;
        Vector2Int origin = clutter.GetVegPatch(center);

        int perSide = Mathf.CeilToInt((clutter.m_distance - patch / 2f) / patch);
        float side = -Mathf.Sign(exit.SignedDistance(center));

        for (int ring = 0; ring <= perSide; ring++)
        {
            for (int x = origin.x - ring; x <= origin.x + ring; x++)
            {
                for (int y = origin.y - ring; y <= origin.y + ring; y++)
                {
                    // Only cells on the ring's border are handled. For example, ring 1 spans 9
                    // cells and keeps 8.
                    if (Mathf.Max(Mathf.Abs(x - origin.x), Mathf.Abs(y - origin.y)) != ring) continue;

                    Vector2Int c = new(x, y);
                    // side flips the signed distance so that center's own side is negative.
                    // Patches deeper than 0.75 patch on that side are skipped; with patch size 2,
                    // the band is 1.5.
                    if (side * exit.SignedDistance(clutter.GetVegPatchCenter(c)) < -patch * 0.75f) continue;

                    s_generatePatch(clutter, center, c, ref touched, false);
                }
            }
        }
        return touched && !touchOnly;
    }

    /// <summary>
    /// Set only between BeforeWindowRender and AfterWindowRender.
    /// </summary>
    internal PortalWindow RenderingWindow { get; private set; }

    internal bool WindowFarPortal(PortalWindow w, out ZDOID far)
    {
        far = ZDOID.None;
        // Returns false and leaves far as ZDOID.None when the window has no link or the link has
        // no partner object.
        if (w == null || !_byWindow.TryGetValue(w, out PortalLink link) || link == null || link.PartnerZdo == null)
            return false;
        far = link.PartnerZdo.m_uid;
        return true;
    }

    internal bool RenderingPlace(out Vector3 place)
    {
        place = default;
        PortalWindow entry = RenderingWindow;
        if (entry == null || !_byWindow.TryGetValue(entry, out PortalLink link)) return false;
        // Uses the partner's frame and falls back to the link's FarFrame when there is no partner.
        PortalFrame frame = link.Partner != null ? link.Partner.Frame : link.FarFrame;
        if (frame == null) return false;
        place = frame.Center;
        return true;
    }

    /// <summary>
    /// First undoes whatever a previous window pass left moved, hidden or resized, then sets this
    /// window's far-side state. Several windows can render in one frame.
    /// </summary>
    private void BeforeWindowRender(PortalWindow entry, Matrix4x4 m, Vector3 camPos)
    {
        if (LabShadowRes > 0 || WindowFlags.ShadowRes) ShadowResBefore();
        _movedVisual = null;
        RenderingWindow = entry;
        if (_crossMoved.Count > 0) PutBack(_crossMoved);
        if (_hidden.Count > 0 || _shadowOnly.Count > 0) ShowBehindExit();
        if (_sizeChanged.Count > 0) RestoreParticleSizes();

        WindowTextures.InWindow = true;
        if (_byWindow.TryGetValue(entry, out PortalLink arrived))
        {
            // With EnvOncePerArea, each far area is woken only once per frame however many windows
            // show it.
            if (!WindowFlags.EnvOncePerArea || FirstWakeThisFrame(arrived.PartnerZdo))
                Areas.WakeFor(arrived.PartnerZdo);
            if (FarFlags.ParticleWindowGate)
                _farParticles.BeforeRender(arrived, camPos);
        }
        HideBehindExit(entry, camPos);
        ShowFarSide(entry, m, camPos);
        if (WindowFlags.FarShafts && entry.HasView && entry.ViewPos == camPos) NoteFarSun(entry);

        if (WindowFlags.FarAoTint) AoSync.Shared(_occlusion, _occlusionFrom);
        if (!LabFollowersStay) MoveFollowers(m * PlayerToCamera, camPos);
        // arrived can be null here when the window has no link; SizeParticles then only scales
        // follower particles.
        if (WindowFlags.ParticleSize) SizeParticles(arrived, camPos, !LabFollowersStay);
        if (_crossing.Count > 0) CopyCrossing(entry, m, camPos);
        Player player = Player.m_localPlayer;
        if (!Plugin.ShowPlayer.Value || player == null) return;

        Vector3 head = player.transform.position + Vector3.up;
        float distExit = Vector3.Distance(head, entry.Frame.Center);
        float distFar = Vector3.Distance(head, entry.Partner.Frame.Center);
        // The visual is moved only when the head is within 4 units of this window's portal and no
        // nearer to the partner.
        if (distExit > 4f || distExit > distFar) return;

        GameObject visual = player.GetVisual();
        if (visual == null) return;

        _movedVisual = visual.transform;
        _visualPos = _movedVisual.position;
        _visualRot = _movedVisual.rotation;
        _visualScale = _movedVisual.localScale;

        // When the camera sits at the window's own view, m is used; otherwise the visual uses the
        // plain portal pairing.
        Matrix4x4 toFar = entry.HasView && entry.ViewPos == camPos
            ? m : PortalMath.Pair(entry.Frame, entry.Partner.Frame);
        _movedVisual.SetPositionAndRotation(toFar.MultiplyPoint3x4(_visualPos),
            PortalMath.Rotation(toFar) * _visualRot);
        // The matrix's first column length scales the visual uniformly; a pairing that doubles
        // sizes gives 2.
        _movedVisual.localScale = _visualScale * toFar.GetColumn(0).magnitude;
    }

    internal PortalAudio LabAudio => _audio;
    internal int LabFarParticles => _farParticles.Count;
    internal int LabReflectionProbes => _reflections.Count;

    internal Vector3 FarPoint(PortalLink link)
    {
        Player p = Player.m_localPlayer;
        Matrix4x4 toFar = PortalMath.Pair(link.Frame, link.Partner.Frame) * PlayerToCamera;
        // Maps the player's position through the pairing. Without a player it falls back to the
        // partner portal's center.
        return p != null ? toFar.MultiplyPoint3x4(p.transform.position) : link.Partner.Frame.Center;
    }

    /// <summary>Once a frame: the far sides of the windows shown or about to show, each at its far portal with the
    /// mapping onto it, keep their weather, mists, reflection probes and particles running; the sky-occlusion pictures
    /// no window shows any more go.</summary>
    private void KeepFarSides()
    {
        _shownLinks.Clear();
        _shownPoints.Clear();
        _farPlaces.Clear();
        // The lists are emptied before this check, so while suspended nothing is listed and
        // nothing is updated.
        if (_main == null || Suspended) return;
        int frame = Time.frameCount;
        foreach (PortalLink link in Live())
        {
            PortalWindow w = link.Window;
            // A link counts when its window rendered or was shown this frame or the last, or is
            // about to show.
            if (w.RenderedAtFrame < frame - 1 && w.ShownAtFrame < frame - 1 && !WindowReach.AboutToShow(link)) continue;
            _shownLinks.Add(link);
            _shownPoints.Add(FarPoint(link));
            _farPlaces.Add((link.Partner.Frame.Center, PortalMath.Pair(link.Frame, link.Partner.Frame)));
        }
        if (Plugin.FarWeather.Value)
        {
            FarEnvironment.KeepFarWeather(_farPlaces);
            FarMist.Keep(_farPlaces);
            _reflections.Update(this, _shownLinks);
        }
        _farParticles.Update(_shownPoints, _main.transform.position);
        _sky.Sweep();
    }

    /// <summary>
    /// Must be followed by HideFarForProbe, which undoes these two steps in reverse order.
    /// </summary>
    internal void ShowFarForProbe(PortalLink link, Vector3 camPos)
    {
        Matrix4x4 m = PortalMath.Pair(link.Frame, link.Partner.Frame);
        // probe true turns off the once-per-area shortcut in ShowFarSide and is passed to the sky
        // inverted.
        ShowFarSide(link.Window, m, camPos, true);
        MoveFollowers(m * PlayerToCamera, camPos);
    }

    internal void HideFarForProbe()
    {
        RestoreFollowers();
        HideFarSide();
    }

    private void AfterWindowRender(PortalWindow entry, Matrix4x4 m, Vector3 camPos)
    {
        // _shadowResLight is set only when ShadowResBefore changed the light.
        if (_shadowResLight != null) ShadowResAfter();
        WindowTextures.InWindow = false;
        if (_sizeChanged.Count > 0) RestoreParticleSizes();
        ShowBehindExit();
        RestoreFollowers();
        HideFarSide();
        RenderingWindow = null;
        if (_crossMoved.Count > 0) PutBack(_crossMoved);
        if (_movedVisual == null) return;

        // The visual returns to the position, rotation and scale saved in BeforeWindowRender.
        _movedVisual.SetPositionAndRotation(_visualPos, _visualRot);
        _movedVisual.localScale = _visualScale;
        _movedVisual = null;
    }

    private void SizeParticles(PortalLink shown, Vector3 camPos, bool followers)
    {
        // Particle size caps are divided by the viewport's w value. Nothing changes unless w lies
        // above 0 and below 0.999; for example, w 0.5 doubles each cap.
        float f = Shader.GetGlobalVector(s_viewport).w;
        if (!(f > 0f) || f >= 1f - 0.001f || _main == null) return;
        float inv = 1f / f;

        if (shown != null && shown.Partner != null)
        {
            float tan = Mathf.Tan(_main.fieldOfView * 0.5f * Mathf.Deg2Rad) * f * 2f;
            List<SizeEntry> entries = SizeListOf(shown).Entries;
            for (int i = 0; i < entries.Count; i++)
            {
                SizeEntry s = entries[i];
                float margin = s.Radius * 2f + 10f;
                float gap = (s.Center - camPos).magnitude - margin;
                // Skips entries whose capped size, at their distance past a padding of twice the
                // radius plus 10, already spans more than twice that padding. For example, radius
                // 5, gap 100, tan 0.5 and size 1 give 50, which is more than 40, so the entry is
                // skipped.
                if (gap > 0f && 2f * margin < s.Size * gap * tan) continue;
                ParticleSystemRenderer r = s.Renderer;
                if (r == null) continue;
                r.maxParticleSize = s.Size * inv;
                _sizeChanged.Add((r, s.Size));
            }
        }
        if (!followers) return;

        // Follower sizes are read again only after ListFollowers relisted. This saves the
        // originals before any scaling.
        if (_followerSizesAt != _followersAt)
        {
            _followerSizesAt = _followersAt;
            _followerSizes.Clear();
            foreach (FollowPlayer f2 in _followers)
            {
                if (f2 == null || !_followerParticles.TryGetValue(f2, out ParticleSystem[] arr) || arr == null) continue;
                foreach (ParticleSystem p in arr)
                {
                    if (p != null && p.TryGetComponent(out ParticleSystemRenderer r))
                        _followerSizes.Add((r, r.maxParticleSize));
                }
            }
        }
        foreach ((ParticleSystemRenderer r, float was) in _followerSizes)
        {
            if (r == null) continue;
            r.maxParticleSize = was * inv;
            _sizeChanged.Add((r, was));
        }
    }

    private void RestoreParticleSizes()
    {
        LabParticlesSized += _sizeChanged.Count;
        // Walks backwards so a renderer recorded twice ends with its first-recorded, original
        // size.
        for (int i = _sizeChanged.Count - 1; i >= 0; i--)
        {
            var (r, was) = _sizeChanged[i];
            if (r != null) r.maxParticleSize = was;
        }
        _sizeChanged.Clear();
    }

    private SizeList SizeListOf(PortalLink link)
    {
        // The table is emptied when it passes 64 links, so stale links do not accumulate.
        if (!_sizeLists.TryGetValue(link, out SizeList list))
        {
            if (_sizeLists.Count > 64) _sizeLists.Clear();
            _sizeLists[link] = list = new SizeList();
        }
        float now = Time.time;
        // Returns the existing list while it is younger than SizeListSeconds, or when
        // SizeListsPerFrame relistings already ran this frame.
        if (now - list.ListedAt < SizeListSeconds) return list;
        int frame = Time.frameCount;
        if (_sizeListFrame != frame) { _sizeListFrame = frame; _sizeListsInFrame = 0; }
        if (_sizeListsInFrame >= SizeListsPerFrame) return list;
        _sizeListsInFrame++;
        list.ListedAt = now;
        ListSizes(link, list);
        return list;
    }

    private void ListSizes(PortalLink link, SizeList list)
    {
        list.Entries.Clear();
        _sizePoints.Clear();
        _sizePoints.Add(link.Partner.Frame.Center);
        // Gathers the network views within SizeReach of the partner portal's center.
        Areas.InstancesNear(_sizePoints, SizeReach(), _sizeViews, false);
        for (int i = 0; i < _sizeViews.Count; i++)
        {
            ZNetView v = _sizeViews[i];
            if (v == null) continue;
            if (!_sizeRenderers.TryGetValue(v, out ParticleSystemRenderer[] rs))
            {
                // Renderer arrays are cached per view, and the cache is emptied once it passes
                // 20000 views.
                if (_sizeRenderers.Count > 20000) _sizeRenderers.Clear();
                v.GetComponentsInChildren(true, s_renderersOf);
                rs = s_renderersOf.Count > 0 ? s_renderersOf.ToArray() : s_noRenderers;
                s_renderersOf.Clear();
                _sizeRenderers[v] = rs;
            }
            foreach (ParticleSystemRenderer r in rs)
            {
                if (r == null) continue;
                Bounds b = r.bounds;
                Vector3 e = b.extents;
                // Bounds with zero extents fall back to the transform's position and a radius of
                // 10.
                bool none = e.x == 0f && e.y == 0f && e.z == 0f;
                list.Entries.Add(new SizeEntry { Renderer = r, Size = r.maxParticleSize,
                    Center = none ? r.transform.position : b.center,
                    Radius = none ? 10f : e.magnitude });
            }
        }
        _sizeViews.Clear();
    }

    private static float SizeReach()
    {
        return RemoteAreas.AreaRadius() + 32f;
    }

    private void ShadowResBefore()
    {
        Light dir = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        if (dir == null) return;
        // The light's own value is saved only on the first change, so repeated calls before
        // ShadowResAfter keep the original.
        if (_shadowResLight == null)
        {
            _shadowResLight = dir;
            _shadowResWas = dir.shadowCustomResolution;
        }
        int res = LabShadowRes > 0 ? LabShadowRes : GameShadowRes(dir, _shadowResWas);
        // A result of 0 leaves the resolution alone, but the light is still recorded and restored
        // afterwards.
        if (res > 0) dir.shadowCustomResolution = res;
    }

    private void ShadowResAfter()
    {
        _shadowResLight.shadowCustomResolution = _shadowResWas;
        _shadowResLight = null;
    }

    /// <summary>The sun's shadow map resolution in the game: the light's own when set, else what Unity
    /// picks for a directional light from the screen size and the shadow resolution of the light or the
    /// quality level (worked out again only when those change).</summary>
    internal int GameShadowRes(Light sun, int custom)
    {
        if (custom > 0) return custom;
        int px = Mathf.Max(Screen.width, Screen.height);
        // A negative light setting means the quality settings' resolution is used.
        int quality = sun != null && (int)sun.shadowResolution >= 0
            ? (int)sun.shadowResolution : (int)QualitySettings.shadowResolution;
        if (px != _shadowResPx || quality != _shadowResQuality)
        {
            _shadowResPx = px;
            _shadowResQuality = quality;
            // For example, 1920 pixels times 1.9 is 3648, which rounds up to 4096. Quality 2 keeps
            // 4096, 1 gives 2048, 0 gives 1024 and 3 gives 8192.
            int res = Mathf.Min(Mathf.NextPowerOfTwo(Mathf.RoundToInt(px * 1.9f)), 4096);
            _shadowResGame = quality < 2 ? res >> (2 - quality) : quality == 2 ? res : Mathf.Min(res * 2, 8192);
        }
        return _shadowResGame;
    }

    /// <summary>
    /// True when CameraThroughFrame is within the last two frames.
    /// </summary>
    internal bool CameraThroughRecently => CameraThroughFrame >= Time.frameCount - 2;
}

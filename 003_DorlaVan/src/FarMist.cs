using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan;

[HarmonyPatch]
internal static class FarMist
{
    /// <summary>
    /// One far copy of a game fog, a hidden instance of the original placed through ToFar. It is
    /// either run by its own Update or ticked by hand (Manual), with warm-up steps owed in
    /// WarmLeft.
    /// </summary>
    private sealed class Copy
    {
        public ParticleMist Original;
        public ParticleMist Mist;
        public ParticleSystem Ps;
        public Renderer[] Renderers;
        public Renderer[] OriginalRenderers;
        public Matrix4x4 ToFar;
        public Vector3 Place;
        public float Until;
        public ZDOID Far = ZDOID.None;
        public int KeptFrame;
        public int Stage;
        public bool Live;
        public bool Warm = true;
        public int WarmLeft;
        public int WarmStage = 3;
        public ParticleSystem OriginalPs;
        public GameObject EnvObject;
        public bool Manual;
        public float TickAt;
        public float Owed;
        public int TickFrame = -1;
        public int ShownFrame = -100;
        public PortalLink Link;
        public bool Ahead;
        public bool Seen;
        public int PlacedFrame = -1;
        public float Dist;
        public readonly List<Twin> Twins = new List<Twin>();
    }

    // The most real time one catch-up makes good
    private const float CatchUpMax = 10f;

    /// <summary>
    /// A force field twin of one of the local player's demisters, mapped into a copy's fog.
    /// </summary>
    private sealed class Twin
    {
        public GameObject Go;
        public ParticleSystemForceField Field;
        public ParticleSystemForceField Source; // The demister's real field; settings are copied from it
        public Demister Demister; // A real, disabled Demister whose syncForceField draws this field
        public bool On;
    }

    private const int WarmSteps = 100; // ten seconds of mist built up while below the cap
    private const int TopUpSteps = 30; // three seconds built up when the next stage's window first opens
    private const double WarmBudgetMs = 1.5; // what a frame spends warming, past its first step
    private static float s_findAt;
    private static readonly List<Copy> s_copies = new List<Copy>();
    private static ParticleMist[] s_originals = Array.Empty<ParticleMist>();
    private static readonly Dictionary<Vector2Int, Heightmap.Biome> s_biomes = new Dictionary<Vector2Int, Heightmap.Biome>();
    internal static readonly HashSet<ParticleMist> Seen = new HashSet<ParticleMist>();
    /// <summary>
    /// The game's mist keeps one static instance. Make saves it before instantiating a copy and
    /// writes it back, because the copy's Awake would otherwise take that slot.
    /// </summary>
    private static readonly AccessTools.FieldRef<ParticleMist> s_instance = AccessTools.StaticFieldRefAccess<ParticleMist>(AccessTools.Field(typeof(ParticleMist), "m_instance"));
    private static readonly Action<ParticleMist> s_update = AccessTools.MethodDelegate<Action<ParticleMist>>(AccessTools.Method(typeof(ParticleMist), "Update"));
    internal static int Count => s_copies.Count;
    private static readonly List<Renderer> s_shown = new List<Renderer>();
    private static readonly List<Renderer> s_hidden = new List<Renderer>();
    private static ParticleSystem.Particle[] s_particles = Array.Empty<ParticleSystem.Particle>();
    private static readonly AccessTools.FieldRef<ParticleMist, float> s_accumulator = AccessTools.FieldRefAccess<ParticleMist, float>("m_accumulator");
    private static readonly AccessTools.FieldRef<List<Mister>> s_misters = AccessTools.StaticFieldRefAccess<List<Mister>>(AccessTools.Field(typeof(Mister), "m_instances"));
    private static ParticleMist s_cycling; // The copy Simulate is running on, until its Update has set the fog height
    internal static int LabWarming;
    internal static long LabWarmSteps;
    private static double s_warmStepMs = 1;
    private static readonly List<Mister> s_near = new List<Mister>();
    private const float TickMax = 0.2f; // The most real time one tick makes up
    internal static double InViewMistMs = 2; // A live tank's copies get this long each frame; 0 says Simulate anyway
    internal static long LabTickCycles;
    internal static long LabMistSyncWarm;
    internal static float LabMistSyncWarmMsMax;
    internal static long LabMistCatchUps;
    private const double TickBudgetMs = 1;
    private const int TickCyclesMax = 8;
    private static int s_tickFrame = -1; // Every copy of one frame shares the budget, or twelve of them cost one apiece
    private static int s_tickCycles;
    private static double s_tickMs;
    internal static long LabMistSeenPlacings;
    private static Copy s_twinsFor; // The copy Simulate is simulating, so this open door's Demister is there to be found
    private static readonly Dictionary<Vector2Int, Vector3> s_heights = new Dictionary<Vector2Int, Vector3>();
    private static readonly AccessTools.FieldRef<SE_Demister, GameObject> s_ball = AccessTools.FieldRefAccess<SE_Demister, GameObject>("m_ballInstance");
    private static readonly List<Demister> s_mine = new List<Demister>();
    private static readonly List<Demister> s_ballDemisters = new List<Demister>();
    private static int s_mineFrame = -1;
    private static readonly List<Copy> s_showing = new List<Copy>(); // What the window is showing now; its groups may differ
    private static bool s_showingValid;

    /// <summary>
    /// Runs with the places to keep: it makes, refreshes, moves and drops copies, then warms some
    /// within the frame budget. Nothing happens until the world generator, player and camera exist.
    /// </summary>
    internal static void Keep(List<(Vector3 Around, Matrix4x4 ToFar)> places)
    {
        Player player = Player.m_localPlayer;
        Camera camera = Utils.GetMainCamera();
        if (WorldGenerator.instance == null || player == null || camera == null)
        {
            return;
        }

        float now = Time.time;
        bool warmSpread = FarFlags.MistWarmSpread;
        bool parity = FarFlags.MistParity;
        if (now >= s_findAt)
        {
            // The snapshot of the game's fogs is refreshed every 5 s.
            s_findAt = now + 5;
            Seen.RemoveWhere(mist => mist == null || !mist.isActiveAndEnabled); // A scene change destroys them
            s_originals = new ParticleMist[Seen.Count];
            Seen.CopyTo(s_originals);
            // The biome cache is emptied whole once it passes 256 cells.
            if (s_biomes.Count > 256)
            {
                s_biomes.Clear();
            }

            // An open door's rain is its old weather's already: at 0.65 the copy rained where the door's was about to start
            if (warmSpread && !parity)
            {
                foreach (Copy live in s_copies)
                {
                    if (live.Far != ZDOID.None && live.Mist != null)
                    {
                        SetEmission(live, EmitsThere(live));
                    }
                }
            }
        }

        Vector3 eye = camera.transform.position;
        if (warmSpread)
        {
            KeepAreas(eye, now);
        }
        else
        {
            foreach ((Vector3 around, Matrix4x4 toFar) in places)
            {
                // 90 000 is 300 m squared. Within that range of the eye the real fog is present
                // itself, so no copy is kept.
                if ((eye - around).sqrMagnitude < 90_000)
                {
                    continue;
                }

                // Cells are 16 m wide. Flooring keeps negative coordinates apart: x = -1 gives
                // cell -1, not 0.
                Vector2Int ci = new Vector2Int(Mathf.FloorToInt(around.x / 16f), Mathf.FloorToInt(around.z / 16f));
                if (!s_biomes.TryGetValue(ci, out Heightmap.Biome biome))
                {
                    s_biomes[ci] = biome = WorldGenerator.instance.GetBiome(around);
                }

                foreach (ParticleMist mist in s_originals)
                {
                    // A copy is never itself copied. Only fogs whose biome mask includes the
                    // place's biome are copied.
                    if (mist == null || IsCopy(mist) || (mist.m_biome & biome) == Heightmap.Biome.None)
                    {
                        continue;
                    }

                    Copy copy = null;
                    // A remembered fog in a window being kept is the same fog, whatever its place says now: no cold copy may appear there meanwhile
                    foreach (Copy c in s_copies)
                    {
                        // Within 1 m counts as the same place.
                        if (c.Original == mist && (c.Place - around).sqrMagnitude < 1)
                        {
                            copy = c;
                            break;
                        }
                    }

                    if (copy == null)
                    {
                        copy = Make(mist, around, toFar);
                        if (copy == null)
                        {
                            continue;
                        }

                        s_copies.Add(copy);
                    }

                    copy.ToFar = toFar;
                    // A copy not refreshed within 5 s is dropped as stale.
                    copy.Until = now + 5;
                }
            }
        }

        // Frame marked, not compared: a seventh-spread publisher is often 90 to 180 frames behind an active door's, and '>= frame - 1' read as not kept then
        int frame = Time.frameCount;
        // The loop runs backwards because Drop removes at the index.
        for (int i = s_copies.Count - 1; i >= 0; i--)
        {
            Copy copy = s_copies[i];
            // An area left the set; warm: a cold one's period never finished, or the next stage's fog would start as empty air
            bool stale = warmSpread && copy.Far != ZDOID.None
                ? copy.KeptFrame != frame && (eye - copy.Place).sqrMagnitude >= 90_000
                : now > copy.Until;
            if (copy.Mist == null || copy.Original == null || stale)
            {
                Drop(i);
            }
            else if ((eye - copy.Place).sqrMagnitude < 90_000)
            {
                HandOver(copy);
                Drop(i);
            }
            else
            {
                Vector3 real = copy.Original.transform.position;
                Vector3 mapped = copy.ToFar.MultiplyPoint3x4(real);
                // The copy sits at whichever of the original's real or mapped positions is nearer
                // the place.
                bool through = (real - copy.Place).sqrMagnitude < (mapped - copy.Place).sqrMagnitude;
                copy.Mist.transform.position = through ? real : mapped;
                if (!warmSpread && copy.WarmLeft > 0) // Off: a door that stops being reachable generates no cold copy, and Manual's already stopped it
                {
                    copy.WarmLeft = 0;
                    copy.Warm = true;
                }

                if (parity)
                {
                    if (warmSpread && copy.Far != ZDOID.None)
                    {
                        SetEmission(copy, EmitsThere(copy));
                    }

                    KeepTwins(copy, through);
                    KeepParity(copy, warmSpread, frame, now);
                }
                else
                {
                    if (copy.Twins.Count > 0) // The flag can come off live: nothing else would take these back
                    {
                        DropTwins(copy);
                    }

                    copy.Seen = false; // No effect without parity
                    SetManual(copy, copy.WarmLeft > 0 || (copy.Warm && (FarFlags.MistTickShown || (warmSpread && !copy.Live))));
                }
            }
        }

        if (warmSpread)
        {
            WarmSome();
        }
        else
        {
            LabWarming = 0;
        }
    }

    // Keeping and catching up had one if between them, so a copy that had fallen behind stopped keeping up; the order inside an iteration changed too
    private static void KeepParity(Copy c, bool spread, int frame, float now)
    {
        // Seen means shown this frame or the last, or live and about to show.
        c.Seen = c.ShownFrame >= frame - 1 || (c.Live && c.Ahead);
        // Left cold at place time, or owing a restart now its due time has passed: manual, so the effect's own clock does not decide
        bool manual = !(c.Warm && (c.WarmLeft <= 0 || c.Seen)) || FarFlags.MistTickShown || spread && !c.Live;
        if (spread && c.Manual && !manual && c.Warm && CatchUp(c, now))
        {
            manual = c.WarmLeft > 0 && !c.Seen || FarFlags.MistTickShown || !c.Live;
        }

        SetManual(c, manual);
        if (spread && c.Manual && c.Warm && c.WarmLeft == 0 && c.Ahead && !c.Live && !c.Seen)
        {
            if (now - c.TickAt > TickMax) // More time passed than a tick makes up: catch up for what ticking could not reach
            {
                CatchUp(c, now);
            }
            else
            {
                Tick(c);
            }
        }
    }

    // A cycle is added only when the backlog is bigger than what the copy already owes
    private static bool CatchUp(Copy c, float now)
    {
        // Example: 3.44 s since the last tick rounds to 34 cycles, and a 60 s stall is capped at
        // 10 s, which is 100 cycles. This returns true only when WarmLeft was raised.
        int cycles = Mathf.RoundToInt(Mathf.Min(now - c.TickAt, CatchUpMax) / 0.1f);
        // TickAt and Owed are reset even when no cycles are added, so the same gap is never
        // counted twice.
        c.TickAt = now; // A stall gets the cap
        c.Owed = 0;
        if (cycles <= 0 || c.WarmLeft >= cycles)
        {
            return false;
        }

        c.WarmLeft = cycles;
        LabMistCatchUps++;
        return true;
    }

    // Copies for areas, which open doors and Areas preserving keep: 'New fog appears where a tank now is' never saw those
    private static void KeepAreas(Vector3 at, float now)
    {
        PortalSystem sys = PortalSystem.Instance;
        if (sys == null)
        {
            return;
        }

        int frame = Time.frameCount;
        bool made = false;
        // Both parities, restricted to each window's side of the line: a partner exit's own window is not where its fog is
        bool parity = FarFlags.MistParity;
        // With parity, round 0 handles only doors about to show and round 1 the rest, so ahead
        // copies are matched and made first. Without parity, one round takes every door.
        for (int round = parity ? 0 : 1; round < 2; round++)
        {
            foreach (PortalLink near in PortalLink.All)
            {
                // One-way and non-real doors have no partner ZDO and are skipped.
                ZDO other = near.IsReal && !near.OneWay ? near.PartnerZdo : null;
                PortalLink far = near.Partner;
                if (other == null || far == null || !far.IsReal)
                {
                    continue;
                }

                bool ahead = parity && WindowReach.AboutToShow(near);
                if (parity && ahead != (round == 0))
                {
                    continue;
                }

                bool live = near.IsActive && near.Window != null && far.Window != null;
                int stage = sys.Areas.Stage(other);
                if (stage < 1 && !live)
                {
                    continue;
                }

                Vector3 around = far.Frame.Center;
                if ((at - around).sqrMagnitude < 90_000)
                {
                    continue;
                }

                Vector2Int ci = new Vector2Int(Mathf.FloorToInt(around.x / 16f), Mathf.FloorToInt(around.z / 16f));
                if (!s_biomes.TryGetValue(ci, out Heightmap.Biome biome))
                {
                    s_biomes[ci] = biome = WorldGenerator.instance.GetBiome(around);
                }

                Matrix4x4 toFar = PortalMath.Pair(near.Frame, far.Frame);
                foreach (ParticleMist mist in s_originals)
                {
                    if (mist == null || IsCopy(mist) || (mist.m_biome & biome) == Heightmap.Biome.None)
                    {
                        continue;
                    }

                    Copy copy = null;
                    foreach (Copy c in s_copies)
                    {
                        if (c.Original != mist)
                        {
                        }
                        // Cold ahead copies carry 0.69.0's real-time window clocks; this record's warm matching starves them forever
                        // One cold copy per fog per round: both rounds described the same fog in two places otherwise
                        else if (c.Far != other.m_uid && (c.Far != ZDOID.None || (c.Place - around).sqrMagnitude >= 1))
                        {
                        }
                        else
                        {
                            copy = c;
                            break;
                        }
                    }

                    if (copy == null)
                    {
                        // At most one new copy is made per call, over all doors, fogs and rounds,
                        // so Make's cost is spread over frames.
                        if (made)
                        {
                            continue;
                        }

                        made = true;
                        copy = Make(mist, around, toFar, cold: true);
                        if (copy == null)
                        {
                            continue;
                        }

                        copy.Far = other.m_uid;
                        s_copies.Add(copy);
                    }
                    else if (copy.Far == ZDOID.None)
                    {
                        copy.Far = other.m_uid; // Adopted from the exit publisher's keep: now belongs to this area
                        LookUpWeather(copy);
                    }

                    copy.Place = around;
                    copy.ToFar = toFar;
                    copy.Until = now + 5;
                    copy.KeptFrame = frame;
                    copy.Live = live;
                    // A live door without an area stage is treated as stage 3.
                    copy.Stage = stage >= 1 ? stage : 3;
                    copy.Link = near;
                    copy.Ahead = ahead;
                    // The distance to the near door orders copies within a class in
                    // NextToWarmParity.
                    copy.Dist = Vector3.Distance(at, near.Frame.Center);
                }
            }
        }
    }

    // Warms copies one step at a time inside a frame budget
    private static void WarmSome()
    {
        LabWarming = 0;
        foreach (Copy c in s_copies)
        {
            if (c.Warm && c.WarmLeft == 0 && c.WarmStage < 2 && c.Stage >= 2) // A window opened where this fog is already at cap: a top-up builds it up, however warm it was for the old stage
            {
                c.WarmLeft = TopUpSteps;
                c.WarmStage = c.Stage;
            }

            if (c.WarmLeft > 0)
            {
                LabWarming++;
            }
        }

        if (LabWarming == 0)
        {
            return;
        }

        long frameAt = System.Diagnostics.Stopwatch.GetTimestamp();
        double toMs = 1000d / System.Diagnostics.Stopwatch.Frequency;
        double spentMs = 0;
        bool first = true;
        bool parity = FarFlags.MistParity;
        int frame = Time.frameCount;
        // Every pass lowers some copy's WarmLeft or sets it to 0, so the loop ends even without
        // the budget.
        for (Copy c = parity ? NextToWarmParity(frame) : NextToWarm(); c != null; c = parity ? NextToWarmParity(frame) : NextToWarm())
        {
            if (!c.Ps.emission.enabled)
            {
                WarmDone(c); // Simulating rain that is not there is not warming the rain that will be
                continue;
            }

            // The first copy always gets a step
            if (!first && spentMs + s_warmStepMs > WarmBudgetMs)
            {
                break;
            }

            first = false;
            long stepStart = System.Diagnostics.Stopwatch.GetTimestamp();
            if (parity && c.Warm && c.Seen)
            {
                Place(c);
                c.PlacedFrame = frame;
                LabMistSeenPlacings++;
            }
            else
            {
                Cycle(c);
                c.Ps.Simulate(0.1f, true, false, false);
            }

            long stepEnd = System.Diagnostics.Stopwatch.GetTimestamp();
            // Step cost is a running average, 80% old and 20% new. Example: an average of 1 ms and
            // a 2 ms step give 1.2 ms.
            s_warmStepMs = s_warmStepMs * 0.8 + (stepEnd - stepStart) * toMs * 0.2;
            // Spent time runs from the start of the loop, so picking copies counts too. A further
            // step is taken only if it is predicted to fit in 1.5 ms.
            spentMs = (stepEnd - frameAt) * toMs;
            LabWarmSteps++;
            if (--c.WarmLeft == 0)
            {
                WarmDone(c);
            }
        }
    }

    private static Copy NextToWarm()
    {
        Copy best = null;
        int bestScore = -1;
        foreach (Copy c in s_copies)
        {
            if (c.WarmLeft <= 0 || !c.Manual || c.Mist == null)
            {
                continue;
            }

            // Cold copies first, then live doors, then higher stages
            int score = (c.Warm ? 0 : 8) + (c.Live ? 4 : 0) + c.Stage;
            if (score > bestScore) // Between equals the scan order decides
            {
                best = c;
                bestScore = score;
            }
        }

        return best;
    }

    // Ahead live copies first, then ahead ones, then the rest, nearest first within each; a warm copy in view is placed
    // rather than simulated, at most once a frame
    private static Copy NextToWarmParity(int frame)
    {
        Copy best = null;
        int bestClass = int.MaxValue;
        foreach (Copy c in s_copies)
        {
            if (c.WarmLeft <= 0 || c.Mist == null)
            {
                continue;
            }

            // A warm copy in view is placed at most once a frame; any other copy is warmed only
            // while manual.
            if (c.Warm && c.Seen ? c.PlacedFrame == frame : !c.Manual)
            {
                continue;
            }

            int cls = c.Ahead ? c.Live ? 0 : 1 : 2;
            // best is never null when the classes are equal: bestClass starts at int.MaxValue, so
            // the first candidate always takes the first branch.
            if (cls < bestClass || (cls == bestClass && c.Dist < best.Dist)) // Between equals the scan order decides; first found wins
            {
                best = c;
                bestClass = cls;
            }
        }

        return best;
    }

    // The copy is the seen one's image this frame: its Update does the mist work, its particles are the publisher's, and nothing
    // is wasted ('Cycle' alone would double the frame's mist work: the publisher's own cycle already spent one 0.1 s)
    private static void Place(Copy c)
    {
        ParticleMist mist = c.Mist;
        float saved = s_accumulator(mist);
        Cycle(c);
        s_accumulator(mist) = saved; // The accumulator is left as it was
    }

    private static void WarmDone(Copy c)
    {
        c.WarmLeft = 0;
        if (!c.Warm)
        {
            c.WarmStage = c.Stage; // Reached cap at this stage: a later window task starts at TopUpSteps
        }

        c.Warm = true;
        // Real time it waited to warm does not count against later ticks, whichever path warmed it
        c.TickAt = Time.time;
        c.Owed = 0;
    }

    // Ticked by hand (manual) or run by its own Update every frame
    private static void SetManual(Copy c, bool manual)
    {
        if (c.Manual == manual)
        {
            return;
        }

        c.Manual = manual;
        // A manual copy has its component disabled, so the game never runs its Update and Cycle
        // calls it directly instead. Its particle system is paused and advanced only by Simulate.
        c.Mist.enabled = !manual;
        if (manual)
        {
            c.Ps.Pause(withChildren: true);
            // Manual time is counted from now, not from when the copy last ran.
            c.TickAt = Time.time;
            c.Owed = 0;
        }
        else
        {
            c.Ps.Play(withChildren: true);
        }
    }

    // Update uses deltaTime and every own-position Mister in the world ('PutMinimalMistNear'), tanks and demisters elsewhere too:
    // at the copy's position that would yank its mist into this frame's random spheres on every resume
    private static void Cycle(Copy c)
    {
        ParticleMist mist = c.Mist;
        List<Mister> all = s_misters();
        s_near.Clear();
        if (all != null && all.Count > 0)
        {
            float maxMisterRadius = 0;
            foreach (Mister m in all)
            {
                if (m != null && m.m_radius > maxMisterRadius)
                {
                    maxMisterRadius = m.m_radius;
                }
            }

            float maxRange = 0;
            foreach (Demister demister in Demister.GetDemisters())
            {
                if (demister != null && demister.m_forceField != null && demister.m_forceField.endRange > maxRange)
                {
                    maxRange = demister.m_forceField.endRange;
                }
            }

            // This is the widest distance at which any Mister or demister could touch this copy's
            // fog, plus 1 m. Example: a Mister radius of 10, distant range of 100 and thickness of
            // 20 give 141. A demister end range of 5 with a max distance of 50 gives 60, and the
            // local range is 30. The reach is 141 + 1 = 142.
            float reach = Mathf.Max(Mathf.Max(2 * maxMisterRadius + mist.m_distantMaxRange + mist.m_distantThickness, 2 * maxRange + mist.m_maxDistance), mist.m_localRange) + 1;
            Vector3 copyPos = mist.transform.position;
            foreach (Mister m in all)
            {
                if (m == null)
                {
                    continue;
                }

                float both = reach + m.m_radius;
                if ((m.transform.position - copyPos).sqrMagnitude < both * both)
                {
                    s_near.Add(m);
                }
            }

            if (s_near.Count == 0)
            {
                s_near.Add(all[0]); // None of their own effect in reach: the fog at the copy is its own system's ticking, not theirs
            }
        }

        // The game's static Mister registry is swapped for the nearby subset for this one Update
        // only. The finally puts the full list back and clears s_cycling even if Update throws.
        s_misters() = s_near;
        s_cycling = mist;
        try
        {
            // One 0.1 s cycle of the mist's own Update
            s_accumulator(mist) = 0.1f;
            s_update(mist);
        }
        finally
        {
            s_misters() = all;
            s_cycling = null;
        }
    }


    private static void Tick(Copy c)
    {
        int frame = Time.frameCount;
        // A copy ticks once per frame at most, whether the tick comes from KeepParity or from
        // ShowFor.
        if (c.TickFrame == frame)
        {
            return;
        }

        c.TickFrame = frame;
        // Budget totals restart on the first tick of each frame.
        if (s_tickFrame != frame)
        {
            s_tickFrame = frame;
            s_tickMs = 0;
            s_tickCycles = 0;
        }

        float now = Time.time;
        // Each tick makes up at most 0.2 s, and Owed is capped the same way, so one tick owes at
        // most two 0.1 s cycles. Example: 0.05 owed plus 0.2 elapsed is capped to 0.2, giving two
        // cycles with nothing left.
        float elapsed = Mathf.Min(now - c.TickAt, TickMax);
        c.TickAt = now;
        if (elapsed <= 0)
        {
            return;
        }

        double toMs = 1000d / System.Diagnostics.Stopwatch.Frequency;
        long before = System.Diagnostics.Stopwatch.GetTimestamp();
        c.Owed = Mathf.Min(c.Owed + elapsed, TickMax);
        // In view, a frame runs at most eight cycles across all copies, within InViewMistMs;
        // otherwise it stays within TickBudgetMs. Cycles not run stay in Owed for a later frame.
        bool inView = FarFlags.InViewStep;
        while (c.Owed >= 0.1f && (inView ? s_tickCycles < TickCyclesMax && (s_tickCycles == 0 || s_tickMs < InViewMistMs) : s_tickCycles == 0 || s_tickMs < TickBudgetMs)) // The first of the frame pays whatever it does; the rest wait a frame, undone
        {
            Cycle(c);
            c.Owed -= 0.1f;
            s_tickCycles++;
            LabTickCycles++;
            long after = System.Diagnostics.Stopwatch.GetTimestamp();
            s_tickMs += (after - before) * toMs;
            before = after;
        }

        // The particles always advance the full elapsed time, whether or not the mist cycles ran.
        c.Ps.Simulate(elapsed, true, false, false);
        s_tickMs += (System.Diagnostics.Stopwatch.GetTimestamp() - before) * toMs;
    }

    private static bool IsCopy(ParticleMist m)
    {
        foreach (Copy c in s_copies)
        {
            if (c.Mist == m)
            {
                return true;
            }
        }

        return false;
    }

    private static Copy Make(ParticleMist o, Vector3 place, Matrix4x4 toFar, bool cold = false)
    {
        ParticleMist saved = s_instance();
        GameObject go = UnityEngine.Object.Instantiate(o.gameObject, toFar.MultiplyPoint3x4(o.transform.position), o.transform.rotation);
        s_instance() = saved; // Awake re-registers the instance
        go.name = "DorlaVanFarMist";
        Copy copy = new Copy { Original = o, Mist = go.GetComponent<ParticleMist>(), Ps = go.GetComponent<ParticleSystem>(), Place = place, ToFar = toFar };
        if (copy.Mist == null || copy.Ps == null)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }

        ParticleSystem.MainModule main = copy.Ps.main;
        // World space keeps existing particles where they are when the copy's transform moves each
        // frame.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        copy.Ps.Clear();
        copy.Ps.Play();
        copy.Renderers = go.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in copy.Renderers)
        {
            // Copies start hidden. ShowFor turns them on and Hide turns them off again.
            r.forceRenderingOff = true;
        }

        if (cold)
        {
            LookUpWeather(copy);
            SetEmission(copy, EmitsThere(copy)); // Rain belt only where this copy is reached from: the ahead window's weather can be another biome's
            copy.Warm = false;
            // Cold copies start manual with 100 steps, ten seconds, left to warm over later
            // frames.
            copy.WarmLeft = WarmSteps;
            copy.WarmStage = 0;
            SetManual(copy, true);
        }
        else
        {
            // Thirty seconds of mist built up before it is first shown
            for (int i = 0; i < 300; i++)
            {
                for (int j = 0; j < 5; j++)
                {
                    s_update(copy.Mist);
                }

                copy.Ps.Simulate(0.1f, true, false, false);
            }

            copy.Ps.Play();
        }

        return copy;
    }

    // The copy remembers its own effect; surviving objects stand in when it was gone before this started. The weather cycle may have
    // more than one effect running in the biome (WindGust, DeepForest): the belt covers all of the EnvSetup's
    private static void LookUpWeather(Copy c)
    {
        c.OriginalPs = c.Original != null ? c.Original.GetComponent<ParticleSystem>() : null;
        c.EnvObject = null;
        EnvMan env = EnvMan.instance;
        if (env == null || c.Original == null)
        {
            return;
        }

        Transform at = c.Original.transform;
        foreach (EnvSetup setup in env.m_environments)
        {
            if (setup?.m_psystems == null)
            {
                continue;
            }

            foreach (GameObject ps in setup.m_psystems)
            {
                // This finds the EnvSetup effect whose hierarchy contains the original fog; the
                // first match wins.
                if (ps != null && at.IsChildOf(ps.transform))
                {
                    c.EnvObject = ps;
                    return;
                }
            }
        }
    }

    private static bool EmitsThere(Copy c)
    {
        EnvMan env = EnvMan.instance;
        if (c.EnvObject != null && env != null)
        {
            EnvSetup now = FarEnvironment.LocalWeather(c.Place) ?? env.GetCurrentEnvironment();
            if (now != null) // Null when sampling failed: what the publisher's own biome is now decides
            {
                // The copy emits only if the weather at its place lists the same effect object.
                return now.m_psystems != null && Array.IndexOf(now.m_psystems, c.EnvObject) >= 0;
            }
        }

        // Without an effect object, the original's own emission decides.
        return c.OriginalPs != null && c.OriginalPs.emission.enabled;
    }

    private static void SetEmission(Copy c, bool on)
    {
        ParticleSystem.EmissionModule emission = c.Ps.emission;
        if (emission.enabled != on)
        {
            emission.enabled = on;
        }
    }

    // Position only would leave each copy's fog height at its own biome's spawn/rest/config value, 0 to 200 m off the live ring
    [HarmonyPatch(typeof(ParticleMist), "FindMaxMistAlltitude")]
    [HarmonyPrefix]
    private static bool MistHeight(ParticleMist __instance, float testRange, ref float minMistHeight, ref float maxMistHeight)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (__instance != s_cycling || zones == null)
        {
            // Only the copy that Cycle is running right now gets the cell height; every other
            // mist, real ones included, runs the game's own method.
            return true;
        }

        Vector3 around = __instance.transform.position;
        Vector2Int cell = new Vector2Int(Mathf.FloorToInt(around.x / 16f), Mathf.FloorToInt(around.z / 16f)); // A cell keeps what the exact spot's 20 random samples would otherwise recompute every cycle even standing still
        float now = Time.time;
        // The cached Vector3 packs the min height in x, the max height in y and the time it was
        // sampled in z. An entry is used for 10 s.
        if (s_heights.TryGetValue(cell, out Vector3 kept) && now - kept.z < 10) // A couple of metres over ground generated since, up there: well inside ParticleMist's own 100 m reference granularity
        {
            minMistHeight = kept.x;
            maxMistHeight = kept.y;
            return false;
        }

        float sum = 0;
        bool generated = true;
        // Any sample is lower than this start, so after the loop it holds the lowest ground found.
        minMistHeight = 99999;
        for (int i = 0; i < 20; i++)
        {
            Vector2 sample = UnityEngine.Random.insideUnitCircle;
            Vector3 point = around + new Vector3(sample.x, 0, sample.y) * testRange;
            if (!zones.GetGroundHeight(point, out float ground))
            {
                // Ground not generated yet falls back to the sample's own height and keeps this
                // result out of the cache.
                ground = point.y;
                generated = false;
            }

            sum += ground;
            if (ground < minMistHeight)
            {
                minMistHeight = ground;
            }
        }

        // Example: samples averaging 40 m with a max mist altitude of 50 give a top of 90 m.
        maxMistHeight = sum / 20 + __instance.m_maxMistAltitude;
        if (generated) // Half-finished ground could change within the kept window
        {
            if (s_heights.Count > 1024)
            {
                s_heights.Clear();
            }

            s_heights[cell] = new Vector3(minMistHeight, maxMistHeight, now);
        }

        // Returning false skips the game's own sampling for this call.
        return false;
    }

    // Passes the copy's particles on to the real fog when the player arrives
    private static void HandOver(Copy c)
    {
        int count = c.Ps.particleCount;
        // The shared buffer only grows.
        if (s_particles.Length < count)
        {
            s_particles = new ParticleSystem.Particle[count];
        }

        // The fog the player can see at that single point must not jump in brightness or visibility from one frame to the next.
        count = c.Ps.GetParticles(s_particles, count);
        ParticleSystem target = c.Original.GetComponent<ParticleSystem>();
        // Particles are pushed only when the copy holds more than the real fog, so a thicker real
        // fog is left as it is.
        if (target != null && count > target.particleCount)
        {
            target.SetParticles(s_particles, count);
        }
    }

    private static void Drop(int i)
    {
        DropTwins(s_copies[i]);
        if (s_copies[i].Mist != null)
        {
            UnityEngine.Object.Destroy(s_copies[i].Mist.gameObject);
        }

        s_copies.RemoveAt(i);
    }

    // The local player's own demisters, from the balls of their demister effects
    private static List<Demister> MyDemisters()
    {
        int frame = Time.frameCount;
        // One lookup is done per frame; later calls return the same list.
        if (s_mineFrame == frame)
        {
            return s_mine;
        }

        s_mineFrame = frame;
        s_mine.Clear();
        Player player = Player.m_localPlayer;
        SEMan sem = player != null ? player.GetSEMan() : null;
        if (sem == null)
        {
            return s_mine;
        }

        foreach (StatusEffect effect in sem.GetStatusEffects())
        {
            GameObject ball = effect is SE_Demister se ? s_ball(se) : null;
            if (ball == null)
            {
                continue;
            }

            ball.GetComponentsInChildren<Demister>(s_ballDemisters);
            foreach (Demister demister in s_ballDemisters)
            {
                if (demister != null && demister.m_forceField != null)
                {
                    s_mine.Add(demister);
                }
            }
        }

        s_ballDemisters.Clear();
        return s_mine;
    }

    // Keeps a real force field at each own demister's place mapped through the window into the copy's fog.
    // Seen through the window the copy needs none
    private static void KeepTwins(Copy c, bool through)
    {
        // Seen through the window, want is 0, and the surplus loop below removes every twin.
        List<Demister> mine = through ? null : MyDemisters();
        int want = mine != null ? mine.Count : 0;
        for (int i = 0; i < want; i++)
        {
            Demister d = mine[i];
            ParticleSystemForceField field = d.m_forceField;
            Transform at = field.transform;
            Vector3 pos = c.ToFar.MultiplyPoint3x4(at.position);
            Quaternion rot = PortalMath.Rotation(c.ToFar) * at.rotation;
            Twin twin = i < c.Twins.Count ? c.Twins[i] : null;
            if (twin == null || twin.Go == null || twin.Field == null || twin.Demister == null)
            {
                if (twin != null && twin.Go != null)
                {
                    UnityEngine.Object.Destroy(twin.Go);
                }

                twin = MakeTwin(field, pos, rot);
                if (i < c.Twins.Count)
                {
                    c.Twins[i] = twin;
                }
                else
                {
                    c.Twins.Add(twin);
                }
            }
            else if (twin.Source != field)
            {
                // A different demister is now at this index, so its settings are copied again.
                CopyField(field, twin.Field);
                twin.Go.layer = field.gameObject.layer;
                twin.Source = field;
            }

            twin.Go.transform.SetPositionAndRotation(pos, rot);
            twin.Go.transform.localScale = at.lossyScale;
            // Ranges follow the source every frame; the other settings are copied only when the
            // source changes.
            twin.Field.startRange = field.startRange;
            twin.Field.endRange = field.endRange;
            bool on = field.enabled && field.gameObject.activeInHierarchy && d.isActiveAndEnabled;
            if (twin.Field.enabled != on) // The enabled path is the field's own OnEnable/OnDisable
            {
                twin.Field.enabled = on;
            }

            twin.On = on;
        }

        // Surplus: own demisters gone
        for (int i = c.Twins.Count - 1; i >= want; i--)
        {
            if (c.Twins[i].Go != null)
            {
                UnityEngine.Object.Destroy(c.Twins[i].Go);
            }

            c.Twins.RemoveAt(i);
        }
    }

    // A real demister: the counting and registration and post-process follow its own instance. Named: the base effect's per-frame
    // FindObjectsOfType pass walks every one of these, and a MonoBehaviour's default name is its type's
    private static Twin MakeTwin(ParticleSystemForceField from, Vector3 pos, Quaternion rot)
    {
        GameObject go = new GameObject("DorlaVanFarDemister");
        // The object stays inactive while components are added, so neither component's OnEnable
        // runs before the demister is disabled.
        go.SetActive(false);
        go.layer = from.gameObject.layer;
        go.transform.SetPositionAndRotation(pos, rot);
        go.transform.localScale = from.transform.lossyScale;
        ParticleSystemForceField field = go.AddComponent<ParticleSystemForceField>();
        CopyField(from, field);
        Demister demister = go.AddComponent<Demister>();
        // Enabled while the GameObject is inactive modifies nothing; on an inactive one OnEnable waits, so the first real enable is ours
        demister.enabled = false;
        go.SetActive(true);
        return new Twin { Go = go, Field = field, Source = from, Demister = demister };
    }

    // Everything the effect reads from the demister it finds
    private static void CopyField(ParticleSystemForceField from, ParticleSystemForceField to)
    {
        to.shape = from.shape;
        to.startRange = from.startRange;
        to.endRange = from.endRange;
        to.length = from.length;
        to.directionX = from.directionX;
        to.directionY = from.directionY;
        to.directionZ = from.directionZ;
        to.gravity = from.gravity;
        to.gravityFocus = from.gravityFocus;
        to.rotationSpeed = from.rotationSpeed;
        to.rotationAttraction = from.rotationAttraction;
        to.rotationRandomness = from.rotationRandomness;
        to.drag = from.drag;
        to.multiplyDragByParticleSize = from.multiplyDragByParticleSize;
        to.multiplyDragByParticleVelocity = from.multiplyDragByParticleVelocity;
        to.vectorField = from.vectorField;
        to.vectorFieldSpeed = from.vectorFieldSpeed;
        to.vectorFieldAttraction = from.vectorFieldAttraction;
    }

    private static void DropTwins(Copy c)
    {
        foreach (Twin t in c.Twins)
        {
            if (t.Go != null)
            {
                UnityEngine.Object.Destroy(t.Go);
            }
        }

        c.Twins.Clear();
    }

    // The game's own mists, as they run: what the far places get copies of
    [HarmonyPatch(typeof(ParticleMist), "Update")]
    [HarmonyPrefix]
    private static void Noticed(ParticleMist __instance)
    {
        if (!IsCopy(__instance))
        {
            // Every running game fog that is not a copy is collected here, and Keep snapshots the
            // set.
            Seen.Add(__instance);
        }
    }

    // Any demister reaching this copy joins the registry for the one pass the copy's own mist takes
    [HarmonyPatch(typeof(ParticleMist), "Update")]
    [HarmonyPrefix]
    private static void TwinsIn(ParticleMist __instance)
    {
        // An Update that starts while twins are registered adds none, so TwinsOut removes only one
        // set.
        if (!FarFlags.MistParity || s_copies.Count == 0 || s_twinsFor != null)
        {
            return;
        }

        Copy store = null;
        foreach (Copy c in s_copies)
        {
            if (c.Mist == __instance)
            {
                store = c;
                break;
            }
        }

        if (store == null || store.Twins.Count == 0)
        {
            return;
        }

        List<Demister> hot = Demister.GetDemisters();
        foreach (Twin t in store.Twins)
        {
            if (t.On && t.Demister != null)
            {
                // This appends to the game's own demister list, which the copy's Update reads.
                // TwinsOut, as a finalizer, takes them out again even when Update throws.
                hot.Add(t.Demister);
            }
        }

        s_twinsFor = store;
    }

    [HarmonyPatch(typeof(ParticleMist), "Update")]
    [HarmonyFinalizer]
    private static void TwinsOut()
    {
        Copy store = s_twinsFor;
        if (store == null)
        {
            return;
        }

        s_twinsFor = null;
        List<Demister> hot = Demister.GetDemisters();
        foreach (Twin t in store.Twins)
        {
            if (t.Demister == null)
            {
                continue;
            }

            // LastIndexOf takes the appended entry off, leaving an earlier registration of the
            // same demister in place.
            int at = hot.LastIndexOf(t.Demister);
            if (at >= 0)
            {
                hot.RemoveAt(at);
            }
        }
    }

    private static bool Shows(Copy c, Vector3 camPos)
    {
        // 360 000 is 600 m squared. Only warm copies are shown.
        return c.Mist != null && c.Warm && (c.Place - camPos).sqrMagnitude < 360_000;
    }

    internal static void Show(Vector3 camPos)
    {
        if (FarFlags.MistParity)
        {
            FinishCold(camPos); // Cold copies in reach are finished before they are shown
        }

        if (!WindowFlags.EnvGroups)
        {
            ShowFor(camPos);
            return;
        }

        // The same copies in the same order need no new walk
        if (s_showingValid && SameAsShown(camPos))
        {
            return;
        }

        // The showing list is rebuilt from nothing, because Hide restores all renderers before the
        // new walk.
        Hide();
        ShowFor(camPos);
        s_showingValid = true;
    }

    // Same copies in the same order as the last scan shows: with ShownFrame marked in ShowFor, the chain's fog is already
    // what the next Show would recompute, and the walk was paid in full every frame a door was in view
    private static bool SameAsShown(Vector3 camPos)
    {
        int at = 0;
        foreach (Copy c in s_copies)
        {
            if (!Shows(c, camPos))
            {
                continue;
            }

            if (at >= s_showing.Count || s_showing[at] != c)
            {
                return false;
            }

            at++;
        }

        // The set counts as the same only if the whole sequence matched, with nothing left over.
        return at == s_showing.Count;
    }

    // Everything the warm spread left cold in this window's reach, under real time: the window's own Update runs over it next,
    // and fog cold there is fog shown unwarmed
    private static void FinishCold(Vector3 camPos)
    {
        foreach (Copy c in s_copies)
        {
            // Cold copies within 600 m finish all their remaining steps in this frame, outside the
            // warm budget.
            if (c.Warm || c.Mist == null || c.Ps == null || (c.Place - camPos).sqrMagnitude >= 360_000)
            {
                continue;
            }

            long frameStart = System.Diagnostics.Stopwatch.GetTimestamp();
            int steps = 0;
            if (c.Manual && c.Ps.emission.enabled) // Disabled weather has nothing running: the remaining steps would be pure overhead
            {
                while (c.WarmLeft > 0)
                {
                    Cycle(c);
                    c.Ps.Simulate(0.1f, true, false, false);
                    steps++;
                    c.WarmLeft--;
                }
            }

            WarmDone(c);
            if (steps > 0)
            {
                LabWarmSteps += steps;
                LabMistSyncWarm++;
                float spentMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - frameStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
                if (spentMs > LabMistSyncWarmMsMax)
                {
                    LabMistSyncWarmMsMax = spentMs;
                }
            }
        }
    }

    private static void ShowFor(Vector3 camPos)
    {
        bool narrow = WindowFlags.EnvGroups;
        bool parity = FarFlags.MistParity;
        int frame = Time.frameCount;
        foreach (Copy c in s_copies)
        {
            if (!Shows(c, camPos))
            {
                continue;
            }

            // A copy whose renderers cannot show still has to keep simulating for warm use later
            c.ShownFrame = frame;
            if (c.Manual && (c.WarmLeft == 0 || parity)) // Under parity a manual copy still owing steps ticks too
            {
                Tick(c);
            }

            foreach (Renderer r in c.Renderers)
            {
                if (r != null && r.forceRenderingOff)
                {
                    r.forceRenderingOff = false;
                    s_shown.Add(r);
                }
            }

            if (narrow)
            {
                if (c.OriginalRenderers == null && c.Original != null)
                {
                    c.OriginalRenderers = c.Original.GetComponentsInChildren<Renderer>(true);
                }

                if (c.OriginalRenderers != null)
                {
                    foreach (Renderer r in c.OriginalRenderers)
                    {
                        // Only originals visible now are hidden, and they are recorded so Hide
                        // turns back on just those.
                        if (r != null && !r.forceRenderingOff && r.gameObject.activeInHierarchy)
                        {
                            r.forceRenderingOff = true;
                            s_hidden.Add(r);
                        }
                    }
                }

                s_showing.Add(c);
            }
            else
            {
                foreach (Renderer r in c.Original.GetComponentsInChildren<Renderer>())
                {
                    if (!r.forceRenderingOff)
                    {
                        r.forceRenderingOff = true;
                        s_hidden.Add(r);
                    }
                }
            }
        }
    }

    /// <summary>
    /// This undoes ShowFor: copies it turned on go off, originals it turned off go back on, and the
    /// cached showing list is invalidated.
    /// </summary>
    internal static void Hide()
    {
        foreach (Renderer r in s_shown)
        {
            if (r != null)
            {
                r.forceRenderingOff = true;
            }
        }

        s_shown.Clear();
        foreach (Renderer r in s_hidden)
        {
            if (r != null)
            {
                r.forceRenderingOff = false;
            }
        }

        s_hidden.Clear();
        s_showing.Clear();
        s_showingValid = false;
    }

    /// <summary>
    /// Every copy is dropped with its twins; the biome cache is left as it is.
    /// </summary>
    internal static void Clear()
    {
        Hide();
        for (int i = s_copies.Count - 1; i >= 0; i--)
        {
            Drop(i);
        }

        s_heights.Clear();
    }
}

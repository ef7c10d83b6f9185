/*
 * Keeps at most one builder per registry, which turns the rows of built sectors into lightweight
 * proxy instances and, once those proxies have been drawn, destroys the real scene objects they
 * stand for. Update runs each frame: it starts, retires or stops the builder from the switch,
 * registry and error state, then runs the builder's Frame. Frame refreshes the active areas, makes
 * queued templates, decodes deferred rows, builds queued sectors within a time budget, flips
 * instances across area boundaries and drains real objects. The registry calls the builder back as
 * rows and sectors change, and an exception caught in those callbacks or in Update stops proxying
 * until Switched is called. Lookups, span collection for drawing and the snapshot text all read
 * the same static builder and the Lab counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using StringBuilder = System.Text.StringBuilder;

// ============================================================
//  The switch for FarProxies (the building, the drain, the draw).
// ============================================================
#nullable enable

namespace DorlaVan
{
    /// <summary>
    /// Static state for the whole feature: the single builder in s_builder, the broken flag, and
    /// counters that Describe reads for the snapshot.
    /// </summary>
    internal static class FarProxies
    {
        // -------- the per-frame budgets ---------------------
        // Sector builds stop for the frame once this many milliseconds are spent (at least one sector is always built).
        private const double BuildBudgetMs = 0.5;
        // The budget for making templates per frame.
        private const double TemplateBudgetMs = 1d;
        // On the Loading screen there is nothing else to draw, so a bigger budget is taken there.
        private const double LoadingTemplateBudgetMs = 30d;
        // Real instances destroyed per frame by the drain, and the time the drain may spend.
        private const int DrainPerFrame = 64;
        private const double DrainBudgetMs = 0.5;
        // How long a retiring builder keeps its proxies drawn before it stops anyway.
        private const float RetireSeconds = 300f;

        // The drain starts only once the proxies have been drawn.
        internal static bool DrawRan;

        /// <summary>
        /// Incremented by Realize, when a builder starts retiring, and in Stop, which are the
        /// moments when proxied objects may have to come back as real ones.
        /// </summary>
        internal static int RealizeVersion;
        /// <summary>
        /// Counters for the snapshot line. LabResetCounters sets most of the long and double ones
        /// back to zero. LabStarts, LabStops, LabErrors and LabCarriers are left alone there, and
        /// LabCarriers goes both up and down.
        /// </summary>
        internal static long LabBuilt;
        internal static long LabDecodes;
        internal static long LabRemoved;
        internal static long LabSectorBuilds;
        internal static long LabSectorWaits;
        internal static long LabDeferred;
        internal static long LabDrained;
        internal static long LabParked;
        internal static long LabRealizes;
        internal static int LabCarriers;
        internal static long LabBoundaryPasses;
        internal static long LabBoundaryFlips;
        /// <summary>
        /// The largest time, in milliseconds, seen so far for one whole Update call and for one
        /// RunBuilds pass.
        /// </summary>
        internal static double LabUpdateMsMax;
        internal static double LabBuildMsMax;
        internal static int LabStarts;
        internal static int LabStops;
        internal static int LabErrors;
        internal static int LabDrawStops;
        internal static long LabDrainWaits;
        internal static long LabHolds;
        internal static long LabHoldEnds;
        internal static long LabInstanced;
        internal static int LabDrawCalls;
        internal static int LabDrawInstances;
        internal static double LabCullMs;

        /// <summary>
        /// Owns the proxy store for one registry and receives its row and sector events. Once Dead
        /// is set, Frame and every callback return at once, and Update drops the builder instead of
        /// reusing it.
        /// </summary>
        private sealed class ProxyBuilder : ISectorRowListener, IDisposable
        {
            /// <summary>
            /// The value of a reason slot with nothing recorded. ReasonOf also returns it for rows
            /// outside the table, and it is never counted in LabRealRows.
            /// </summary>
            private const byte Unknown = 255;
            // The reason a row gets while it stands in a far active area.
            private const byte FarActiveReason = 5;
            // The instance flags.
            private const uint IsCreated = 1u;
            /// <summary>
            /// Set while the instance's position lies inside a far active area. The row stays in
            /// the store but is treated as real rather than proxied.
            /// </summary>
            private const uint FarActive = 2u;
            /// <summary>
            /// Set in Make when the chosen variant has no parts (PartCount is zero).
            /// </summary>
            private const uint CullDistanced = 4u;
            /// <summary>
            /// Copied from the registry's distant bit for the row each time the instance is made.
            /// </summary>
            private const uint Distant = 8u;
            // Rows above this height are interiors.
            private const float InteriorHeight = 3000f;
            /// <summary>
            /// The registry this builder mirrors. Update stops the builder as soon as a different
            /// registry is passed to it.
            /// </summary>
            internal readonly SectorRegistry Registry;
            internal readonly ProxyStore Store = new ProxyStore();
            // Why a row is not proxied, as ProxyReal numbers (Unknown where not known).
            private byte[] _reason = NewReasons(256);
            // The sectors waiting to be built, in order.
            private readonly List<int> _queue = new List<int>();
            /// <summary>
            /// Index of the next _queue entry to take. Entries before it are spent and are cut off
            /// in bulk, never one at a time.
            /// </summary>
            private int _queueHead;
            /// <summary>
            /// Rows decoded while their template was missing. The slot and id are kept so that a
            /// row that was freed, reused or moved can be recognised and skipped later.
            /// </summary>
            private readonly List<Deferred> _deferred = new List<Deferred>();
            /// <summary>
            /// The last ProxyTemplates.RejectVersion this builder saw; Frame rebuilds every built
            /// sector when the two differ.
            /// </summary>
            private int _rejectVersion;
            /// <summary>
            /// Shared by RunBuilds and RunDrain for their budgets. Each one restarts it, so the two
            /// must run one after the other, not nested.
            /// </summary>
            private readonly Stopwatch _clock = new Stopwatch();
            /// <summary>
            /// Set by Update when the switch goes off. The drain stops, and the builder is stopped
            /// once nothing is drawn or RetireSeconds have passed.
            /// </summary>
            internal bool Retiring;
            internal bool Dead;
            /// <summary>
            /// Unscaled time at which retiring began, measured against RetireSeconds.
            /// </summary>
            internal float RetireAt;
            // The active zones, and the areas made from them.
            private readonly List<Vector2s> _zones = new List<Vector2s>();
            /// <summary>
            /// Areas built from _zones, with the same index for each. Only the first _activeCount
            /// entries are valid, and the array only ever grows.
            /// </summary>
            private ActiveArea[] _active = new ActiveArea[16];
            private int _activeCount;
            /// <summary>
            /// Starts at int.MinValue, unlike the -1 used when there are no remote areas, so the
            /// first RefreshActive always reads the zones.
            /// </summary>
            private int _activeVersion = int.MinValue;
            private global::SimulationDistance _activeSim;
            /// <summary>
            /// The frame of the last full check in RefreshActive. It limits the simulation distance
            /// and zone size reads to once per frame.
            /// </summary>
            private int _activeFrame = -1;
            private float _activeZoneSize;
            /// <summary>
            /// Set when the areas change or on Attach. It makes Frame run one Boundary pass over
            /// every built span.
            /// </summary>
            private bool _boundaryDirty;
            // The drain.
            private readonly List<Drain> _drain = new List<Drain>();
            /// <summary>
            /// Read position in _drain, kept the same way as _queueHead.
            /// </summary>
            private int _drainHead;
            /// <summary>
            /// The reference zone at the last drain. When it changes, parked entries go back into
            /// the drain.
            /// </summary>
            private Vector2s _drainZone;
            private bool _drainZoneKnown;
            /// <summary>
            /// Drain entries the game still keeps near the player. They wait here until the
            /// player's zone changes.
            /// </summary>
            private readonly List<Drain> _parked = new List<Drain>();
            // LiveDrawn, cached per frame.
            private int _liveDrawn;
            /// <summary>
            /// Starts at -1 so the first LiveDrawn call always counts.
            /// </summary>
            private int _liveFrame = -1;
            // Effect carriers, one set per row whose template has effect sources; each carrier gets the source's LODs where it had them.
            private readonly System.Collections.Generic.Dictionary<int, UnityEngine.GameObject[]> _carriers = new System.Collections.Generic.Dictionary<int, UnityEngine.GameObject[]>();

            /// <summary>
            /// Reads the scene's private m_instances map from ZDO to view through a Harmony field
            /// reference. The drain uses it to unregister a view and destroy its object directly.
            /// </summary>
            private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> s_instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

            /// <summary>
            /// Slot and Id let RunDeferred drop entries whose row has since died, holds a different
            /// object, or sits in another sector.
            /// </summary>
            private struct Deferred
            {
                internal int Slot;
                internal int Row;
                internal ZDOID Id;
            }

            /// <summary>
            /// Id is the ZDO's uid when the entry was queued. A ZDO whose uid has changed since
            /// then is skipped by the drain.
            /// </summary>
            private struct Drain
            {
                internal ZDO? Zdo;
                internal ZDOID Id;
            }

            /// <summary>
            /// Takes the current reject version, so a rejection made before this builder existed
            /// does not trigger an immediate rebuild.
            /// </summary>
            internal ProxyBuilder(SectorRegistry registry)
            {
                Registry = registry;
                _rejectVersion = ProxyTemplates.RejectVersion;
            }

            private static byte[] NewReasons(int n)
            {
                // Every entry starts as Unknown, so rows that were never decoded report no reason.
                var a = new byte[n];
                for (int i = 0; i < n; i++) a[i] = Unknown;
                return a;
            }

            internal void Attach()
            {
                // Becomes the registry's listener and queues each sector that is already built;
                // sectors built later arrive through SectorBuilt. The boundary flag makes the
                // first Frame sort the instances against the active areas.
                Registry.Listener = this;
                // Every sector we already have.
                for (int slot = 0; slot < Registry.RecHigh; slot++)
                {
                    SectorRec? r = Registry.RecAt(slot);
                    if (r != null && r.InUse && r.Built) Queue(r.Slot);
                }
                _boundaryDirty = true;
            }

            internal void Detach()
            {
                // Clears the registry's listener only if it is still this builder, so a newer
                // builder's hook survives. The store itself lives on until Dispose.
                if (ReferenceEquals(Registry.Listener, this)) Registry.Listener = null;
                Dead = true;
            }

            public void Dispose()
            {
                Detach();
                // The carriers are loose in the scene, so they are destroyed here.
                foreach (UnityEngine.GameObject[] carrier in _carriers.Values)
                    foreach (UnityEngine.GameObject c in carrier)
                        if (c != null) UnityEngine.Object.Destroy(c);
                // The counter is shared by every builder, so this builder's carrier sets are
                // subtracted from it before the dictionary is cleared.
                FarProxies.LabCarriers -= _carriers.Count; _carriers.Clear();
                Store.Dispose();
                _queue.Clear(); _deferred.Clear(); _drain.Clear(); _parked.Clear();
            }

            // ========== per frame ==========
            internal void Frame()
            {
                // The steps run in this order for a reason. The areas are read first so decodes
                // and the boundary pass see the current ones. Templates are made before deferred
                // rows and sector builds look them up. The drain comes last, after this frame's
                // instances exist.
                if (Dead) return;
                RefreshActive();
                if (_rejectVersion != ProxyTemplates.RejectVersion)
                {
                    _rejectVersion = ProxyTemplates.RejectVersion;
                    // A template was rejected: every built sector is rebuilt.
                    for (int slot = 0; slot < Registry.RecHigh; slot++)
                    {
                        SectorRec? r = Registry.RecAt(slot);
                        if (r != null && r.InUse && r.Built) Rebuild(r);
                    }
                }
                // Templates get their budget first; on the Loading screen a bigger one.
                ProxyTemplates.MakeQueued(RemoteAreas.LoadingScreen() ? LoadingTemplateBudgetMs : TemplateBudgetMs);
                RunDeferred();
                RunBuilds();
                if (_boundaryDirty) Boundary();
                // When the registry's created bits do not come from instance events, every stored
                // instance's created bit is compared with the registry each frame.
                if (!Registry.CreatedExact) PollCreated();
                // A retiring builder keeps drawing its proxies but destroys nothing more.
                if (!Retiring) RunDrain();
            }

            // ========== building ==========
            private void Queue(int slot)
            {
                // The span's Queued flag keeps a slot in the queue only once, until the build
                // clears it.
                ref ProxyStore.Span s = ref Store.SpanAt(slot);
                if (s.Queued) return;
                s.Queued = true;
                _queue.Add(slot);
            }

            /// <summary>
            /// Clears the sector's instances at once and lets the queue build it again later, so
            /// the slot draws nothing until its turn comes.
            /// </summary>
            private void Rebuild(SectorRec rec)
            {
                Unbuilt(rec);
                Queue(rec.Slot);
            }

            /// <summary>
            /// Takes only the n entries present when it starts, so slots sent to the back because
            /// their templates are missing wait for the next frame. Entries whose Queued flag is
            /// already off, and sectors no longer in use or built, are passed over.
            /// </summary>
            private void RunBuilds()
            {
                // With nothing left to take, the list is emptied and the head reset so the list
                // does not keep growing.
                if (_queueHead >= _queue.Count) { _queue.Clear(); _queueHead = 0; return; }
                _clock.Restart();
                bool made = false;
                int n = _queue.Count - _queueHead;
                for (int k = 0; k < n; k++)
                {
                    // The budget is checked only after one sector has been built. With a 0.5 ms
                    // budget and a sector that takes 2 ms, one sector is still built each frame.
                    if (made && _clock.Elapsed.TotalMilliseconds > BuildBudgetMs) break;
                    int slot = _queue[_queueHead++];
                    ref ProxyStore.Span s = ref Store.SpanAt(slot);
                    if (!s.Queued) continue;
                    SectorRec? rec = Registry.RecAt(slot);
                    if (rec == null || !rec.InUse || !rec.Built) { s.Queued = false; continue; }
                    if (!TemplatesReady(rec))
                    {
                        // Back of the queue, and nothing is decoded against a template that is not in yet.
                        LabSectorWaits++;
                        _queue.Add(slot);
                        continue;
                    }
                    s.Queued = false;
                    Build(rec);
                    made = true;
                }
                // Cuts off the spent front once more than 256 entries are spent and they are over
                // half the list. For example, head 300 of 500 entries removes 300 and resets the
                // head to 0.
                if (_queueHead > 256 && _queueHead * 2 > _queue.Count) { _queue.RemoveRange(0, _queueHead); _queueHead = 0; }
                double ms = _clock.Elapsed.TotalMilliseconds;
                // Records the slowest pass for the snapshot.
                if (ms > FarProxies.LabBuildMsMax) FarProxies.LabBuildMsMax = ms;
            }

            // A sector is built only once the templates of all its live rows that are not portals are loaded.
            private bool TemplatesReady(SectorRec rec)
            {
                // Dead rows and portals need no template, so they never hold a sector back.
                bool ok = true;
                for (int k = 0; k < rec.Count; k++)
                {
                    int row = rec.Rows[k];
                    if (!Registry.RowLive(row)) continue;
                    if (Registry.RowPortal(row)) continue;
                    if (ProxyTemplates.Peek(Registry.RowZdo(row).GetPrefab(), true) == null) ok = false;
                }
                return ok;
            }

            /// <summary>
            /// Clears the old span, then decodes each row without deferring, since TemplatesReady
            /// has already found every template. Builds counts how many times the slot has been
            /// built. Only a second or later build in which a proxyable template judged some row
            /// real asks for a relist.
            /// </summary>
            private void Build(SectorRec rec)
            {
                Unbuilt(rec);
                ref ProxyStore.Span s = ref Store.SpanAt(rec.Slot);
                s.Built = true;
                bool rebuild = s.Builds++ > 0;
                bool stateReal = false;
                for (int k = 0; k < rec.Count; k++)
                {
                    bool sr;
                    ProxyReal why = Decode(rec.Slot, rec.Rows[k], deferIfMissing: false, out sr);
                    stateReal |= (sr && why != ProxyReal.None);
                }
                // Bounds are computed once, after all rows are in, not after each row.
                Store.RecomputeBounds(rec.Slot);
                FarProxies.LabSectorBuilds++;
                // A rebuild that turned a proxyable row real changes the instance lists: relist.
                if (rebuild && stateReal) Realize();
            }

            // Everything in the slot's span (called before every build and every removal).
            private void Unbuilt(SectorRec rec)
            {
                // A slot without a span has nothing to clear.
                if (!Store.HasSpan(rec.Slot)) return;
                // Each reason goes back to Unknown, which takes the row off its LabRealRows count,
                // and the row's carriers are destroyed with it.
                for (int k = 0; k < rec.Count; k++) { SetReason(rec.Rows[k], Unknown); DropFx(rec.Rows[k]); }
                Store.Clear(rec.Slot);
            }

            // Rows whose template was missing are decoded again once it is loaded; the ones still waiting stay queued.
            private void RunDeferred()
            {
                if (_deferred.Count == 0) return;
                // w is the write index. Entries still waiting are packed to the front in order,
                // and the tail is cut off after the loop.
                int w = 0;
                for (int i = 0; i < _deferred.Count; i++)
                {
                    Deferred d = _deferred[i];
                    // An entry whose row died or now holds another object is dropped, not retried.
                    if (!Registry.RowLive(d.Row) || Registry.RowId(d.Row) != d.Id) continue;
                    if (Registry.RowRecSlot(d.Row) != d.Slot) continue;
                    // Rows that changed sector, or whose sector is not built now, are dropped from
                    // the list here.
                    if (!SpanBuilt(d.Slot)) continue;
                    if (ProxyTemplates.Peek(Registry.RowZdo(d.Row).GetPrefab(), true) == null) { _deferred[w++] = d; continue; }
                    Redecode(d.Slot, d.Row);
                }
                _deferred.RemoveRange(w, _deferred.Count - w);
            }

            /// <summary>
            /// True only for a slot that has a span marked Built.
            /// </summary>
            private bool SpanBuilt(int slot) => Store.HasSpan(slot) && Store.SpanAt(slot).Built;

            // The instance lists changed.
            private void Realize()
            {
                // Only bumps the counters. Readers of RealizeVersion compare it against their own
                // copy to know when to rebuild their instance lists.
                FarProxies.RealizeVersion++;
                LabRealizes++;
            }

            /// <summary>
            /// Leaves the row in one state: either a proxy instance in the slot, or no instance
            /// with a reason recorded. The checks run in order: dead row, portal, not persistent,
            /// above InteriorHeight, missing template, then the template's own decode or its fixed
            /// Real reason. Both a made proxy and a missing template return None. stateReal is true
            /// when a proxyable template judged this row real.
            /// </summary>
            private ProxyReal Decode(int slot, int row, bool deferIfMissing, out bool stateReal)
            {
                stateReal = false;
                LabDecodes++;
                if (!Registry.RowLive(row)) { RemoveInstance(slot, row); SetReason(row, Unknown); return ProxyReal.None; }
                ZDO z = Registry.RowZdo(row);
                ProxyReal why; int variant = -1;
                ProxyTemplates.VisualTemplate? t = null;
                if (Registry.RowPortal(row)) why = ProxyReal.Portal;
                else if (!z.Persistent) why = ProxyReal.NotPersistent;
                else if (z.GetPosition().y > InteriorHeight) why = ProxyReal.Interior;
                else
                {
                    t = ProxyTemplates.Peek(z.GetPrefab(), true);
                    // With the template missing, any old instance goes and the reason stays
                    // Unknown rather than becoming a real reason. The row is deferred only when
                    // deferIfMissing is set; Build passes false because it has already waited for
                    // templates.
                    if (t == null) { RemoveInstance(slot, row); SetReason(row, Unknown); if (deferIfMissing) { _deferred.Add(new Deferred { Slot = slot, Row = row, Id = Registry.RowId(row) }); LabDeferred++; } return ProxyReal.None; }
                    // A proxyable template decodes the object's state and chooses the variant; any
                    // other template gives its fixed Real reason.
                    why = t.Proxyable ? ProxyTemplates.Decode(t, z, out variant) : t.Real;
                    stateReal = t.Proxyable && (why != ProxyReal.None);
                }
                if (why != ProxyReal.None)
                {
                    RemoveInstance(slot, row); SetReason(row, (byte)why);
                    return why;
                }
                // t is set here, because every branch that leaves it null has either returned or
                // set a reason other than None.
                ProxyInst inst = Make(t!, z, row, variant);
                int h = Store.HandleOf(row);
                // An existing handle is updated in place. Only a newly added instance counts
                // toward LabBuilt.
                if (h >= 0) Store.Set(h, in inst, slot);
                else { h = Store.Add(slot, in inst); LabBuilt++; }
                SyncFx(row, in inst);
                // An instance inside a far active area stays stored but is recorded as real, under
                // FarActiveReason.
                SetReason(row, (inst.Flags & FarActive) != 0 ? FarActiveReason : (byte)ProxyReal.None);
                // Created and not far-active means a real object exists while the proxy now stands
                // in for it, so that object is queued for draining. Flags IsCreated|Distant mask
                // down to IsCreated and drain; IsCreated|FarActive mask to 3 and do not.
                if ((inst.Flags & (IsCreated | FarActive)) == IsCreated)
                {
                    _drain.Add(new Drain { Zdo = z, Id = z.m_uid });
                }
                return ProxyReal.None;
            }

            private void Redecode(int slot, int row)
            {
                // Asks for a relist only when a row that was drawn as a proxy stops being one.
                bool was = IsProxied(row);
                bool sr;
                Decode(slot, row, deferIfMissing: true, out sr);
                if (was && !IsProxied(row)) Realize();
            }

            private bool IsProxied(int row)
            {
                int h = Store.HandleOf(row);
                // Proxied means stored and not in a far active area.
                return h >= 0 && (Store.Get(h).Flags & FarActive) == 0;
            }

            /// <summary>
            /// Builds the drawing record: the world root, then a bounding sphere from the variant's
            /// centre and extents scaled by the root's largest axis scale. For example, extents
            /// (1,2,2) have magnitude 3, so a root scaled by 2 gives a radius of 6. It then adds
            /// the LOD reference point and size, and flags taken from the registry and the active
            /// areas.
            /// </summary>
            private ProxyInst Make(ProxyTemplates.VisualTemplate t, ZDO z, int row, int variant)
            {
                Matrix4x4 root = ProxyTemplates.RootOf(t, z);
                var v = ProxyTables.Variants[variant];
                var tpl = ProxyTables.Templates[t.Id];

                var inst = new ProxyInst
                {
                    Root = root,
                    Center = root.MultiplyPoint3x4(v.Center),
                    Radius = v.Extents.magnitude * MaxScale(in root),
                    Template = t.Id, Variant = variant, Row = row,
                };
                // The variant's LOD set, placed with the instance's root.
                inst.LodSet = v.LodSet;
                // A negative LodSet means the variant has none; LodRef and LodSize then keep their
                // defaults.
                if (v.LodSet >= 0)
                {
                    var ld = ProxyTables.LodSets[v.LodSet];
                    // The LOD set's local frame is applied under the root, so its reference point
                    // and size follow the instance's position and scale.
                    Matrix4x4 lodWorld = root * ld.LodLocal;
                    inst.LodRef = lodWorld.MultiplyPoint3x4(ld.LodLocalRef);
                    inst.LodSize = ld.LodSize * MaxScale(in lodWorld);
                }
                uint flags = 0;
                if (Registry.RowCreated(row)) flags |= IsCreated;
                if (Registry.RowDistant(row)) flags |= Distant;
                if (v.PartCount == 0) flags |= CullDistanced;
                if (InFarActive(z.GetPosition())) flags |= FarActive;
                inst.Flags = flags;
                return inst;
            }

            /// <summary>
            /// The length of each of the first three columns is the scale along that axis. The
            /// largest is returned so a sphere or size still covers the object under uneven scale;
            /// column lengths 1, 3 and 2 give 3.
            /// </summary>
            private static float MaxScale(in Matrix4x4 m)
            {
                float x = new Vector3(m.m00, m.m10, m.m20).magnitude;
                float y = new Vector3(m.m01, m.m11, m.m21).magnitude;
                float z = new Vector3(m.m02, m.m12, m.m22).magnitude;
                return Mathf.Max(x, Mathf.Max(y, z));
            }

            private void RemoveInstance(int slot, int row)
            {
                // Carriers are dropped even when the row has no instance; the handle is removed
                // and counted only if one exists.
                DropFx(row);
                int h = Store.HandleOf(row);
                if (h < 0) return;
                Store.Remove(slot, row);
                LabRemoved++;
            }

            // ========== the things in the model besides the visual itself ==========
            // A template's effect sources get carrier objects while its row is proxied, not created and not in a far active area.
            private void SyncFx(int row, in ProxyInst inst)
            {
                // Carriers are wanted only for a template with effect sources whose instance is
                // neither created nor far-active. In every other case the existing set, if any, is
                // destroyed.
                ProxyTemplates.VisualTemplate? t = ProxyTemplates.ById(inst.Template);
                bool want = t != null && t.FxSources != null && (inst.Flags & (IsCreated | FarActive)) == 0;
                _carriers.TryGetValue(row, out UnityEngine.GameObject[]? cur);
                if (!want) { if (cur != null) DropFx(row); return; }
                // A new carrier set is made when none exists or the number of sources has changed.
                // Otherwise the existing carriers are only moved, rotated and scaled to the new
                // root.
                if (cur == null || cur.Length != t!.FxSources!.Length)
                {
                    if (cur != null) DropFx(row);
                    cur = new UnityEngine.GameObject[t!.FxSources!.Length];
                    for (int i = 0; i < cur.Length; i++)
                    {
                        // Placed at the source's local transform under the instance's root.
                        UnityEngine.Matrix4x4 w = inst.Root * t.FxLocals![i];
                        // The position comes from the matrix's fourth column. Rotation and lossy
                        // scale come from the same world matrix.
                        cur[i] = UnityEngine.Object.Instantiate(t.FxSources![i], (UnityEngine.Vector3)w.GetColumn(3), w.rotation);
                        cur[i].transform.localScale = w.lossyScale;
                        if (t.FxLods != null && t.FxLods[i] != null) CopyLod(cur[i], t.FxLods[i]!, in inst.Root);
                    }
                    // LabCarriers counts carrier sets, one per row, not single objects.
                    _carriers[row] = cur; FarProxies.LabCarriers++;
                }
                else for (int i = 0; i < cur.Length; i++) if (cur[i] != null) { UnityEngine.Matrix4x4 w = inst.Root * t.FxLocals![i]; cur[i].transform.SetPositionAndRotation(w.GetColumn(3), w.rotation); cur[i].transform.localScale = w.lossyScale; }
            }

            /// <summary>
            /// Builds a LODGroup on a new carrier. Renderer i joins level l when bit l of Masks[i]
            /// is set, so mask 0b101 puts a renderer in levels 0 and 2. Renderers are matched by
            /// their position in GetComponentsInChildren order, up to the shorter of the renderer
            /// and mask arrays.
            /// </summary>
            private static void CopyLod(UnityEngine.GameObject carrier, ProxyTemplates.FxLod spec, in UnityEngine.Matrix4x4 root)
            {
                var rs = carrier.GetComponentsInChildren<UnityEngine.Renderer>(true);
                var lods = new UnityEngine.LOD[spec.Heights.Length];
                var keep = new System.Collections.Generic.List<UnityEngine.Renderer>();
                for (int l = 0; l < lods.Length; l++)
                {
                    keep.Clear();
                    for (int i = 0; i < rs.Length && i < spec.Masks.Length; i++) if ((spec.Masks[i] & (1 << l)) != 0) keep.Add(rs[i]);
                    lods[l] = new UnityEngine.LOD(spec.Heights[l], keep.ToArray()) { fadeTransitionWidth = spec.Fades[l] };
                }
                var g = carrier.AddComponent<UnityEngine.LODGroup>();
                g.fadeMode = spec.FadeMode; g.animateCrossFading = spec.Animate;
                g.SetLODs(lods);
                // The reference point and size from the instance's root.
                UnityEngine.Matrix4x4 w1 = root * spec.GroupLocal;
                UnityEngine.Vector3 live = w1.MultiplyPoint3x4(spec.RefLocal);
                float liveSize = spec.Size * MaxScale(in w1);
                // The reference point is stored in the carrier's local space, so it is converted
                // from the world point taken from the instance's root.
                g.localReferencePoint = carrier.transform.InverseTransformPoint(live);
                {
                    UnityEngine.Matrix4x4 c1 = carrier.transform.localToWorldMatrix;
                    float cScale = MaxScale(in c1);
                    // The size is in the carrier's local units, so the world size is divided by
                    // the carrier's own largest scale. A world size of 8 under scale 2 gives 4; a
                    // zero scale keeps the world size.
                    g.size = cScale > 0 ? liveSize / cScale : liveSize;
                }
            }

            /// <summary>
            /// Destroys the row's carrier set and takes one off LabCarriers. A row without a set is
            /// left unchanged.
            /// </summary>
            private void DropFx(int row)
            {
                if (!_carriers.TryGetValue(row, out UnityEngine.GameObject[]? cur)) return;
                foreach (UnityEngine.GameObject c in cur) if (c != null) UnityEngine.Object.Destroy(c);
                _carriers.Remove(row); FarProxies.LabCarriers--;
            }

            // ========== why it is what it is (the snapshot readout) ==========
            private void SetReason(int row, byte why)
            {
                // Keeps LabRealRows counting each row under its current real reason, moving one
                // count from the old reason to the new one; Unknown and None count nowhere.
                // Negative rows are ignored. The table grows by doubling until the row fits,
                // filling new entries with Unknown, so length 256 and row 600 grow it to 1024.
                if (row < 0) return;
                if (row >= _reason.Length)
                {
                    int n0 = _reason.Length;
                    int n = n0;
                    while (n <= row) n *= 2;
                    Array.Resize(ref _reason, n);
                    for (int i = n0; i < n; i++) _reason[i] = Unknown;
                }
                byte cur = _reason[row];
                if (cur == why) return;
                if (cur != Unknown && cur != (byte)ProxyReal.None) FarProxies.LabRealRows[cur]--;
                if (why != Unknown && why != (byte)ProxyReal.None) FarProxies.LabRealRows[why]++;
                _reason[row] = why;
            }

            /// <summary>
            /// The unsigned compare rejects negative rows as well as rows past the end.
            /// </summary>
            internal byte ReasonOf(int row) => (uint)row < (uint)_reason.Length ? _reason[row] : Unknown;

            // ========== the registry's events ==========
            public void RowAdded(SectorRec rec, int row)
            {
                // In a built sector the new row is decoded now, and deferred if its template is
                // missing. ProxyDraw is told only when this call created the instance, not when
                // one already existed.
                try
                {
                    if (Dead) return;
                    if (!SpanBuilt(rec.Slot)) return;       // built as part of its sector
                    bool had = Store.HandleOf(row) >= 0;
                    bool sr; Decode(rec.Slot, row, deferIfMissing: true, out sr);
                    if (!had && Store.HandleOf(row) >= 0) ProxyDraw.Born(row);
                }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// The instance is removed only while the sector still has a span. ProxyDraw and the
            /// reason are cleared in either case.
            /// </summary>
            public void RowRemoved(SectorRec rec, int row)
            {
                try
                {
                    if (Dead) return;
                    if (rec != null && Store.HasSpan(rec.Slot)) RemoveInstance(rec.Slot, row);
                    ProxyDraw.Gone(row);
                    SetReason(row, Unknown);
                }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// Only rows of built sectors are decoded again; the others wait for their sector's
            /// build.
            /// </summary>
            public void RowChanged(SectorRec rec, int row)
            {
                try
                {
                    if (Dead) return;
                    if (!SpanBuilt(rec.Slot)) return;
                    Redecode(rec.Slot, row);
                }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// Keeps the stored created bit in step with the registry's event, then updates the
            /// carriers, which exist only while the row is not created. A row that becomes created
            /// outside a far active area has its new real object queued for draining.
            /// </summary>
            public void RowCreated(int row, bool created)
            {
                try
                {
                    if (Dead) return;
                    int h = Store.HandleOf(row);
                    if (h < 0) return;
                    ProxyInst ins = Store.Get(h);
                    uint f = created ? (ins.Flags | IsCreated) : (ins.Flags & ~IsCreated);
                    Store.SetFlags(h, f, Registry.RowRecSlot(row));
                    { ProxyInst i0 = Store.Get(h); SyncFx(row, in i0); }
                    if (created && (f & FarActive) == 0)
                    {
                        ZDO z = Registry.RowZdo(row);
                        _drain.Add(new Drain { Zdo = z, Id = z.m_uid });
                    }
                }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// Each registry build queues the slot; duplicates are absorbed by Queue.
            /// </summary>
            public void SectorBuilt(SectorRec rec)
            {
                try { if (!Dead) Queue(rec.Slot); }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// had is true when the built span held more instances than its InActive count. The
            /// relist is then asked for only when the registry's WillBuild is off.
            /// </summary>
            public void SectorUnbuilt(SectorRec rec)
            {
                try
                {
                    if (Dead) return;
                    bool had = SpanBuilt(rec.Slot) && Store.SpanAt(rec.Slot).Count > Store.SpanAt(rec.Slot).InActive;
                    Unbuilt(rec);
                    if (had && !Registry.WillBuild) Realize();
                }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// Unlike SectorUnbuilt, this also frees the slot's span in the store and asks for no
            /// relist.
            /// </summary>
            public void SectorDropped(SectorRec rec)
            {
                try
                {
                    if (Dead) return;
                    if (!Store.HasSpan(rec.Slot)) return;
                    Unbuilt(rec);
                    Store.Free(rec.Slot);
                }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// Roles play no part in building; CollectSpans reads them from the area when spans are
            /// collected.
            /// </summary>
            public void RolesChanged(SectorRec rec) { }

            /// <summary>
            /// The registry resynced its created bits, so every stored instance is checked again.
            /// </summary>
            public void CreatedResynced()
            {
                try { if (!Dead) RefreshCreated(); }
                catch (Exception e) { FarProxies.Failed(e); }
            }

            /// <summary>
            /// Only marks the builder dead, without a try block. On its next call Update sees Dead
            /// and stops the builder, which disposes the store.
            /// </summary>
            public void RegistryDisposed()
            {
                Dead = true;
            }

            // ========== the created bit, when the events are off ==========
            private void RefreshCreated()
            {
                // Walks every built span and applies the same steps as RowCreated to each instance
                // whose created bit differs from the registry. Its cost grows with the number of
                // stored instances, and PollCreated runs it each frame.
                for (int slot = 0; slot < Store.SpanCapacity; slot++)
                {
                    if (!SpanBuilt(slot)) continue;
                    ref ProxyStore.Span s = ref Store.SpanAt(slot);
                    for (int k = 0; k < s.Count; k++)
                    {
                        int h = Store.HandleAt(slot, k);
                        ProxyInst ins = Store.Get(h);
                        bool c = Registry.RowCreated(ins.Row);
                        if (c != ((ins.Flags & IsCreated) != 0))
                        {
                            Store.SetFlags(h, c ? ins.Flags | IsCreated : ins.Flags & ~IsCreated, slot);
                            { ProxyInst i0 = Store.Get(h); SyncFx(ins.Row, in i0); }
                            if (c && (ins.Flags & FarActive) == 0)
                            {
                                ZDO z = Registry.RowZdo(ins.Row);
                                _drain.Add(new Drain { Zdo = z, Id = z.m_uid });
                            }
                        }
                    }
                }
            }

            private void PollCreated() => RefreshCreated();

            // ========== the places ==========
            // The active zones, read again when the areas' version, the simulation distance or the zone size changes (checked once per frame).
            private void RefreshActive()
            {
                // The version is -1 when there is no portal system or no remote areas.
                RemoteAreas? far = PortalSystem.Instance?.Areas;
                int ver = far != null ? far.ActiveAreasVersion : -1;
                int frame = Time.frameCount;
                // Two gates. Either the version or the frame must differ to go on, and then the
                // version, simulation distance or zone size must differ before the zones are read
                // again.
                if (ver == _activeVersion && frame == _activeFrame) return;
                ZNet inst = ZNet.instance;
                ZoneSystem zs = ZoneSystem.instance;
                // Without a network or zone system nothing is read and _activeFrame stays
                // unchanged, so the next call tries again.
                if (inst == null || zs == null) return;
                _activeFrame = frame;
                var sim = inst.GetSyncedSimulationDistance();
                float size = zs.m_zoneSize;
                if (ver == _activeVersion && sim.Equals(_activeSim) && size == _activeZoneSize) return;
                _activeVersion = ver; _activeSim = sim; _activeZoneSize = size;
                _zones.Clear();
                far?.CollectActiveZones(_zones);
                // Grows to at least double the old size: 16 slots and 20 zones give 32.
                if (_active.Length < _zones.Count) _active = new ActiveArea[Math.Max(_zones.Count, _active.Length * 2)];
                for (int i = 0; i < _zones.Count; i++) _active[i] = ActiveArea.Of(_zones[i], sim, size);
                _activeCount = _zones.Count;
                // New areas mean instances may have crossed a boundary, so Frame runs Boundary.
                _boundaryDirty = true;
            }

            private bool InFarActive(Vector3 at)
            {
                // A linear scan over every active area, used for each instance Make creates and
                // each one Boundary checks.
                for (int i = 0; i < _activeCount; i++) if (_active[i].Holds(at)) return true;
                return false;
            }

            /// <summary>
            /// A cheap pre-check in zone coordinates: a sector zone within two steps on both axes
            /// of any active zone is looked at further. With active zone (10,4), zone (12,2) counts
            /// as near but (13,4) does not.
            /// </summary>
            private bool NearActive(Vector2s zone)
            {
                for (int i = 0; i < _activeCount; i++)
                    if (Math.Abs(_zones[i].x - zone.x) <= 2 && Math.Abs(_zones[i].y - zone.y) <= 2) return true;
                return false;
            }

            // The active areas changed: instances that entered one become real, instances that left one are proxied again and their real objects drained.
            private void Boundary()
            {
                // Cleared first, so the next change to the areas sets it again for a new pass.
                _boundaryDirty = false;
                LabBoundaryPasses++;
                bool relist = false;
                for (int slot = 0; slot < Store.SpanCapacity; slot++)
                {
                    if (!SpanBuilt(slot)) continue;
                    ref ProxyStore.Span s = ref Store.SpanAt(slot);
                    SectorRec? rec = Registry.RecAt(slot);
                    if (rec == null || s.Count == 0) continue;
                    // A sector far from every active zone is skipped unless it still holds
                    // far-active instances; those are then all turned back, because now is false
                    // for each.
                    bool near = NearActive(rec.Zone);
                    if (!near && s.InActive == 0) continue;
                    for (int k = 0; k < s.Count; k++)
                    {
                        int h = Store.HandleAt(slot, k);
                        ProxyInst ins = Store.Get(h);
                        bool was = (ins.Flags & FarActive) != 0;
                        // The instance's position is the translation column of its root.
                        bool now = near && InFarActive(new Vector3(ins.Root.m03, ins.Root.m13, ins.Root.m23));
                        if (was == now) continue;
                        LabBoundaryFlips++;
                        uint f = now ? ins.Flags | FarActive : ins.Flags & ~FarActive;
                        Store.SetFlags(h, f, slot);
                        { ProxyInst i0 = Store.Get(h); SyncFx(ins.Row, in i0); }
                        SetReason(ins.Row, now ? FarActiveReason : (byte)ProxyReal.None);
                        // An instance entering an area needs a relist so its real object can
                        // replace the proxy. One leaving an area while its real object exists has
                        // that object queued for draining.
                        if (now) relist = true;
                        else if ((f & IsCreated) != 0)
                        {
                            ZDO z = Registry.RowZdo(ins.Row);
                            _drain.Add(new Drain { Zdo = z, Id = z.m_uid });
                        }
                    }
                }
                if (relist) Realize();
            }

            // The real objects of proxied rows are destroyed, within the per-frame budgets; the ones the game itself keeps around the player are parked until the player changes zone.
            private void RunDrain()
            {
                // The drain needs the network, the zone system and the scene; without any of them
                // it waits, and parked entries are kept.
                ZNet net = ZNet.instance;
                ZoneSystem zs = ZoneSystem.instance;
                ZNetScene scene = ZNetScene.instance;
                if (net == null || zs == null || scene == null) return;
                Vector2s me = ZoneSystem.GetZone(net.GetReferencePosition());
                // When the player changes zone, every parked entry goes back into the drain to be
                // judged again.
                if (!_drainZoneKnown || me != _drainZone)
                {
                    _drainZone = me;
                    _drainZoneKnown = true;
                    if (_parked.Count > 0) { _drain.AddRange(_parked); _parked.Clear(); }
                }
                if (_drainHead >= _drain.Count) { _drain.Clear(); _drainHead = 0; return; }
                // Entries keep waiting until DrawRan is set.
                if (!DrawRan) return;
                global::SimulationDistance sim = net.GetSyncedSimulationDistance();
                Dictionary<ZDO, ZNetView> instances = s_instances(scene);
                _clock.Restart();
                int removed = 0;
                // Stops at 64 objects or 0.5 ms, whichever comes first, and leftovers carry over
                // to the next frame. Entries are skipped if their ZDO was reused or is no longer
                // created, if the row has no instance, or if the instance or the object's position
                // is in a far active area.
                while (_drainHead < _drain.Count && removed < DrainPerFrame && _clock.Elapsed.TotalMilliseconds < DrainBudgetMs)
                {
                    Drain d = _drain[_drainHead++];
                    ZDO? z = d.Zdo;
                    if (z == null || z.m_uid != d.Id || !z.Created) continue;
                    int row = Registry.FindRow(z);
                    int h = Store.HandleOf(row);
                    if (h < 0) continue;
                    ProxyInst ins = Store.Get(h);
                    if ((ins.Flags & FarActive) != 0) continue;
                    if (InFarActive(z.GetPosition())) continue;

                    // Objects the game itself keeps near the player are parked instead of
                    // destroyed.
                    if (GameLists(z, me, sim, zs)) { _parked.Add(d); LabParked++; continue; }
                    // Only a view that is registered for this ZDO and still bound to it is
                    // destroyed.
                    if (!instances.TryGetValue(z, out ZNetView view) || view == null || !ReferenceEquals(view.GetZDO(), z)) continue;
                    UnityEngine.GameObject go = view.gameObject;
                    // The view is unbound and removed from the scene's map before its object is
                    // destroyed, and the instance index is told about the change.
                    view.ResetZDO();
                    instances.Remove(z);
                    UnityEngine.Object.Destroy(go);
                    DorlaVan.Engine.SectorInstanceIndexModule.NotifyChanged(z);
                    // The instance is read again before its created bit is cleared, so flags set
                    // during the steps above are kept.
                    ins = Store.Get(h);
                    if ((ins.Flags & IsCreated) != 0) Store.SetFlags(h, ins.Flags & ~IsCreated, Registry.RowRecSlot(row));
                    LabDrained++;
                    removed++;
                }
                // The same compaction as the build queue, with a 1024-entry threshold.
                if (_drainHead >= _drain.Count) { _drain.Clear(); _drainHead = 0; }
                else if (_drainHead > 1024 && _drainHead * 2 > _drain.Count) { _drain.RemoveRange(0, _drainHead); _drainHead = 0; }
            }

            // Whether the game itself keeps this object around the player: within the near simulation distance, or within the total one for distant objects.
            private static bool GameLists(ZDO z, Vector2s me, global::SimulationDistance sim, ZoneSystem zs)
            {
                // Distances are counted in sectors, as the larger of the x and y gaps, so sectors
                // (3,5) and (6,4) are 3 apart. Within the near distance an object is kept when it
                // is in the same sector, in classic mode, or when the zone system reports it
                // within the radius. A distant object is also kept out to the total distance.
                Vector2s z2 = z.GetSector();
                int d = Math.Max(Math.Abs(z2.x - me.x), Math.Abs(z2.y - me.y));
                int near = sim.NearSimulationDistance;
                if (d <= near && (d == 0 || sim.IsClassic || zs.ZonesWithinRadius(me, z2, near, false))) return true;
                int total = sim.TotalSimulationDistance;
                return z.Distant && d <= total && (sim.IsClassic || zs.ZonesWithinRadius(me, z2, total, true));
            }

            // The score, for the snapshot.
            internal ProxyState StateOf(ZDO z)
            {
                // Reads the areas first so the far-active test is current. A row in a built span
                // reports Real when its instance is far-active or inside an area, Proxy otherwise,
                // and Real when a reason is recorded without an instance; rows with nothing
                // decided go to Predict. When WillBuild is off, everything not already decided
                // reports Real.
                RefreshActive();
                int row = Registry.FindRow(z);
                SectorRec rec; uint sector;
                if (row >= 0)
                {
                    int slot = Registry.RowRecSlot(row);
                    if (slot >= 0 && SpanBuilt(slot))
                    {
                        int h = Store.HandleOf(row);
                        if (h >= 0) return ((Store.Get(h).Flags & FarActive) != 0 || InFarActive(z.GetPosition())) ? ProxyState.Real : ProxyState.Proxy;
                        return ReasonOf(row) != Unknown ? ProxyState.Real : Predict(z);
                    }
                    if (!Registry.WillBuild) return ProxyState.Real;
                    return Predict(z);
                }
                if (!Registry.WillBuild) return ProxyState.Real;
                sector = ZoneSystem.GetSectorIndex(z.GetPosition()).Sector;
                // Without a row, sector 0, an unknown sector or a sector already built reports
                // Real; only an unbuilt sector is predicted.
                if (sector == 0 || !Registry.TryRec(sector, out rec) || rec.Built) return ProxyState.Real;
                return Predict(z);
            }

            private ProxyState Predict(ZDO z)
            {
                // Runs Decode's checks in the same order but without decoding the object's state.
                // An unknown or proxyable template gives Waiting.
                if (!z.Persistent) return ProxyState.Real;
                Vector3 p = z.GetPosition();
                if (p.y > InteriorHeight) return ProxyState.Real;
                if (InFarActive(p)) return ProxyState.Real;
                var t = ProxyTemplates.Peek(z.GetPrefab(), true);
                if (t != null && !t.Proxyable) return ProxyState.Real;
                return ProxyState.Waiting;
            }

            // ========== lookups and the drawing inputs ==========
            internal bool TryGet(ZDO z, out ProxyInst inst)
            {
                // Finds the instance through the row, but reports it only when it is not
                // far-active.
                if (TryGetAny(z, out inst)) return (inst.Flags & FarActive) == 0;
                return false;
            }

            // Regardless of the FarActive bit.
            internal bool TryGetAny(ZDO z, out ProxyInst inst)
            {
                inst = default;
                // inst stays default when no instance is found.
                int h = Store.HandleOf(Registry.FindRow(z));
                if (h < 0) return false;
                inst = Store.Get(h);
                return true;
            }

            internal void AddSpan(int slot, uint sector, SectorRole role, bool distantOnly, List<ProxySpanRef> into)
            {
                // Spans without data add nothing. page is a NativeArray handle, so the reference
                // shares the store's memory instead of holding a copy of the instances.
                if (!Store.SpanData(slot, out NativeArray<ProxyInst> page, out int start, out int count, out Bounds bounds)) return;
                into.Add(new ProxySpanRef { Page = page, Start = start, Count = count, Sector = sector, Role = role, DistantOnly = distantOnly, Bounds = bounds });
            }

            // Drawn now, for the snapshot (counted once per frame).
            internal int LiveDrawn()
            {
                // Counts the instances flagged Drawn across every span; later calls in the same
                // frame return the cached count.
                if (_liveFrame == Time.frameCount) return _liveDrawn;
                _liveFrame = Time.frameCount;
                int n = 0;
                for (int slot = 0; slot < Store.SpanCapacity; slot++)
                {
                    if (!Store.SpanData(slot, out NativeArray<ProxyInst> page, out int start, out int count, out _)) continue;
                    for (int k = 0; k < count; k++) if (page[start + k].Drawn) n++;
                }
                return _liveDrawn = n;
            }

            internal string Describe()
            {
                // spans counts spans that hold a page, and built counts those of them that are
                // marked Built.
                int spans = 0, built = 0;
                for (int s = 0; s < Store.SpanCapacity; s++) if (Store.HasSpan(s) && Store.SpanAt(s).Page >= 0) { spans++; if (Store.SpanAt(s).Built) built++; }
                return (Retiring ? "retiring" : "proxying") + ", " + Store.Count + " proxies (" + LiveDrawn() + " drawn now) in " + built + "/" + spans + " sector spans, " + Store.PageCount + " pages "
                     + "(~" + (Store.NativeBytes / 1024) + " KB native, ~" + (Store.ManagedBytes / 1024) + " KB managed; tables ~" + (ProxyTables.NativeBytes / 1024) + " KB), "
                     + "queued sectors " + (_queue.Count - _queueHead) + ", deferred rows " + _deferred.Count + ", drain " + (_drain.Count - _drainHead) + " (+" + _parked.Count + " kept for the player), "
                     + "active areas " + _activeCount + ", created bits " + (Registry.CreatedExact ? "from the instance events" : "polled");
            }
        }

        /// <summary>
        /// Rows counted under each real reason, indexed by reason value and kept by SetReason; Stop
        /// clears it.
        /// </summary>
        internal static readonly int[] LabRealRows = new int[(int)ProxyReal.Count];

        /// <summary>
        /// Alive means a builder exists. Proxying also needs it neither retiring nor dead. Drawing
        /// excludes only a dead builder, so a retiring builder still draws.
        /// </summary>
        internal static bool Alive => s_builder != null;
        internal static bool Proxying => s_builder != null && !s_builder.Retiring && !s_builder.Dead;
        internal static bool Drawing => s_builder != null && !s_builder.Dead;
        private static bool s_drawVerified;
        private static int s_drawVerifiedFrame = -1;
        internal static ProxyStore? Store => s_builder?.Store;
        internal static SectorRegistry? Registry => s_builder?.Registry;

        /// <summary>
        /// The store's version, or -1 when there is no builder.
        /// </summary>
        internal static int Version => s_builder == null ? -1 : s_builder.Store.Version;

        /// <summary>
        /// Set by Failed. While it is set, Update wants no builder until Switched clears it.
        /// </summary>
        private static bool s_broken;
        private static int s_errors;
        /// <summary>
        /// The earliest unscaled time at which the next error may be logged.
        /// </summary>
        private static float s_errorAt;

        /// <summary>
        /// The single live builder, or null when proxying is off.
        /// </summary>
        private static ProxyBuilder? s_builder;

        // A Far.* switch was set: an earlier error no longer stops the proxies.
        internal static void Switched()
        {
            // Clears only the error flag; the next Update decides whether to start again.
            s_broken = false;
        }

        // Called every frame; the Far.Proxies switch lives here.
        internal static void Update(SectorRegistry registry)
        {
            // Proxies are wanted only when the switch is on, the registry is on and live, no error
            // is pending and a graphics device exists. A dead builder, or one tied to another
            // registry, is stopped first.
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            double ms;
            try
            {
                bool want = FarFlags.Proxies && FarWorld.RegistryOn && registry != null
                    && !registry.Disposed && !s_broken && Graphics();
                ProxyBuilder? b = s_builder;
                if (b != null && (b.Dead || !ReferenceEquals(b.Registry, registry)))
                {
                    // The registry went away or another one is in use: the store starts over if the settings are still on.
                    Stop(s_broken ? "an error" : b.Dead ? "the registry went" : "another registry");
                    b = null;
                }
                // Three transitions follow. A builder starts when proxies are wanted and none
                // exists, and a retiring builder resumes when they are wanted again. When they are
                // not wanted, the builder stops at once after an error or a lost registry, or else
                // starts retiring.
                if (want && b == null) b = Start(registry!);
                else if (want && b!.Retiring) { b.Retiring = false; Plugin.Log.LogInfo("FarProxies: proxying again"); }
                else if (!want && b != null && !b.Retiring)
                {
                    if (s_broken || registry == null || registry.Disposed || !FarWorld.RegistryOn)
                    {
                        Stop(s_broken ? "an error" : "no registry");
                        b = null;
                    }
                    else
                    {
                        // Settings off: the proxies stay drawn until the real objects are back; no new proxy is taken on.
                        b.Retiring = true;
                        b.RetireAt = Time.unscaledTime;
                        RealizeVersion++;
                        LabRealizes++;
                        Plugin.Log.LogInfo("FarProxies: switched off, the proxied objects are made again (proxies drawn meanwhile)");
                    }
                }
                // A retiring builder still runs its frame, and it is stopped once nothing is drawn
                // or 300 seconds have passed.
                if (b != null)
                {
                    b.Frame();
                    if (b.Retiring && (b.LiveDrawn() == 0 || Time.unscaledTime - b.RetireAt > RetireSeconds))
                        Stop("retired");
                }
                // FrameSync runs only while a builder exists, so a frame in which it was stopped
                // skips it.
                if (s_builder != null) ProxyDraw.FrameSync();
            }
            catch (Exception e) { Failed(e); }

            // Timestamp ticks are converted to milliseconds: 30,000 ticks at a frequency of
            // 10,000,000 make 3 ms.
            ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (ms > LabUpdateMsMax) LabUpdateMsMax = ms;
        }

        /// <summary>
        /// A Null device type, as in a run with no graphics, has nothing to draw, so no builder is
        /// started.
        /// </summary>
        private static bool Graphics() => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        /// <summary>
        /// The builder is published and DrawRan reset before Attach, so the sectors queued during
        /// Attach belong to the builder that lookups see.
        /// </summary>
        private static ProxyBuilder Start(SectorRegistry registry)
        {
            var b = new ProxyBuilder(registry);
            s_builder = b;
            DrawRan = false;                            // the drain waits until the proxies have drawn
            LabStarts++;
            b.Attach();
            Plugin.Log.LogInfo($"FarProxies: on (registry generation {registry.Generation}, {registry.SectorCount} sector(s) queued)");
            return b;
        }

        /// <summary>
        /// s_builder is cleared before Dispose, so lookups stop seeing the builder at once. A
        /// failing Dispose is logged and Stop still finishes: it bumps RealizeVersion for a relist,
        /// zeroes LabRealRows and clears ProxyDraw.
        /// </summary>
        internal static void Stop(string why)
        {
            ProxyBuilder? b = s_builder;
            if (b == null) return;
            s_builder = null;
            LabStops++;
            try { b.Dispose(); } catch (Exception e) { Plugin.Log.LogError($"FarProxies: dropping the store: {e}"); }
            RealizeVersion++;
            LabRealizes++;
            Array.Clear(LabRealRows, 0, LabRealRows.Length);
            ProxyDraw.Clear(false);
            Plugin.Log.LogInfo($"FarProxies: off ({why})");
        }

        // The scene went away: proxies and templates both bound to the old world.
        internal static void Clear()
        {
            // Templates and ProxyDraw's full state are cleared only here, not on an ordinary Stop.
            Stop("the scene went");
            ProxyTemplates.Clear();
            ProxyDraw.Clear(true);
        }

        /// <summary>
        /// Counts the error and logs at most once every 10 seconds. It then marks proxying broken
        /// and detaches the builder, which sets Dead, so the next Update stops it with "an error".
        /// </summary>
        internal static void Failed(Exception e)
        {
            s_errors++;
            LabErrors++;
            if (Time.unscaledTime >= s_errorAt)
            {
                s_errorAt = Time.unscaledTime + 10f;       // the same failure is not logged every frame
                Plugin.Log.LogError($"FarProxies: error {s_errors}, proxies stop until a Far.* switch is set again: {e}");
            }
            s_broken = true;
            if (s_builder != null) s_builder.Detach();
        }

        // The snapshot's score for an instance.
        internal static ProxyState StateOf(ZDO? zdo) { ProxyBuilder? b = s_builder; return b == null || b.Retiring || b.Dead || zdo == null ? ProxyState.Real : b.StateOf(zdo); }

        // The proxy spans of a remote area: its near sectors and its ring.
        internal static int CollectSpans(AreaSectors? a, List<ProxySpanRef> into)
        {
            // Near sectors come with their own roles and every instance, while ring sectors are
            // marked distantOnly. A dead area, or one whose registry differs from the builder's,
            // gives 0.
            into.Clear();
            ProxyBuilder? b = s_builder;
            if (b == null || b.Dead || a == null || !a.Live || !ReferenceEquals(a.Registry, b.Registry)) return 0;
            for (int i = 0; i < a.NearRecs.Length; i++) b.AddSpan(a.NearRecs[i], a.Near[i], a.NearRoles[i], distantOnly: false, into);
            for (int i = 0; i < a.RingRecs.Length; i++) b.AddSpan(a.RingRecs[i], a.Ring[i], SectorRole.Ring, distantOnly: true, into);
            return into.Count;
        }

        // The spans of the area behind a far portal.
        internal static int CollectSpans(ZDOID farPortal, List<ProxySpanRef> into)
        {
            // Looks up the area behind the portal and collects its spans; without remote areas or
            // a builder it gives 0.
            into.Clear();
            RemoteAreas? r = PortalSystem.Instance?.Areas;
            if (r == null || s_builder == null) return 0;
            return CollectSpans(r.SectorsOf(farPortal), into);
        }

        // A material caught drawing wrong is rejected from the templates.
        internal static void RejectMaterial(Material m) => ProxyTemplates.RejectMaterial(m);

        /// <summary>
        /// Each lookup returns false with a default instance when there is no live builder or the
        /// ZDO is null.
        /// </summary>
        internal static bool TryGet(ZDO zdo, out ProxyInst inst)
        {
            inst = default;
            ProxyBuilder? b = s_builder;
            return b != null && !b.Dead && zdo != null && b.TryGet(zdo, out inst);
        }

        internal static bool TryGetAny(ZDO zdo, out ProxyInst inst)
        {
            inst = default;
            ProxyBuilder? b = s_builder;
            return b != null && !b.Dead && zdo != null && b.TryGetAny(zdo, out inst);
        }

        internal static bool ReasonOf(int row, out ProxyReal why)
        {
            why = ProxyReal.None;
            ProxyBuilder? b = s_builder;
            if (b == null || b.Dead) return false;
            byte r = b.ReasonOf(row);
            // 255 is Unknown: the row has no recorded reason.
            if (r == 255) return false;
            why = (ProxyReal)r;
            return true;
        }

        // ========== the snapshot line ==========
        internal static string Describe()
        {
            // Starts with the switch, then the builder's own line or why there is none, then the
            // counters, the real-row counts and the template summary.
            var sb = new StringBuilder();
            sb.Append("FarProxies: Far.Proxies " + (FarFlags.Proxies ? "on" : "off") + ", ");
            ProxyBuilder? b = s_builder;
            if (b == null) sb.Append(s_broken ? $"stopped after {s_errors} error(s)" : "no store");
            else sb.Append(b.Describe());
            sb.Append($"; built {LabBuilt}, decodes {LabDecodes}, removed {LabRemoved}, sector builds {LabSectorBuilds} (waited for templates {LabSectorWaits}, rows deferred {LabDeferred}, slowest pass {LabBuildMsMax:0.000} ms), drained {LabDrained}, particle carriers {LabCarriers} (kept for the player {LabParked}), relists asked {LabRealizes}, boundary passes {LabBoundaryPasses} ({LabBoundaryFlips} flips), slowest update {LabUpdateMsMax:0.000} ms, starts {LabStarts}, stops {LabStops}, errors {LabErrors}; drawing: instanced {LabInstanced}, this frame {LabDrawCalls} calls / {LabDrawInstances} instances, cull {LabCullMs:0.000} ms, {ProxyDraw.Describe()}; rows real:");
            // Index 0 is skipped, and only reasons with a positive count appear.
            for (int i = 1; i < (int)ProxyReal.Count; i++)
                if (LabRealRows[i] > 0) sb.Append($" {(ProxyReal)i} {LabRealRows[i]}");
            sb.Append("; " + ProxyTemplates.Describe());
            return sb.ToString();
        }

        // ========== test hooks ==========
        internal static void LabResetCounters()
        {
            // LabStarts, LabStops, LabErrors and LabCarriers keep their values here.
            LabBuilt = LabDecodes = LabRemoved = LabSectorBuilds = LabSectorWaits = LabDeferred = LabDrained = LabParked = LabRealizes = 0;
            LabBoundaryPasses = LabBoundaryFlips = 0;
            LabUpdateMsMax = LabBuildMsMax = 0;
            LabInstanced = 0;
            ProxyTemplates.LabMakeMsMax = 0;
            ProxyDraw.LabResetCounters();
        }
    }
}

/*
 * Hooks ZDO and ZDOMan methods with Harmony so that sector adds and removes, sector moves, data
 * and owner revisions, deserialisation, destroys and portal listings are written to ZdoJournal as
 * events. Install resolves the methods, runs the journal's self-check, applies the patches and
 * then decides whether the journal counts as reliable. If a patch fails, every patch applied so
 * far is taken back. Prefixes capture what an event needs into Harmony's __state, and the postfix
 * or finalizer writes the event only when recording is on and that state was set. Static fields
 * hold one in-flight SetSector move and one in-flight portal listing, so the Removed and Added
 * calls made inside those methods fold into a single event.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace DorlaVan.Engine {

/// <summary>
/// Serializes ZDO sector, data, owner, destroy and portal-list changes into ZdoJournal for its subscribers
/// (DorlaVan's FarWorld), recording only while something is subscribed; each hook is one bool test until then.
/// </summary>
[EngineModule]
public static class ZdoJournalModule {

  // ============================================================= settings ===

  public static readonly Feature Feature = Features.Register("ZdoJournal", true,
      "Journal of ZDO sector, data, owner, destroy and portal-list changes for subscribers (DorlaVan's "
      + "FarWorld). Records only while something is subscribed; until then each hook is one flag test. "
      + "Off: nothing is recorded and subscribers resynchronise when it comes back on.");

  // ================================================================ hooks ===

  static void Install(Harmony harmony) {
    Type zdoType = typeof(ZDO), manType = typeof(ZDOMan);
    // The (ZDO, SectorIndex) parameter list shared by the three ZDOMan sector methods.
    Type[] sector = { typeof(ZDO), typeof(ZoneSystem.SectorIndex) };
    // Through Need, a missing required method throws MissingMethodException here, before any patch
    // is applied, so a failed lookup leaves nothing patched.
    MethodInfo dataRevision = Need<MethodInfo>(AccessTools.DeclaredMethod(zdoType, "IncreaseDataRevision", Type.EmptyTypes), "ZDO.IncreaseDataRevision");
    MethodInfo ownerRevision = Need<MethodInfo>(AccessTools.DeclaredMethod(zdoType, "IncreaseOwnerRevision", Type.EmptyTypes), "ZDO.IncreaseOwnerRevision");
    MethodInfo setSector = Need<MethodInfo>(AccessTools.DeclaredMethod(zdoType, "SetSector", new[] { typeof(ZoneSystem.SectorIndex) }), "ZDO.SetSector");
    MethodInfo addToSector = Need<MethodInfo>(AccessTools.DeclaredMethod(manType, "AddToSector", sector), "ZDOMan.AddToSector");
    MethodInfo initialAddToSector = Need<MethodInfo>(AccessTools.DeclaredMethod(manType, "InitialAddToSector", sector), "ZDOMan.InitialAddToSector");
    MethodInfo removeFromSector = Need<MethodInfo>(AccessTools.DeclaredMethod(manType, "RemoveFromSector", sector), "ZDOMan.RemoveFromSector");
    MethodInfo deserialize = Need<MethodInfo>(AccessTools.DeclaredMethod(zdoType, "Deserialize", new[] { typeof(ZPackage) }), "ZDO.Deserialize");
    MethodInfo handleDestroyedZdo = Need<MethodInfo>(AccessTools.DeclaredMethod(manType, "HandleDestroyedZDO", new[] { typeof(ZDOID) }), "ZDOMan.HandleDestroyedZDO");
    MethodInfo addIfPortal = Need<MethodInfo>(AccessTools.DeclaredMethod(manType, "AddIfPortal", new[] { typeof(ZDO), typeof(int) }), "ZDOMan.AddIfPortal");
    // From here on, lookups are optional: a null result leaves its hook out and adds an entry to
    // missing instead of failing the install.
    MethodInfo reset = AccessTools.DeclaredMethod(zdoType, "Reset", Type.EmptyTypes);
    MethodInfo setOwnerInternal = AccessTools.DeclaredMethod(zdoType, "SetOwnerInternal", new[] { typeof(long) });
    MethodInfo zdoData = AccessTools.DeclaredMethod(manType, "RPC_ZDOData", new[] { typeof(ZRpc), typeof(ZPackage) });
    MethodInfo destroyZdo = AccessTools.DeclaredMethod(manType, "RPC_DestroyZDO", new[] { typeof(long), typeof(ZPackage) });
    FieldInfo sessionField = AccessTools.DeclaredField(manType, "m_sessionID");
    // The accessor is built only for an instance long field. Otherwise s_sessionOf stays null and
    // the RPC_DestroyZDO hook is left out, because BeforeRemoteDestroy calls s_sessionOf without a
    // check.
    if (sessionField != null && sessionField.FieldType == typeof(long) && !sessionField.IsStatic) {
      s_sessionOf = AccessTools.FieldRefAccess<ZDOMan, long>(sessionField);
    }
    MethodInfo shutDown = AccessTools.DeclaredMethod(manType, "ShutDown", Type.EmptyTypes);
    ConstructorInfo rebuild = AccessTools.DeclaredConstructor(manType, new[] { typeof(int) });
    MethodInfo loadChunks = AccessTools.DeclaredMethod(manType, "LoadChunks", new[] { typeof(string), typeof(FileHelpers.FileSource), typeof(Version.World) });
    MethodInfo load = AccessTools.DeclaredMethod(manType, "Load", new[] { typeof(System.IO.BinaryReader), typeof(Version.World) });

    ZdoJournal.MarkMainThread();
    // The second group may contain nulls for the optional owner and RPC methods, and reset may be
    // null as well.
    ZdoJournal.RunSelfCheck(
        new MethodBase[] { dataRevision, ownerRevision, setSector, addToSector, initialAddToSector, removeFromSector },
        new MethodBase[] { deserialize, handleDestroyedZdo, addIfPortal, setOwnerInternal, zdoData, destroyZdo },
        reset);
    // Switching the feature re-runs Refresh, so recording follows the switch at once.
    Feature.Switched += _ => ZdoJournal.Refresh();

    // Postfix runs whenever the method returned; __runOriginal is true unless a prefix skipped the original.
    // Finalizer runs whatever completed. Every hook is one flag test until someone is subscribed.
    var thisType = typeof(ZdoJournalModule);
    // Each (original, patch method) pair is recorded before Harmony.Patch is called, so the catch
    // block can also take back pairs from the call that threw.
    var attempted = new List<KeyValuePair<MethodBase, MethodInfo>>();
    // Holds a description of each optional hook left out; any entry makes Reliable false.
    var missing = new List<string>();
    try {
      // AddToSector and InitialAddToSector share one postfix, so both become Added events.
      PatchBody(addToSector, null, IfRan("AfterAddToSector"), null);
      PatchBody(initialAddToSector, null, IfRan("AfterAddToSector"), null);
      PatchBody(removeFromSector, null, IfRan("AfterRemoveFromSector"), null);
      // A prefix opens the move and the finalizer closes it even when SetSector throws, so the
      // static move state is not left set.
      PatchBody(setSector, Guard("BeforeSetSector"), null, Guard("SetSectorFinalizer"));
      PatchBody(dataRevision, null, IfRan("AfterDataRevision"), null);
      PatchBody(ownerRevision, null, IfRan("AfterOwnerRevision"), null);
      PatchBody(deserialize, null, IfRan("AfterDeserialize"), null);
      // The ZDO is captured before the original runs, and the finalizer then checks whether the id
      // still maps to it.
      PatchBody(handleDestroyedZdo, Guard("BeforeDestroyed"), null, Guard("DestroyedFinalizer"));
      // The prefix notes whether the ZDO was off its portal list; the postfix journals only if it
      // is on the list afterwards.
      PatchBody(addIfPortal, Guard("BeforeAddIfPortal"), IfRan("AfterAddIfPortal"), null);
      if (setOwnerInternal != null) {
        PatchBody(setOwnerInternal, Guard("BeforeSetOwner"), IfRan("AfterSetOwner"), null);
      } else {
        missing.Add("ZDO.SetOwnerInternal (a new ZDO's first owner and a peer's handover are not journalled)");
      }
      var haveZdoData = zdoData != null;
      if (haveZdoData) {
        PatchBody(zdoData, Guard("BeforeRemoteData"), null, Guard("RemoteDataFinalizer"));
      } else {
        missing.Add("ZDOMan.RPC_ZDOData (no event carries Flags.Remote)");
      }
      // Both parts are needed, because the prefix compares the sender with the session id read
      // through s_sessionOf.
      var haveDestroy = destroyZdo != null && s_sessionOf != null;
      if (haveDestroy) {
        // Both remote prefixes increment RemoteDepth and set __state to true, so one finalizer
        // serves to undo either of them.
        PatchBody(destroyZdo, Guard("BeforeRemoteDestroy"), null, Guard("RemoteDataFinalizer"));
      } else {
        missing.Add("ZDOMan.RPC_DestroyZDO or ZDOMan.m_sessionID (a peer's destroys do not carry Flags.Remote)");
      }
      if (shutDown != null) {
        // As a finalizer, AfterWorldGone runs even if ShutDown throws; the constructor below uses
        // it as a postfix.
        PatchBody(shutDown, null, null, Guard("AfterWorldGone"));
      } else {
        missing.Add("ZDOMan.ShutDown (no Reset when the world closes)");
      }
      if (rebuild != null) {
        PatchBody(rebuild, null, IfRan("AfterWorldGone"), null);
      } else {
        missing.Add("ZDOMan(int) (no Reset for a new session)");
      }
      if (loadChunks != null) {
        // LoadChunks and Load share the same prefix and finalizer, so a load nested in another is
        // counted by LoadDepth.
        PatchBody(loadChunks, Guard("BeforeLoad"), null, Guard("LoadFinalizer"));
      } else {
        missing.Add("ZDOMan.LoadChunks (a world load is journalled ZDO by ZDO and overflows)");
      }
      if (load != null) {
        PatchBody(load, Guard("BeforeLoad"), null, Guard("LoadFinalizer"));
      } else {
        missing.Add("ZDOMan.Load (an old-format world load is journalled ZDO by ZDO and overflows)");
      }
    } catch {
      // A patch failure would leave earlier patches behind; take ours back before passing the failure on.
      foreach (var item in attempted) {
        // Pairs are unpatched one at a time, and a failure is only logged, so the remaining pairs
        // are still taken back.
        try { harmony.Unpatch(item.Key, item.Value); }
        catch (Exception ex) {
          EnginePlugin.Log?.LogWarning($"ZdoJournal: could not take back {item.Value.Name} on {item.Key.Name}: {ex.Message}");
        }
      }
      // The original failure reaches the caller after the cleanup.
      throw;
    }
    // For example, a missing RPC_ZDOData alone is enough to make Reliable false, even when
    // InlineSafe is true.
    ZdoJournal.Reliable = ZdoJournal.InlineSafe && missing.Count == 0;
    // Installed is set before the single Refresh that follows the installation of every patch.
    ZdoJournal.Installed = true;
    ZdoJournal.Refresh();
    EnginePlugin.Log?.LogInfo($"ZdoJournal: {ZdoJournal.SelfCheck}");
    if (!ZdoJournal.RowsByField && ZdoJournal.Preloaded) {
      EnginePlugin.Log?.LogWarning("ZdoJournal: the preloader's ZDO.rp_row is there but not reset everywhere it must be;"
          + " rows use the dictionary");
    }
    if (!ZdoJournal.InlineSafe) {
      EnginePlugin.Log?.LogWarning("ZdoJournal: a hooked method may have been inlined by the JIT, so events can be missed"
          + " (consumers rely on their audit); install DorlaVan.Preloader.dll in BepInEx\\patchers");
    }
    foreach (var name in missing) {
      EnginePlugin.Log?.LogWarning($"ZdoJournal: not found, left out: {name}");
    }

    // Prefixes and finalizers keep Harmony's default priority; only postfixes are moved last.
    HarmonyMethod Guard(string name) => new HarmonyMethod(thisType, name);
    // priority 0 = Last: the postfix runs after every other postfix, so the event is the method's effect,
    // not its attempt.
    HarmonyMethod IfRan(string name) => new HarmonyMethod(thisType, name) { priority = Priority.Last };
    // Records the pairs first and then patches, so a throwing Patch call is still covered by the
    // rollback.
    void PatchBody(MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod finalizer) {
      foreach (var method in new[] { prefix, postfix, finalizer }) {
        if (method != null) attempted.Add(new KeyValuePair<MethodBase, MethodInfo>(original, method.method));
      }
      harmony.Patch(original, prefix: prefix, postfix: postfix, finalizer: finalizer);
    }
  }

  /// <summary>
  /// Returns the member unchanged, or throws MissingMethodException carrying the given name.
  /// </summary>
  static T Need<T>(T member, string name) where T : MemberInfo => member ?? throw new MissingMethodException(name);

  /// <summary>The world is gone: a move or portal listing in flight belongs to the old session.</summary>
  internal static void ForgetInFlight() { moving = null; moveSeen = 0; listing = null; }

  // ------------------------------------------------------------ sectors ---

  static void AfterAddToSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex, bool __runOriginal) {
    if (ZdoJournal.Recording && __runOriginal) Added(zdo, sectorIndex.Sector);
  }

  static void AfterRemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sectorIndex, bool __runOriginal) {
    if (ZdoJournal.Recording && __runOriginal) Removed(zdo, sectorIndex.Sector);
  }

  /// <summary>
  /// __state is true only when this call opened the move. A nested SetSector, or one off the main
  /// thread, gets false, so its finalizer cannot close the outer move.
  /// </summary>
  static void BeforeSetSector(ZDO __instance, out bool __state) { __state = ZdoJournal.Recording && BeginMove(__instance); }

  static void SetSectorFinalizer(ZDO __instance, bool __state) { if (__state) EndMove(__instance); }

  /// <summary>Inside a SetSector move only the new sector is remembered; EndMove journals it.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  static void Added(ZDO zdo, uint sector) {
    // Calls off the main thread record nothing.
    if (zdo == null || !ZdoJournal.OnMainThread()) return;
    // Only the first add of the moving ZDO is held back. Example: SetSector takes a ZDO from
    // sector 5 to 6, so Removed holds 5, Added holds 6, moveSeen becomes 3, and EndMove puts one
    // Moved 5→6.
    if (zdo == moving && (moveSeen & MoveGrewTo) == 0) {
      movedTo = sector; moveSeen |= MoveGrewTo;
      return;
    }
    var uid = zdo.m_uid;
    // A ZDO whose uid is ZDOID.None is not journalled.
    if (uid != ZDOID.None) ZdoJournal.Put(ZdoEventKind.Added, zdo, uid, ZdoJournal.NoSector, sector, ZdoEventFlags.None, ZdoJournal.RowOf(zdo));
  }

  static void AfterDataRevision(ZDO __instance, bool __runOriginal) {
    // The Revision flag tells this event apart from Changed events coming from Deserialize.
    if (ZdoJournal.Recording && __runOriginal) ZdoJournal.PutChange(ZdoEventKind.Changed, __instance, ZdoEventFlags.Revision);
  }

  static void AfterOwnerRevision(ZDO __instance, bool __runOriginal) {
    if (ZdoJournal.Recording && __runOriginal) ZdoJournal.PutChange(ZdoEventKind.OwnerChanged, __instance, ZdoEventFlags.Revision);
  }

  // ------------------------------------------------------------ changes ---

  /// <summary>On the main thread journalled only when the value changes; off it every call counts.</summary>
  static void BeforeSetOwner(ZDO __instance, long uid, out bool __state) {
    // Evaluated before the original runs, because afterwards GetOwner would already return the new
    // value.
    __state = ZdoJournal.Recording && OwnerChanges(__instance, uid);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static bool OwnerChanges(ZDO zdo, long uid) { return zdo != null && (!ZdoJournal.IsMainThread || zdo.GetOwner() != uid); }

  static void AfterSetOwner(ZDO __instance, bool __state, bool __runOriginal) {
    // Recording is tested again, since it may have stopped while the original ran.
    if (__state && ZdoJournal.Recording && __runOriginal) ZdoJournal.PutChange(ZdoEventKind.OwnerChanged, __instance, ZdoEventFlags.None);
  }

  static void AfterDeserialize(ZDO __instance, bool __runOriginal) {
    if (ZdoJournal.Recording && __runOriginal) ZdoJournal.PutChange(ZdoEventKind.Changed, __instance, ZdoEventFlags.None);
  }

  // ------------------------------------------------------------ destroys ---

  static void BeforeDestroyed(ZDOMan __instance, ZDOID uid, out DestroyCapture __state) {
    // With Zdo left null, the finalizer does nothing when recording was off or the ZDO was not
    // found.
    __state = default;
    if (ZdoJournal.Recording) BeginDestroy(__instance, uid, ref __state);
  }

  static void DestroyedFinalizer(ZDOMan __instance, DestroyCapture __state) {
    if (__state.Zdo != null) EndDestroy(__instance, ref __state);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static void BeginDestroy(ZDOMan man, ZDOID uid, ref DestroyCapture c) {
    if (man == null || !ZdoJournal.OnMainThread()) return;
    // Looked up before the original runs, so the sector, row and portal listing are those of the
    // live ZDO.
    var zdo = man.GetZDO(uid);
    if (zdo == null) return;
    c.Zdo = zdo; c.Id = uid; c.Sector = zdo.GetSectorIndex().Sector;
    c.Row = ZdoJournal.RowOf(zdo); c.Epoch = ZdoJournal.Epoch;
    c.Portal = IsPortalPrefab(zdo.GetPrefab());
    // The portal list is only searched for portal prefabs.
    c.Listed = c.Portal && OnPortalList(man, zdo, c.Sector);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static void EndDestroy(ZDOMan man, ref DestroyCapture c) {
    // A changed Epoch means the table was cleared in between, so the captured row and sector no
    // longer apply.
    if (!ZdoJournal.Recording || c.Epoch != ZdoJournal.Epoch || man == null) return;   // a load cleared the table
    if (man.GetZDO(c.Id) == c.Zdo) return;           // still there: nothing was destroyed
    // Synthesise the portal-list edge the vanilla removal leaves implicit.
    if (c.Listed && !OnPortalList(man, c.Zdo, c.Sector)) {
      ZdoJournal.Put(ZdoEventKind.PortalRemoved, c.Zdo, c.Id, c.Sector, ZdoJournal.NoSector, ZdoEventFlags.Portal, c.Row);
    }
    ZdoJournal.Put(ZdoEventKind.Destroyed, c.Zdo, c.Id, c.Sector, ZdoJournal.NoSector, c.Portal ? ZdoEventFlags.Portal : ZdoEventFlags.None, c.Row);
    // The row is forgotten only after the Destroyed event has been put with it.
    ZdoJournal.ForgetRow(c.Id);
  }

  static void BeforeAddIfPortal(ZDOMan __instance, ZDO zdo, int prefabHash, out bool __state) {
    __state = ZdoJournal.Recording && NotListedPortal(__instance, zdo, prefabHash);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static bool NotListedPortal(ZDOMan man, ZDO zdo, int prefabHash) {
    // carried requires a portal prefab, the main thread, and the ZDO being absent from the list of
    // its current sector.
    var carried = zdo != null && man != null && IsPortalPrefab(prefabHash)
        && ZdoJournal.OnMainThread() && !OnPortalList(man, zdo, zdo.GetSectorIndex().Sector);
    // While set, listing makes a RemoveFromSector of this ZDO inside AddIfPortal carry the Portal
    // and PortalList flags.
    if (ZdoJournal.IsMainThread) listing = carried ? zdo : null;
    return carried;
  }

  static void AfterAddIfPortal(ZDOMan __instance, ZDO zdo, bool __state, bool __runOriginal) {
    if (__state) PortalListed(__instance, zdo, __runOriginal);
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static void PortalListed(ZDOMan man, ZDO zdo, bool ran) {
    // listing is cleared even when the original did not run, so it does not reach a later Removed.
    if (listing == zdo) listing = null;
    if (!ran || !ZdoJournal.Recording || man == null || zdo == null || zdo.m_uid == ZDOID.None
        || !ZdoJournal.OnMainThread()) return;
    var sector = zdo.GetSectorIndex().Sector;
    // Journalled only if the ZDO really is on the list afterwards.
    if (OnPortalList(man, zdo, sector)) {
      ZdoJournal.Put(ZdoEventKind.PortalAdded, zdo, zdo.m_uid, ZdoJournal.NoSector, sector, ZdoEventFlags.Portal,
          ZdoJournal.RowOf(zdo));
    }
  }

  /// <summary>
  /// __state is always true here, so the finalizer always decrements.
  /// </summary>
  static void BeforeRemoteData(out bool __state) { ZdoJournal.RemoteDepth++; __state = true; }

  /// <summary>The Finalizer undoes the counter whatever the exit.</summary>
  static void RemoteDataFinalizer(bool __state) { if (__state && ZdoJournal.RemoteDepth > 0) ZdoJournal.RemoteDepth--; }

  // ------------------------------------------------------------ session ---

  /// <summary>Only a sender other than the running session is remote.</summary>
  static void BeforeRemoteDestroy(ZDOMan __instance, long sender, out bool __state) {
    // Example: with sender 7 and session 7 the destroy is this session's own, so __state is false
    // and RemoteDepth is not touched.
    __state = __instance != null && sender != s_sessionOf(__instance);
    if (__state) ZdoJournal.RemoteDepth++;
  }

  /// <summary>The world closed or a new session began: consumers cannot reason about what came before it.</summary>
  static void AfterWorldGone() { ForgetInFlight(); ZdoJournal.ForgetAllRows(); if (ZdoJournal.Recording) ZdoJournal.PutReset(ZdoEventFlags.World); }

  /// <summary>Loads nest; LoadDepth counts them, and the refresh makes recording follow it at once.</summary>
  static void BeforeLoad(out bool __state) { ZdoJournal.LoadDepth++; __state = true; ZdoJournal.Refresh(); }

  /// <summary>When the outermost load ends, a Reset marks the new world.</summary>
  static void LoadFinalizer(bool __state) {
    // Nothing is done unless this prefix ran, and the zero test keeps LoadDepth from going below
    // zero.
    if (!__state || ZdoJournal.LoadDepth == 0) return;
    ZdoJournal.LoadDepth--;
    // Rows are dropped at every load exit, nested ones included.
    ZdoJournal.ForgetAllRows();
    ZdoJournal.Refresh();
    // Example: LoadChunks calling Load takes the depth to 2. The inner exit brings it to 1 with no
    // Reset, and the outer exit brings it to 0 and puts one Reset.
    if (ZdoJournal.Recording && ZdoJournal.LoadDepth == 0) ZdoJournal.PutReset(ZdoEventFlags.World);
  }

  // ------------------------------------------------------------- state ---

  const int MoveLeftFrom = 1, MoveGrewTo = 2, MoveBoth = 3;

  /// <summary>
  /// The single SetSector move in flight: its ZDO, the two sectors it held back and which of them
  /// were seen.
  /// </summary>
  static ZDO moving; static uint movedFrom, movedTo; static int moveSeen;
  /// <summary>
  /// The ZDO that AddIfPortal is currently listing, or null.
  /// </summary>
  static ZDO listing;
  /// <summary>
  /// Reads ZDOMan's session id; it stays null when the field was not found.
  /// </summary>
  static AccessTools.FieldRef<ZDOMan, long> s_sessionOf;

  /// <summary>Inside a SetSector move only the old sector is remembered; EndMove journals it.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  static void Removed(ZDO zdo, uint sector) {
    if (zdo == null || !ZdoJournal.OnMainThread()) return;
    // The mirror of Added: only the first removal of the moving ZDO is held back.
    if (zdo == moving && (moveSeen & MoveLeftFrom) == 0) {
      movedFrom = sector; moveSeen |= MoveLeftFrom;
      return;
    }
    var flags = ZdoEventFlags.None;
    // listing is cleared on its first match, so only one Removed carries the portal flags.
    if (zdo == listing) { listing = null; flags = ZdoEventFlags.Portal | ZdoEventFlags.PortalList; }
    var uid = zdo.m_uid;
    if (uid != ZDOID.None) ZdoJournal.Put(ZdoEventKind.Removed, zdo, uid, sector, ZdoJournal.NoSector, flags, ZdoJournal.RowOf(zdo));
  }

  [MethodImpl(MethodImplOptions.NoInlining)]
  static bool BeginMove(ZDO zdo) {
    // Only one move is tracked at a time; a nested call returns false.
    if (zdo == null || moving != null || !ZdoJournal.OnMainThread()) return false;
    moving = zdo; moveSeen = 0;
    return true;
  }

  /// <summary>Put last, after the move, so the event carries both sectors when both were seen.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  static void EndMove(ZDO zdo) {
    // A ZDO other than the one being moved leaves the state alone.
    if (moving != zdo) return;
    int seen = moveSeen;
    // The state is cleared before any early return, so the next move starts empty.
    moving = null; moveSeen = 0;
    var uid = zdo.m_uid;
    // When seen is 0, SetSector touched no sector list and nothing is journalled.
    if (seen == 0 || !ZdoJournal.Recording || uid == ZDOID.None) return;
    int row = ZdoJournal.RowOf(zdo);
    // Both sectors give Moved, a lone removal gives Removed, and a lone add gives Added.
    if (seen == MoveBoth) ZdoJournal.Put(ZdoEventKind.Moved, zdo, uid, movedFrom, movedTo, ZdoEventFlags.None, row);
    else if (seen == MoveLeftFrom) ZdoJournal.Put(ZdoEventKind.Removed, zdo, uid, movedFrom, ZdoJournal.NoSector, ZdoEventFlags.None, row);
    else ZdoJournal.Put(ZdoEventKind.Added, zdo, uid, ZdoJournal.NoSector, movedTo, ZdoEventFlags.None, row);
  }

  /// <summary>
  /// Carried by value through Harmony's __state from BeforeDestroyed to DestroyedFinalizer; a null
  /// Zdo means nothing was captured.
  /// </summary>
  public struct DestroyCapture {
    internal ZDO Zdo; internal ZDOID Id; internal uint Sector; internal int Row; internal int Epoch;
    internal bool Portal, Listed;
  }

  /// <summary>
  /// A linear search of the game's portal prefab hashes; it returns false when Game.instance or its
  /// list is null.
  /// </summary>
  internal static bool IsPortalPrefab(int prefab) {
    var list = Game.instance?.PortalPrefabHash;
    if (list == null) return false;
    for (int i = 0; i < list.Count; i++) if (list[i] == prefab) return true;
    return false;
  }

  static bool OnPortalList(ZDOMan man, ZDO zdo, uint sector) {
    var lists = man.GetPortals();
    // Returns false when there is no portal map, no list for the sector, or a null list; entries
    // are compared by reference.
    if (lists == null || !lists.TryGetValue(new ZoneSystem.SectorIndex(sector), out var list) || list == null) return false;
    for (int i = 0; i < list.Count; i++)
      if (list[i] == zdo) return true;
    return false;
  }
}

}

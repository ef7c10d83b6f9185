/*
 * Transpiles the game methods that subscribe to and unsubscribe from a heightmap's wear-and-tear
 * cache event and GraphicsSettingsChanged, so that each single accessor call becomes a call to
 * AddCache, RemoveCache, AddSettings or RemoveSettings. Those subscribe one proxy per game
 * delegate and keep the real subscribers in a Fanout registry: one per heightmap, plus one shared
 * for settings. A per-target index lets a removal find its entry without walking the registry.
 * When the proxy fires, it snapshots the live subscribers and calls them in append order.
 * Switching a feature off, or losing a routed removal site, expands the registries back into the
 * game delegates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine;

/// <summary>
/// The two multicast delegates a base keeps subscribing to.
/// Every building piece subscribes to its heightmap's m_clearConnectedWearNTearCache when the
/// piece with wear-and-tear starts and unsubscribes when it is destroyed; every heightmap and
/// every light with a LightFlicker subscribes to GraphicsSettingsManager.GraphicsSettingsChanged
/// the same way. Those are System.Delegate additions, and each one copies the whole invocation
/// list, so a base loading in or unloading out is O(n^2) in its piece count.
///
/// One slot holds one of our own proxies, with an ordered registry behind it. When a feature is
/// switched off, the registry is expanded back into the game delegate at the proxy's position.</summary>
[EngineModule]
public static class DelegateFanoutModule
{
    /// <summary>
    /// Statistics shown by Describe. The *Adds counters count adds taken by a registry.
    /// PassedThrough counts adds sent to the game delegate while their feature was on. Invocations
    /// counts proxy calls and Calls counts subscribers called across all of them.
    /// </summary>
    public static long CacheAdds,CacheRemoves,SettingsAdds,SettingsRemoves,PassedThrough,Invocations,Calls;
    /// <summary>
    /// Kept by the lab verification only; every mismatch is counted, but only the first 20 are
    /// logged.
    /// </summary>
    public static long VerifyChecks,VerifyMismatches;
    /// <summary>
    /// Harmony owner prefix that Foreign does not count as another mod, alongside this engine's own
    /// owner id.
    /// </summary>
    const string LabOwners="valheim.dorlavan.lab";
    static readonly Feature s_cache=Features.Register("FanoutWearCache",true,
        "Building pieces subscribe to their heightmap's support-cache event through an ordered registry instead of a multicast delegate (no O(n^2) copies when a base loads or unloads).");
    static readonly Feature s_settings=Features.Register("FanoutSettings",true,
        "Heightmaps and LightFlickers subscribe to GraphicsSettingsChanged through an ordered registry instead of the multicast delegate (no list copy per enable/disable).");
    /// <summary>
    /// Off by default; switching it on rebuilds each registry's shadow from its live entries, in
    /// the handler set in Install.
    /// </summary>
    static readonly Feature s_verify=Features.Register("FanoutVerify",false,
        "Lab: keeps the multicast delegate the game would have built next to every Fanout* registry and compares them on every call and removal. Slow (O(n^2) again).");

    /// <summary>
    /// One subscription. Target is the action's Target, used as the s_byTarget key. Owner is the
    /// registry holding it and is null once detached. Index is its slot in that registry and is
    /// rewritten by Compact. Stamp comes from a global counter at append. Older links to the
    /// previous entry with the same target, in any registry.
    /// </summary>
    sealed class Entry { internal Action Action; internal object Target; internal Fanout Owner; internal int Index;
        internal long Stamp; internal Entry Older; }

    /// <summary>
    /// Keys match only the same instance and hash by identity, whatever Equals or GetHashCode the
    /// key type overrides.
    /// </summary>
    sealed class ByReference:IEqualityComparer<object> { public bool Equals(object a,object b)=>ReferenceEquals(a,b);public int GetHashCode(object o)=>RuntimeHelpers.GetHashCode(o); }
    /// <summary>
    /// Shared by all registries and pre-incremented, so the first stamp is 1 and is above the 0
    /// that Invoke's order check starts from.
    /// </summary>
    static long s_stamp;
    /// <summary>
    /// Nesting depth of proxy calls, so that a subscriber raising the event again gets its own
    /// buffer and does not overwrite the outer snapshot.
    /// </summary>
    static int s_depth;
    static readonly ByReference s_byRef=new ByReference();

    /// <summary>
    /// Ordered registry behind one proxy. Slots [0,_count) hold entries in append order, with nulls
    /// as tombstones. Live counts the non-null slots and _tombs the nulls, so Live+_tombs==_count.
    /// </summary>
    sealed class Fanout
    {
        internal readonly string Name;
        /// <summary>
        /// Created once, so that the very delegate subscribed to the game can later be found by
        /// ReferenceEquals in Expand.
        /// </summary>
        internal readonly Action Proxy;
        internal bool ProxySubscribed;
        int _count,_tombs;
        internal int Live;
        /// <summary>
        /// Lab only: a multicast built from the same actions in the same order. ShadowValid is
        /// false while the shadow has missed part of the registry's history.
        /// </summary>
        internal Delegate Shadow;
        internal bool ShadowValid;
        Entry[] _items=new Entry[8];

        internal Fanout(string name){ Name=name; Proxy=Invoke; }

        /// <summary>
        /// When full, tombstones are compacted first and the array doubles only if that frees
        /// nothing. Example: 8 slots with 3 tombstones compact to 5, and the entry lands at index 5
        /// with no resize. Appending only at the end, with compaction keeping order, makes stamps
        /// rise along the array.
        /// </summary>
        internal void Append(Entry e){
            if(_count==_items.Length){
                if(_tombs>0)Compact();
                if(_count==_items.Length)Array.Resize(ref _items,_items.Length*2);
            }
            e.Owner=this;
            e.Index=_count;
            e.Stamp=++s_stamp;
            _items[_count++]=e;
            Live++;
        }

        /// <summary>
        /// The slot becomes a tombstone, so other entries keep their Index. When the last live
        /// entry goes, the array resets to empty. Otherwise it compacts only past 32 tombstones
        /// that are also over half the slots: _count 100 with 51 tombstones compacts, with 40 it
        /// does not.
        /// </summary>
        internal void Detach(Entry e){
            _items[e.Index]=null;
            e.Owner=null;
            Live--;
            _tombs++;
            if(Live==0){
                Array.Clear(_items,0,_count);
                _count=0;_tombs=0;
                return;
            }
            if(_tombs>32&&_tombs*2>_count)Compact();
        }

        /// <summary>
        /// Shifts live entries left in order and rewrites their Index, then clears the tail so it
        /// holds no stale references.
        /// </summary>
        void Compact(){
            var n=0;
            for(var i=0;i<_count;i++){
                var e=_items[i];
                if(e!=null){ e.Index=n; _items[n++]=e; }
            }
            Array.Clear(_items,n,_count-n);
            _count=n;_tombs=0;
        }

        /// <summary>
        /// Appends live entries in call order; used by Expand and to rebuild the shadow.
        /// </summary>
        internal void CopyLive(List<Entry> into){
            for(var i=0;i<_count;i++)if(_items[i]!=null)into.Add(_items[i]);
        }

        /// <summary>
        /// Unmaps each live entry so its target's chain no longer points into this registry. The
        /// game delegate and ProxySubscribed are left as they are.
        /// </summary>
        internal void Clear(){
            for(var i=0;i<_count;i++){
                var e=_items[i];
                if(e!=null){ Unmap(e); e.Owner=null; }
            }
            Array.Clear(_items,0,_count);
            _count=0;_tombs=0;Live=0;
            Shadow=null;ShadowValid=false;
        }

        /// <summary>
        /// Copies the live actions into a rented buffer before calling any, so adds and removals
        /// made by a subscriber do not change who is called this time. If a subscriber throws,
        /// later ones are skipped, and finally still clears the used slots and restores the depth.
        /// </summary>
        void Invoke(){
            var live=Live;
            if(live==0)return;
            var depth=s_depth;
            var buffer=Rent(depth,live);
            s_depth=depth+1;
            var n=0;
            try{
                long last=0;var ordered=true;
                for(var i=0;i<_count;i++){
                    var e=_items[i];
                    if(e==null)continue;
                    // Stamps must rise strictly along the array; a break is reported only when
                    // verification is on.
                    if(e.Stamp<=last)ordered=false;
                    last=e.Stamp;
                    buffer[n++]=e.Action;
                }
                Invocations++;
                Calls+=n;
                if(s_verify.On)VerifyInvoke(this,buffer,n,ordered);
                for(var i=0;i<n;i++)buffer[i]();
            }finally{
                Array.Clear(buffer,0,n);
                s_depth=depth;
            }
        }

        public override string ToString()=>$"{Name}: {Live} live, {_tombs} tombstones";
    }

    // Re-entrant invocation borrows a deeper buffer.
    static Action[][] s_buffers=new Action[4][];
    /// <summary>
    /// Grows the outer array to at least depth+1, or to double its size. A missing or short buffer
    /// is replaced by one of a power-of-two length, at least 16: a size of 40 gets 64. Buffers are
    /// reused by later calls at the same depth.
    /// </summary>
    static Action[] Rent(int depth,int size){
        if(depth>=s_buffers.Length)Array.Resize(ref s_buffers,Math.Max(depth+1,s_buffers.Length*2));
        var buffer=s_buffers[depth];
        if(buffer==null||buffer.Length<size){
            var length=16;
            while(length<size)length*=2;
            buffer=s_buffers[depth]=new Action[length];
        }
        return buffer;
    }

    /// <summary>
    /// Puts the entry at the head of its target's chain, so lookups see the newest first. Callers
    /// pass only actions whose target is a WearNTear, Heightmap or LightFlicker, so the key is
    /// never null.
    /// </summary>
    static void Add(Fanout f,Action action){
        var target=action.Target;
        var e=new Entry{Action=action,Target=target};
        f.Append(e);
        if(s_byTarget.TryGetValue(target,out var older))e.Older=older;
        s_byTarget[target]=e;
        if(s_verify.On){
            // With one live entry, an empty shadow plus this action matches the registry again, so
            // a shadow that had been invalid becomes valid.
            if(f.Live==1){ f.Shadow=null; f.ShadowValid=true; }
            if(f.ShadowValid)f.Shadow=Delegate.Combine(f.Shadow,action);
        }
    }

    /// <summary>
    /// Walks the target's chain newest first for an entry of this registry with an equal action;
    /// Delegate.Remove also drops the last occurrence. False tells the caller to fall back to the
    /// game's -=.
    /// </summary>
    static bool Remove(Fanout f,Action action){
        var target=action.Target;
        if(target==null||f.Live==0||!s_byTarget.TryGetValue(target,out var e))return false;
        for(;e!=null;e=e.Older){
            if(ReferenceEquals(e.Owner,f)&&e.Action.Equals(action)){
                Unmap(e);
                f.Detach(e);
                if(s_verify.On)VerifyRemove(f,action);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Unlinks the entry from its target's chain: at the head, Older becomes the head or the key
    /// goes; otherwise the predecessor is found by walking the chain.
    /// </summary>
    static void Unmap(Entry e){
        if(!s_byTarget.TryGetValue(e.Target,out var head))return;
        if(ReferenceEquals(head,e)){
            if(e.Older!=null)s_byTarget[e.Target]=e.Older;
            else s_byTarget.Remove(e.Target);
        }else{
            for(var cur=head;cur!=null;cur=cur.Older){
                if(ReferenceEquals(cur.Older,e)){ cur.Older=e.Older; break; }
            }
        }
        e.Older=null;
    }

    // --- Replacing the game delegate ---

    // The registry's subscribers are put back at the position of the proxy (or appended when the
    // proxy is gone), and the registry is emptied.
    static Delegate Expand(Delegate current,Fanout f){
        s_tempEntries.Clear();
        f.CopyLive(s_tempEntries);
        s_tempDelegates.Clear();
        var placed=false;
        if(current!=null){
            // Only the first proxy in the list is replaced by the registry's actions; later
            // proxies are dropped. Example: [A, proxy, B] with registry [x, y] becomes [A, x, y,
            // B].
            foreach(var d in current.GetInvocationList()){
                if(ReferenceEquals(d,f.Proxy)){
                    if(!placed)foreach(var e in s_tempEntries)s_tempDelegates.Add(e.Action);
                    placed=true;
                }else s_tempDelegates.Add(d);
            }
        }
        if(!placed)foreach(var e in s_tempEntries)s_tempDelegates.Add(e.Action);
        // An empty list yields null, which is what an event with no subscribers holds.
        var result=s_tempDelegates.Count==0?null:Merge(s_tempDelegates,0,s_tempDelegates.Count);
        s_tempEntries.Clear();
        s_tempDelegates.Clear();
        // The registry is emptied only after its actions were copied out, and the proxy counts as
        // unsubscribed because it is no longer in the rebuilt list.
        f.Clear();
        f.ProxySubscribed=false;
        return result;
    }

    /// <summary>
    /// Combines halves recursively, so each delegate is copied once per level, about n log n in
    /// all, rather than once per later add. For 8 delegates: 4 pairs, then 2 fours, then 1 eight.
    /// Needs hi&gt;lo.
    /// </summary>
    internal static Delegate Merge(List<Delegate> list,int lo,int hi){
        var n=hi-lo;
        if(n==1)return list[lo];
        if(n==2)return Delegate.Combine(list[lo],list[lo+1]);
        var mid=lo+n/2;
        return Delegate.Combine(Merge(list,lo,mid),Merge(list,mid,hi));
    }

    // --- Replacing the game call sites ---

    static bool CachePaired=>s_wntAdd&&s_wntRemove;

    /// <summary>
    /// Takes the place of the add call in WearNTear.Start. Adds reach a registry only when both
    /// WearNTear sites are routed, because an unrouted removal would do the game's -= and miss an
    /// entry held here. Everything else uses the game's += as before.
    /// </summary>
    static void AddCache(Heightmap heightmap,Action action){
        if(!s_cache.On||!CachePaired||heightmap is null||action==null||!(action.Target is WearNTear)){
            heightmap.m_clearConnectedWearNTearCache+=action;
            if(s_cache.On)PassedThrough++;
            return;
        }
        if(!s_cacheFanouts.TryGetValue(heightmap,out var f)){
            f=new Fanout("WearNTearCache");
            s_cacheFanouts.Add(heightmap,f);
        }
        // False again after Expand, so the proxy is re-subscribed when the feature is back on.
        if(!f.ProxySubscribed){
            heightmap.m_clearConnectedWearNTearCache+=f.Proxy;
            f.ProxySubscribed=true;
        }
        Add(f,action);
        CacheAdds++;
    }

    /// <summary>
    /// Tries the registry first; a subscription made while adds were passing through is not there,
    /// so it goes to the game's -=.
    /// </summary>
    static void RemoveCache(Heightmap heightmap,Action action){
        if(!(heightmap is null)&&action!=null&&s_cacheFanouts.Count!=0&&s_cacheFanouts.TryGetValue(heightmap,out var f)&&Remove(f,action)){
            CacheRemoves++;
            return;
        }
        heightmap.m_clearConnectedWearNTearCache-=action;
    }

    /// <summary>
    /// A Heightmap's action needs both Heightmap sites routed, a LightFlicker's both LightFlicker
    /// sites. A null action or any other target passes through.
    /// </summary>
    static void AddSettings(Action action){
        var target=action?.Target;
        var paired=target is Heightmap?s_hmAdd&&s_hmRemove:target is LightFlicker&&s_lfAdd&&s_lfRemove;
        if(!s_settings.On||!paired){
            GraphicsSettingsManager.GraphicsSettingsChanged+=action;
            if(s_settings.On)PassedThrough++;
            return;
        }
        var f=s_settingsFanout;
        if(!f.ProxySubscribed){
            GraphicsSettingsManager.GraphicsSettingsChanged+=f.Proxy;
            f.ProxySubscribed=true;
        }
        Add(f,action);
        SettingsAdds++;
    }

    /// <summary>
    /// Same fallback as RemoveCache, against the one shared registry.
    /// </summary>
    static void RemoveSettings(Action action){
        if(action!=null&&Remove(s_settingsFanout,action)){
            SettingsRemoves++;
            return;
        }
        GraphicsSettingsManager.GraphicsSettingsChanged-=action;
    }

    /// <summary>
    /// Harmony postfix on Heightmap.OnDestroy. It drops that heightmap's registry and unmaps its
    /// entries, leaving the game delegate alone.
    /// </summary>
    static void HeightmapDestroyed(Heightmap __instance){
        if(s_cacheFanouts.Count==0||!s_cacheFanouts.TryGetValue(__instance,out var f))return;
        f.Clear();
        s_cacheFanouts.Remove(__instance);
    }

    /// <summary>
    /// Without the field reference the delegate cannot be rewritten, so registries stay, and only
    /// those whose heightmap is destroyed (Unity's == null) are dropped. Keys are collected first
    /// because a dictionary cannot change while it is enumerated.
    /// </summary>
    static void ExpandCache(){
        if(s_cacheFanouts.Count==0)return;
        if(s_cacheField==null){
            EnginePlugin.Log?.LogWarning("FanoutWearCache: Heightmap.m_clearConnectedWearNTearCache's field not found; the registries stay in use.");
            s_tempKeys.Clear();
            foreach(var pair in s_cacheFanouts)if((Heightmap)pair.Key==null)s_tempKeys.Add(pair.Key);
            foreach(var key in s_tempKeys){
                s_cacheFanouts[key].Clear();
                s_cacheFanouts.Remove(key);
            }
            s_tempKeys.Clear();
            return;
        }
        foreach(var pair in s_cacheFanouts){
            var heightmap=(Heightmap)pair.Key;
            var f=pair.Value;
            if(heightmap!=null){
                // Writes the backing field directly, so the rebuilt delegate bypasses the event's
                // add and remove accessors.
                ref var slot=ref s_cacheField(heightmap);
                slot=(Action)Expand(slot,f);
            }else f.Clear();
        }
        s_cacheFanouts.Clear();
    }

    /// <summary>
    /// Nothing to expand when the proxy was never subscribed and the registry is empty.
    /// </summary>
    static void ExpandSettings(){
        var f=s_settingsFanout;
        if(!f.ProxySubscribed&&f.Live==0)return;
        if(s_settingsField==null){
            EnginePlugin.Log.LogWarning("FanoutSettings: GraphicsSettingsChanged's field not found; the registry stays in use.");
            return;
        }
        s_settingsField.SetValue(null,Expand((Delegate)s_settingsField.GetValue(null),f));
    }

    /// <summary>
    /// Throws when an accessor or Heightmap.OnDestroy is missing. WearNTear sites are patched only
    /// when the cache field is reachable, since otherwise their registries could never be expanded
    /// back. The Switched handlers expand on off, and verification rebuilds or invalidates every
    /// shadow.
    /// </summary>
    static void Install(Harmony harmony){
        s_cacheField=TryFieldRef();
        s_settingsField=AccessTools.Field(typeof(GraphicsSettingsManager),"GraphicsSettingsChanged");
        // The type must be exactly Action, so that the value read and the expanded delegate
        // written back fit it.
        if(s_settingsField!=null&&s_settingsField.FieldType!=typeof(Action))s_settingsField=null;
        if(s_addCacheGame==null||s_removeCacheGame==null||s_addSettingsGame==null||s_removeSettingsGame==null)
            throw new MissingMethodException("DelegateFanout: an event accessor of Heightmap or GraphicsSettingsManager is missing (game update?)");
        var onDestroy=AccessTools.DeclaredMethod(typeof(Heightmap),"OnDestroy");
        if(onDestroy==null)throw new MissingMethodException("DelegateFanout: Heightmap.OnDestroy not found (game update?)");
        harmony.Patch(onDestroy,postfix:new HarmonyMethod(typeof(DelegateFanoutModule),nameof(HeightmapDestroyed)));
        if(s_cacheField!=null){
            Transpile(harmony,typeof(WearNTear),"Start",nameof(WntStartSite));
            Transpile(harmony,typeof(WearNTear),"OnDestroy",nameof(WntDestroySite));
        }else EnginePlugin.Log.LogWarning("FanoutWearCache: Heightmap.m_clearConnectedWearNTearCache's backing field not found (game update?), building pieces subscribe as in the game.");
        Transpile(harmony,typeof(Heightmap),"OnEnable",nameof(HmEnableSite));
        Transpile(harmony,typeof(Heightmap),"OnDisable",nameof(HmDisableSite));
        Transpile(harmony,typeof(LightFlicker),"OnEnable",nameof(LfEnableSite));
        Transpile(harmony,typeof(LightFlicker),"OnDisable",nameof(LfDisableSite));
        s_cache.Switched+=on=>{ if(!on)ExpandCache(); };
        s_settings.Switched+=on=>{ if(!on)ExpandSettings(); };
        s_verify.Switched+=on=>{
            foreach(var f in AllFanouts()){
                f.Shadow=null;
                f.ShadowValid=on;
                if(!on)continue;
                s_tempEntries.Clear();
                f.CopyLive(s_tempEntries);
                foreach(var e in s_tempEntries)f.Shadow=Delegate.Combine(f.Shadow,e.Action);
                s_tempEntries.Clear();
            }
        };
    }

    /// <summary>
    /// Returns null rather than throwing when the field is missing, has another type, or
    /// FieldRefAccess fails.
    /// </summary>
    static AccessTools.FieldRef<Heightmap,Action> TryFieldRef(){
        try{
            var field=AccessTools.Field(typeof(Heightmap),"m_clearConnectedWearNTearCache");
            return field!=null&&field.FieldType==typeof(Action)?AccessTools.FieldRefAccess<Heightmap,Action>(field):null;
        }catch{
            return null;
        }
    }

    static IEnumerable<Fanout> AllFanouts(){
        yield return s_settingsFanout;
        foreach(var f in s_cacheFanouts.Values)yield return f;
    }

    /// <summary>
    /// Runs last among transpilers. A missing method or a failed patch is logged instead of thrown,
    /// so the other sites still get patched.
    /// </summary>
    static void Transpile(Harmony harmony,Type type,string method,string transpiler){
        var target=AccessTools.DeclaredMethod(type,method);
        if(target==null){
            EnginePlugin.Log.LogWarning($"DelegateFanout: {type.Name}.{method} not found, left as it is.");
            return;
        }
        try{
            harmony.Patch(target,transpiler:new HarmonyMethod(AccessTools.DeclaredMethod(typeof(DelegateFanoutModule),transpiler)){priority=Priority.Last});
        }catch(Exception ex){
            EnginePlugin.Log.LogError($"DelegateFanout: {type.Name}.{method} not patched: {ex}");
        }
    }

    /// <summary>
    /// Each site passes its routing flag by ref; Swap sets it every time it runs, so the flag
    /// follows the latest result for that method.
    /// </summary>
    static IEnumerable<CodeInstruction> WntStartSite(IEnumerable<CodeInstruction> code,MethodBase original)=>Swap(code,original,s_addCacheGame,nameof(AddCache),ref s_wntAdd);
    static IEnumerable<CodeInstruction> WntDestroySite(IEnumerable<CodeInstruction> code,MethodBase original)=>Swap(code,original,s_removeCacheGame,nameof(RemoveCache),ref s_wntRemove);
    static IEnumerable<CodeInstruction> HmEnableSite(IEnumerable<CodeInstruction> code,MethodBase original)=>Swap(code,original,s_addSettingsGame,nameof(AddSettings),ref s_hmAdd);
    static IEnumerable<CodeInstruction> HmDisableSite(IEnumerable<CodeInstruction> code,MethodBase original)=>Swap(code,original,s_removeSettingsGame,nameof(RemoveSettings),ref s_hmRemove);
    static IEnumerable<CodeInstruction> LfEnableSite(IEnumerable<CodeInstruction> code,MethodBase original)=>Swap(code,original,s_addSettingsGame,nameof(AddSettings),ref s_lfAdd);
    static IEnumerable<CodeInstruction> LfDisableSite(IEnumerable<CodeInstruction> code,MethodBase original)=>Swap(code,original,s_removeSettingsGame,nameof(RemoveSettings),ref s_lfRemove);

    // A site is routed through us only when it holds exactly one call to the game's accessor and
    // no other mod transpiles it. A removal site that stops being routed puts the registry back
    // into the game delegate.
    static List<CodeInstruction> Swap(IEnumerable<CodeInstruction> code,MethodBase original,MethodInfo game,string ours,ref bool site){
        // Name keys the log state; outcomes are logged only when they change.
        var list=new List<CodeInstruction>(code);
        var name=original?.DeclaringType?.Name+"."+original?.Name;
        var was=site;
        string outcome;
        if(ForeignTranspiler(original)){
            site=false;
            outcome="another mod transpiles it, left as it is";
        }else{
            var calls=new List<int>();
            for(var i=0;i<list.Count;i++)
                if((list[i].opcode==OpCodes.Call||list[i].opcode==OpCodes.Callvirt)&&Equals(list[i].operand,game))calls.Add(i);
            if(calls.Count==1){
                list[calls[0]].opcode=OpCodes.Call;
                list[calls[0]].operand=AccessTools.DeclaredMethod(typeof(DelegateFanoutModule),ours);
                site=true;
                outcome="routed through the registry";
            }else{
                site=false;
                outcome=$"{calls.Count} {game.Name} calls (expected 1; changed by another mod or an update?), left as it is";
            }
        }
        if(!s_reported.TryGetValue(name,out var last)||last!=outcome){
            s_reported[name]=outcome;
            if(site)EnginePlugin.Log?.LogInfo($"DelegateFanout: {name}: {outcome}");
            else EnginePlugin.Log?.LogWarning($"DelegateFanout: {name}: {outcome}");
        }
        // Once a removal site is unrouted, registry entries could no longer be removed, so they
        // return to the game delegate. An add site losing routing needs nothing, as later adds
        // pass through.
        if(was&&!site){
            if(ReferenceEquals(game,s_removeCacheGame))ExpandCache();
            else if(ReferenceEquals(game,s_removeSettingsGame))ExpandSettings();
        }
        return list;
    }

    /// <summary>
    /// An exception while reading patch info counts as foreign, which leaves the site unrouted.
    /// </summary>
    static bool ForeignTranspiler(MethodBase method){
        if(method==null)return false;
        Patches patches;
        try{
            patches=Harmony.GetPatchInfo(method);
        }catch{
            return true;
        }
        if(patches==null)return false;
        return Foreign(patches.Transpilers)||Foreign(patches.ILManipulators);
    }

    /// <summary>
    /// This engine's own patches and owners starting with the lab prefix are skipped; a null owner
    /// counts as foreign.
    /// </summary>
    static bool Foreign(IEnumerable<Patch> patches){
        if(patches==null)return false;
        foreach(var p in patches){
            if(p.owner=="valheim.dorlavan.engine")continue;
            if(p.owner==null||!p.owner.StartsWith(LabOwners,StringComparison.Ordinal))return true;
        }
        return false;
    }

    // --- Lab verification ---

    static void VerifyInvoke(Fanout f,Action[] snapshot,int n,bool ordered){
        // Compares the snapshot, in call order, with the shadow's invocation list using
        // Delegate.Equals and reports only the first difference.
        VerifyChecks++;
        if(!ordered)Mismatch(f,"stamps out of order");
        if(!f.ShadowValid)return;
        var game=f.Shadow?.GetInvocationList()??Array.Empty<Delegate>();
        if(game.Length!=n){
            Mismatch(f,$"{n} subscribers called, the game's multicast has {game.Length}");
            return;
        }
        for(var i=0;i<n;i++){
            if(!game[i].Equals(snapshot[i])){
                Mismatch(f,$"subscriber {i} differs ({snapshot[i].Target} vs {game[i].Target})");
                return;
            }
        }
    }

    /// <summary>
    /// Applies the same removal to the shadow; an unchanged reference means Delegate.Remove found
    /// nothing. The counts are then compared.
    /// </summary>
    static void VerifyRemove(Fanout f,Action removed){
        if(!f.ShadowValid)return;
        VerifyChecks++;
        var before=f.Shadow;
        f.Shadow=Delegate.Remove(f.Shadow,removed);
        if(ReferenceEquals(before,f.Shadow))Mismatch(f,"removed from the registry but not found in the game's multicast");
        var count=f.Shadow?.GetInvocationList().Length??0;
        if(count!=f.Live)Mismatch(f,$"after a removal the registry has {f.Live}, the game's multicast {count}");
    }

    static void Mismatch(Fanout f,string what){
        VerifyMismatches++;
        if(VerifyMismatches<=20)EnginePlugin.Log?.LogWarning($"FanoutVerify: {f.Name}: {what}");
    }

    /// <summary>
    /// One chain head per subscriber target, shared by both registries, newest entry first.
    /// </summary>
    static readonly Dictionary<object,Entry> s_byTarget=new Dictionary<object,Entry>(s_byRef);
    /// <summary>
    /// Keyed by heightmap identity; entries go when a heightmap is destroyed or the registries are
    /// expanded.
    /// </summary>
    static readonly Dictionary<object,Fanout> s_cacheFanouts=new Dictionary<object,Fanout>(s_byRef);
    static readonly Fanout s_settingsFanout=new Fanout("GraphicsSettingsChanged");

    /// <summary>
    /// Scratch lists reused by Expand, ExpandCache and the verify handler; each clears them before
    /// and after use.
    /// </summary>
    static readonly List<Entry> s_tempEntries=new List<Entry>();
    static readonly List<Delegate> s_tempDelegates=new List<Delegate>();
    static readonly List<object> s_tempKeys=new List<object>();

    /// <summary>
    /// Resolved when the type initializes; Install throws if any of the four is null.
    /// </summary>
    static readonly MethodInfo s_addCacheGame=AccessTools.Method(typeof(Heightmap),"add_"+nameof(Heightmap.m_clearConnectedWearNTearCache));
    static readonly MethodInfo s_removeCacheGame=AccessTools.Method(typeof(Heightmap),"remove_"+nameof(Heightmap.m_clearConnectedWearNTearCache));
    static readonly MethodInfo s_addSettingsGame=AccessTools.Method(typeof(GraphicsSettingsManager),"add_"+nameof(GraphicsSettingsManager.GraphicsSettingsChanged));
    static readonly MethodInfo s_removeSettingsGame=AccessTools.Method(typeof(GraphicsSettingsManager),"remove_"+nameof(GraphicsSettingsManager.GraphicsSettingsChanged));
    static AccessTools.FieldRef<Heightmap,Action> s_cacheField;
    static FieldInfo s_settingsField;
    // Whether each call site is routed through the registry.
    static bool s_wntAdd,s_wntRemove,s_hmAdd,s_hmRemove,s_lfAdd,s_lfRemove;
    /// <summary>
    /// Last logged outcome for each patched method, so that repeated patching logs only changes.
    /// </summary>
    static readonly Dictionary<string,string> s_reported=new Dictionary<string,string>();

    /// <summary>
    /// One-line status; the cache live count sums every heightmap's registry.
    /// </summary>
    public static string Describe()
    {
        var live=0;foreach(var f in s_cacheFanouts.Values)live+=f.Live;
        return $"cache: {s_cacheFanouts.Count} heightmaps, {live} live (adds {CacheAdds}, removes {CacheRemoves}, sites {s_wntAdd}/{s_wntRemove}); "
            +$"settings: {s_settingsFanout.Live} live (adds {SettingsAdds}, removes {SettingsRemoves}, sites hm {s_hmAdd}/{s_hmRemove} lf {s_lfAdd}/{s_lfRemove}); "
            +$"passed through {PassedThrough}; invocations {Invocations} ({Calls} calls); verify {VerifyChecks} checks, {VerifyMismatches} mismatches";
    }
}

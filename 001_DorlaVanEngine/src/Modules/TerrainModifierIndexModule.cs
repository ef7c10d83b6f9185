using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    // Heightmap.ApplyModifiers tests every terrain modifier in the game against the heightmap it rebuilds,
    // and TerrainModifier.PokeHeightmaps tests every heightmap against the modifier. This keeps the
    // modifiers and the heightmaps in grids of their own, so a rebuild gets only the modifiers near it and
    // a poke only the heightmaps near it, in the game's order; the game's own test still runs on each.
    // The game's full list is used instead when another mod patches Heightmap.TerrainVSModifier, when
    // another mod's transpiler is applied after ours, when the list does not match the index, and after
    // a lookup has failed three times.
    [EngineModule]
    public static class TerrainModifierIndexModule
    {
        private static readonly Feature s_feature = Features.Register(
            "TerrainModifierIndex", defaultOn: true,
            "Heightmap rebuilds visit only the terrain modifiers that reach them, and a new or removed "
            + "modifier only the heightmaps it reaches (spatial grid), instead of all of them. Same "
            + "result and order as the game.");
        private static readonly Feature s_verify = Features.Register(
            "TerrainModifierIndexVerify", defaultOn: false,
            "Debug: also run the game's full scan beside every indexed lookup and log any difference. "
            + "Slow; changes nothing in game.");

        // Metres across one cell, the largest coordinate or reach the grid takes, and the widest span in
        // cells an item is filed over.
        private const double CellSize = 64;
        private const float Limit = 1e6f;
        private const int MaxSpan = 32;

        // Margins on a reach: the modifiers are filed and asked for with Grow added, the heightmaps with
        // Shrink taken off.
        private const float Grow = 1f;
        private const float Shrink = 0.25f;

        // Failures after which an index gives up and the game's full list is used until the feature is
        // switched.
        private const int MaxFailures = 3;

        // Deepest nesting that gets a scratch list of its own.
        private const int MaxNesting = 8;

        private const string HeightmapPass = "MonoUpdaters.LateUpdate.Heightmap";

        /// <summary>
        /// This has to equal the id of the Harmony instance passed to Install. Otherwise our
        /// transpilers are not found, TranspiledAfterUs returns false, and our own patches would
        /// count as another mod's.
        /// </summary>
        private const string OwnerId = "valheim.dorlavan.engine";

        private static FieldInfo s_modifierListField;
        private static FieldInfo s_heightmapListField;
        private static MethodInfo s_apply;
        private static MethodInfo s_poke;

        // The game's own lists, read on first use; only a call that is handed one of these is indexed.
        private static List<TerrainModifier> s_modifierList;
        private static List<Heightmap> s_heightmapList;

        // True once the call to the lookup has been written into the method.
        private static bool s_applyRedirected;
        private static bool s_pokeRedirected;

        // The game's per-item test. When another mod patches it, the game's full lists are used and that
        // is logged once.
        private static MethodInfo s_terrainTest;

        private static bool s_testPatched;

        // Set when another mod's transpiler is applied after ours on the method; the game's full list is
        // then used there.
        private static bool s_applyTranspiledAfter;
        private static bool s_pokeTranspiledAfter;
        private static int s_applyDepth;
        private static int s_pokeDepth;

        // How many verify runs were made and how many of them found a difference.
        private static long s_verified;
        private static long s_mismatches;

        /// <summary>
        /// Modifiers are filed at their reach plus 1 and asked for at a heightmap's half width
        /// minus 0.25. Heightmaps are filed at half width minus 0.25 and asked for at a modifier's
        /// reach plus 1, so both lookups use the same margins. Example: a modifier of radius 10 is
        /// filed at 10 + 4 + 1 = 15 m.
        /// </summary>
        private static readonly SpatialIndex<TerrainModifier> s_modifiers = new SpatialIndex<TerrainModifier>(ModifierReach, Grow, -Shrink);
        private static readonly SpatialIndex<Heightmap> s_heightmaps = new SpatialIndex<Heightmap>(HeightmapReach, -Shrink, Grow);

        private static int s_foreignCheckedAt = -1;
        private static int s_applyFrame = -1;
        private static int s_pokeFrame = -1;

        private static readonly List<List<TerrainModifier>> s_applyLists = new List<List<TerrainModifier>>();
        private static readonly List<List<Heightmap>> s_pokeLists = new List<List<Heightmap>>();

        // How far a modifier reaches: its radius and a pad.
        private static float ModifierReach(TerrainModifier m) => m.GetRadius() + 4f;

        // Half the width of a heightmap, in the world's own metres.
        private static float HeightmapReach(Heightmap h) => h.m_width * h.m_scale * 0.5f;

        private static void Install(Harmony harmony)
        {
            s_modifierListField = AccessTools.Field(typeof(TerrainModifier), "s_instances") ?? throw new MissingFieldException("TerrainModifier", "s_instances");
            s_heightmapListField = AccessTools.Field(typeof(Heightmap), "s_heightmaps") ?? throw new MissingFieldException("Heightmap", "s_heightmaps");
            s_apply = AccessTools.Method(typeof(Heightmap), "ApplyModifiers") ?? throw new MissingMethodException("Heightmap", "ApplyModifiers");
            s_poke = AccessTools.Method(typeof(TerrainModifier), "PokeHeightmaps") ?? throw new MissingMethodException("TerrainModifier", "PokeHeightmaps");

            s_terrainTest = AccessTools.Method(typeof(Heightmap), "TerrainVSModifier")
                            ?? throw new MissingMethodException("Heightmap", "TerrainVSModifier");

            // Added and removed items mark their index dirty, a destroyed one is dropped from it, and
            // clearing all modifiers resets the modifier index.
            harmony.Patch(AccessTools.Method(typeof(TerrainModifier), "Awake"),
                postfix: Own(nameof(ModifiersChanged), priority: -1));
            harmony.Patch(AccessTools.Method(typeof(TerrainModifier), "OnDestroy"),
                postfix: Own(nameof(ModifierDestroyed), priority: -1));
            harmony.Patch(AccessTools.Method(typeof(TerrainModifier), "RemoveAll"),
                postfix: Own(nameof(ModifiersCleared), priority: -1));
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "Awake"),
                postfix: Own(nameof(HeightmapsChanged), priority: -1));
            harmony.Patch(AccessTools.Method(typeof(Heightmap), "OnDestroy"),
                postfix: Own(nameof(HeightmapDestroyed), priority: -1));

            // A heightmap switching between distant and full detail marks the heightmap index dirty too.
            harmony.Patch(AccessTools.PropertySetter(typeof(Heightmap), "IsDistantLod"),
                postfix: Own(nameof(HeightmapsChanged), priority: -1));

            // Switching the feature resets both indexes and their failure counts.
            s_feature.Switched += on =>
            {
                ResetIndexes();
                // Only switching the feature clears the failure counts, so this is the one way out
                // of a latched index.
                s_modifiers.Failures = 0;
                s_heightmaps.Failures = 0;
            };

            // The getter's list in the method is passed through the lookup. The transpiler goes last, so
            // no other transpiler of the same priority is applied on top of it.
            harmony.Patch(s_apply,
                prefix: Own(nameof(ApplyEnter)), postfix: Own(nameof(ApplyLeave)),
                transpiler: Own(nameof(ApplyModifiersTranspiler), priority: Priority.Last));

            // New and removed modifiers poke only the heightmaps they reach.
            harmony.Patch(s_poke,
                prefix: Own(nameof(PokeEnter)), postfix: Own(nameof(PokeLeave)),
                transpiler: Own(nameof(PokeHeightmapsTranspiler), priority: Priority.Last));

            // Transpilers run inside harmony.Patch, so both flags are set by the time this line
            // runs.
            if (!s_applyRedirected || !s_pokeRedirected)
            {
                // The game's list is then walked as it always was; the rest of this module still works.
                EnginePlugin.Log.LogWarning("TerrainModifierIndex: ApplyModifiers "
                    + (s_applyRedirected ? "indexed" : "left to the game") + ", PokeHeightmaps "
                    + (s_pokeRedirected ? "indexed" : "left to the game"));
            }

            // This patch is optional. Without it, moves are picked up by the once-per-frame sweep
            // alone.
            try
            {
                // Before MonoUpdaters' heightmap pass all modifiers are swept again.
                harmony.Patch(AccessTools.Method(typeof(MonoUpdatersExtra), "CustomLateUpdate"),
                    prefix: Own(nameof(UpdaterPass)));
            }
            catch (Exception ex)
            {
                EnginePlugin.Log.LogWarning("TerrainModifierIndex: no recheck before MonoUpdaters' heightmap pass: " + ex.Message);
            }
        }

        private static HarmonyMethod Own(string name, int priority = -1)
        {
            HarmonyMethod m = new HarmonyMethod(AccessTools.Method(typeof(TerrainModifierIndexModule), name));
            // -1 leaves the HarmonyMethod's priority unset, at Harmony's default.
            if (priority >= 0) m.priority = priority;
            return m;
        }

        // Restart any state kept by this module.
        private static void ResetIndexes()
        {
            s_modifiers.Reset();
            s_heightmaps.Reset();
        }

        private static void ModifiersChanged() => s_modifiers.MarkDirty();

        private static void HeightmapsChanged() => s_heightmaps.MarkDirty();

        private static void ModifierDestroyed(TerrainModifier __instance)
        {
            try { s_modifiers.Forget(__instance); }
            catch (Exception ex) { Fail(s_modifiers, "TerrainModifier.OnDestroy", ex); }
        }

        private static void HeightmapDestroyed(Heightmap __instance)
        {
            try { s_heightmaps.Forget(__instance); }
            catch (Exception ex) { Fail(s_heightmaps, "Heightmap.OnDestroy", ex); }
        }

        private static void ModifiersCleared() => s_modifiers.Reset();

        private static void UpdaterPass(string profileScope)
        {
            // This makes the next query sweep every entry again, even in a frame that was already
            // swept. Moves made earlier in the frame are then seen before the heightmap pass.
            if (profileScope == HeightmapPass) s_modifiers.Rearm();
        }

        // Each nesting depth of the method gets its own scratch list; the depth starts over each frame.
        private static void ApplyEnter(out int __state)
        {
            int f = Time.frameCount;
            if (f != s_applyFrame)
            {
                s_applyFrame = f;
                s_applyDepth = 0;
            }
            __state = ++s_applyDepth;
        }

        // The scratch lists are emptied when the outermost call ends.
        private static void ApplyLeave(int __state)
        {
            if (__state <= 0) return;
            // The depth is restored from this call's own depth rather than decremented. An inner
            // call that threw skips its postfix, and this keeps it from leaving the count high;
            // the frame check in ApplyEnter also starts over at zero.
            s_applyDepth = __state - 1;
            if (s_applyDepth == 0) Empty(s_applyLists);
        }

        private static void PokeEnter(out int __state)
        {
            int f = Time.frameCount;
            if (f != s_pokeFrame)
            {
                s_pokeFrame = f;
                s_pokeDepth = 0;
            }
            __state = ++s_pokeDepth;
        }

        private static void PokeLeave(int __state)
        {
            if (__state <= 0) return;
            s_pokeDepth = __state - 1;
            if (s_pokeDepth == 0) Empty(s_pokeLists);
        }

        private static void Empty<T>(List<List<T>> pool)
        {
            // Clearing drops the references to components, so the pooled lists do not keep them
            // between calls.
            for (int i = 0; i < pool.Count; i++)
                if (pool[i].Count > 0) pool[i].Clear();
        }

        // The result of TerrainModifier.GetAllInstances is passed through ModifiersFor, which hands back
        // the game's list whenever it cannot answer.
        private static IEnumerable<CodeInstruction> ApplyModifiersTranspiler(IEnumerable<CodeInstruction> code)
        {
            return Redirect(code,
                AccessTools.Method(typeof(TerrainModifier), "GetAllInstances"),
                AccessTools.Method(typeof(TerrainModifierIndexModule), "ModifiersFor"),
                typeof(List<TerrainModifier>), typeof(List<TerrainModifier>.Enumerator),
                "Heightmap.ApplyModifiers", ref s_applyRedirected);
        }

        private static IEnumerable<CodeInstruction> PokeHeightmapsTranspiler(IEnumerable<CodeInstruction> code)
        {
            return Redirect(code,
                AccessTools.Method(typeof(Heightmap), "GetAllHeightmaps"),
                AccessTools.Method(typeof(TerrainModifierIndexModule), "HeightmapsFor"),
                typeof(List<Heightmap>), typeof(List<Heightmap>.Enumerator),
                "TerrainModifier.PokeHeightmaps", ref s_pokeRedirected);
        }

        // The call goes right after the getter, where its result is on the stack, with the method's first
        // argument pushed beside it.
        private static List<CodeInstruction> Redirect(IEnumerable<CodeInstruction> code, MethodInfo getter,
            MethodInfo filter, Type listType, Type enumeratorType, string where, ref bool done)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(code);
            int at = -1;

            string bad = Shape(list, getter, listType, enumeratorType, out at);
            if (bad != null)
            {
                done = false;
                EnginePlugin.Log?.LogWarning("TerrainModifierIndex: " + where + " " + bad + "; another mod changed it, left as it is");
                return list;
            }

            // Both patched methods are instance methods, so argument 0 is the heightmap or the
            // modifier itself. The getter's list stays on the stack beneath it, and the filter
            // takes both and leaves one list for GetEnumerator. Labels on the getter stay on it,
            // so jumps to it still land before the inserted code.
            list.InsertRange(at + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, filter),
            });

            done = true;
            return list;
        }

        // What has to be there for the insertion to be safe: the getter called once and its list walked
        // straight away, past any `ldnull` and store pairs, and the game's test called once and going on
        // to the next item when it fails. Returns what is wrong, or null.
        private static string Shape(List<CodeInstruction> list, MethodInfo getter, Type listType, Type enumeratorType, out int at)
        {
            at = -1;

            int n = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Calls(getter)) { at = i; n++; }
            // Exactly one call gives one place to insert and leaves no second walk of the full
            // list.
            if (n != 1) return $"calls {getter.Name} {n} times (expected once)";

            int next = at + 1;
            // Pairs of ldnull and a local store between the getter and GetEnumerator leave the
            // list on the stack, so they are stepped over.
            while (next + 1 < list.Count && list[next].opcode == OpCodes.Ldnull && IsStore(list[next + 1]))
                next += 2;
            if (next >= list.Count || !IsCall(list[next], listType, "GetEnumerator"))
                return "does not walk the list of " + getter.Name + " straight away";

            MethodInfo test = s_terrainTest ?? AccessTools.Method(typeof(Heightmap), "TerrainVSModifier");

            int at2 = -1;
            n = 0;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Calls(test)) { at2 = i; n++; }
            if (n != 1) return $"calls {test.Name} {n} times (expected once)";

            // The branch right after the test has to lead to the enumerator's MoveNext.
            CodeInstruction after = at2 + 1 < list.Count ? list[at2 + 1] : null;
            // A shorter list gives the same result only because an item the test rejects goes
            // straight on to MoveNext. Anything the loop did for a rejected item would otherwise
            // be lost for the items the index leaves out.
            if (after == null || (after.opcode != OpCodes.Brfalse && after.opcode != OpCodes.Brfalse_S)
                || after.operand == null || !IsNextItem(list, after.operand, enumeratorType))
                return "does not go on to the next item when " + test.Name + " fails";

            return null;
        }

        private static bool IsStore(CodeInstruction ci)
        {
            return ci.opcode == OpCodes.Stloc || ci.opcode == OpCodes.Stloc_S
                || ci.opcode == OpCodes.Stloc_0 || ci.opcode == OpCodes.Stloc_1
                || ci.opcode == OpCodes.Stloc_2 || ci.opcode == OpCodes.Stloc_3;
        }

        // Whether the label marks the loading of the enumerator followed by its MoveNext.
        private static bool IsNextItem(List<CodeInstruction> list, object label, Type enumeratorType)
        {
            for (int i = 0; i + 1 < list.Count; i++)
            {
                // Only the first instruction carrying the label decides the answer.
                IList labels = s_labels?.GetValue(list[i]) as IList;
                if (labels == null || !labels.Contains(label)) continue;

                return (list[i].opcode == OpCodes.Ldloca || list[i].opcode == OpCodes.Ldloca_S)
                    && IsCall(list[i + 1], enumeratorType, "MoveNext");
            }
            return false;
        }

        private static bool IsCall(CodeInstruction ci, Type declaringType, string name)
        {
            if (ci.opcode != OpCodes.Call && ci.opcode != OpCodes.Callvirt) return false;
            MethodInfo m = ci.operand as MethodInfo;
            return m != null && m.Name == name && m.DeclaringType == declaringType;
        }

        private static readonly FieldInfo s_labels = AccessTools.Field(typeof(CodeInstruction), "labels");

        // The modifiers near the heightmap, in the game's order, or the list it was handed when the index
        // cannot answer.
        private static List<TerrainModifier> ModifiersFor(List<TerrainModifier> all, Heightmap hmap)
        {
            if (!s_feature.On || s_modifiers.Latched) return all;

            try
            {
                if (s_modifierList == null) s_modifierList = (List<TerrainModifier>)s_modifierListField.GetValue(null);
                // Positions and ranks were taken from the game's own list. Any other list is
                // handed back unchanged.
                if (!ReferenceEquals(all, s_modifierList)) return all;
                CheckForeign();
                if (s_testPatched || s_applyTranspiledAfter) return all;

                Vector3 p = hmap.transform.position;
                List<TerrainModifier> near = Scratch(s_applyLists, s_applyDepth);
                // The heightmap's half width is the reach asked for; s_modifiers trims it by
                // Shrink.
                if (!s_modifiers.Query(all, p.x, p.z, HeightmapReach(hmap), near)) return all;
                if (s_verify.On) VerifyApply(hmap, all, near);
                return near;
            }
            catch (Exception ex)
            {
                Fail(s_modifiers, "ApplyModifiers", ex);
                return all;
            }
        }

        private static List<Heightmap> HeightmapsFor(List<Heightmap> all, TerrainModifier modifier)
        {
            if (!s_feature.On || s_heightmaps.Latched) return all;

            try
            {
                if (s_heightmapList == null) s_heightmapList = (List<Heightmap>)s_heightmapListField.GetValue(null);
                if (!ReferenceEquals(all, s_heightmapList)) return all;
                CheckForeign();
                if (s_testPatched || s_pokeTranspiledAfter) return all;

                Vector3 p = modifier.transform.position;
                List<Heightmap> near = Scratch(s_pokeLists, s_pokeDepth);
                if (!s_heightmaps.Query(all, p.x, p.z, ModifierReach(modifier), near)) return all;
                if (s_verify.On) VerifyPoke(modifier, all, near);
                return near;
            }
            catch (Exception ex)
            {
                Fail(s_heightmaps, "PokeHeightmaps", ex);
                return all;
            }
        }

        // Other mods' patches are looked at again at most once every 1000 frames; a change is logged.
        private static void CheckForeign()
        {
            int f = Time.frameCount;
            // A stored frame later than the current one counts as stale, so a check is made then.
            if (s_foreignCheckedAt >= 0 && f >= s_foreignCheckedAt && f - s_foreignCheckedAt < 1000) return;
            s_foreignCheckedAt = f;

            bool h = false;
            Patches p = Harmony.GetPatchInfo(s_terrainTest);
            if (p != null)
                foreach (string owner in p.Owners)
                    if (owner != OwnerId) h = true;

            bool a = TranspiledAfterUs(s_apply), pk = TranspiledAfterUs(s_poke);

            if (h && !s_testPatched)
                EnginePlugin.Log.LogWarning("TerrainModifierIndex: Heightmap.TerrainVSModifier is patched by another mod, the game's full scans are used");
            if (a && !s_applyTranspiledAfter)
                EnginePlugin.Log.LogWarning("TerrainModifierIndex: another mod's transpiler on Heightmap.ApplyModifiers runs after ours, the game's full scan is used there");
            if (pk && !s_pokeTranspiledAfter)
                EnginePlugin.Log.LogWarning("TerrainModifierIndex: another mod's transpiler on TerrainModifier.PokeHeightmaps runs after ours, the game's full scan is used there");

            s_testPatched = h;
            s_applyTranspiledAfter = a;
            s_pokeTranspiledAfter = pk;
        }

        // Whether another transpiler runs on top of ours for this method, so that its input is what ours
        // handed it.
        private static bool TranspiledAfterUs(MethodBase method)
        {
            Patches p = Harmony.GetPatchInfo(method);
            if (p == null) return false;

            Patch ours = null;
            foreach (Patch t in p.Transpilers)
                if (t.owner == OwnerId) { ours = t; break; }
            if (ours == null) return false;

            foreach (Patch t in p.Transpilers)
            {
                if (t.owner == OwnerId) continue;
                bool named = t.after != null && Array.IndexOf(t.after, OwnerId) >= 0;
                bool preceded = t.before != null && Array.IndexOf(t.before, OwnerId) >= 0;
                // Harmony applies transpilers from high to low priority, and at equal priority in
                // the order they were added; before and after override that. A transpiler counts
                // as after ours when it names us in after, or when it does not name us in before
                // and sorts later.
                if (named || (!preceded && (t.priority < ours.priority || (t.priority == ours.priority && t.index > ours.index))))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A nested call must not clear or refill a list an outer call is still walking. That would
        /// change a List&lt;T&gt; during its enumeration, and the outer loop would throw.
        /// </summary>
        private static List<T> Scratch<T>(List<List<T>> pool, int depth)
        {
            // Depth 0, or nesting past MaxNesting, gets a fresh list that is not pooled.
            if (depth <= 0 || depth > MaxNesting) return new List<T>();
            while (pool.Count < depth) pool.Add(new List<T>());
            return pool[depth - 1];
        }

        private static void Fail<T>(SpatialIndex<T> index, string where, Exception e) where T : UnityEngine.Component
        {
            // The index is rebuilt from nothing on its next query. Only the first MaxFailures
            // failures are logged, later ones are only counted, and at the third the lookups latch
            // until the feature is switched.
            index.Reset();
            if (++index.Failures <= MaxFailures)
                EnginePlugin.Log.LogError("TerrainModifierIndex: " + where + " failed, the game's full list is used and the index starts over: " + e);
            if (index.Failures == MaxFailures)
                EnginePlugin.Log.LogWarning("TerrainModifierIndex: " + index.Failures + " failures, the " + (ReferenceEquals(index, s_modifiers) ? "modifier" : "heightmap") + " lookups use the game's full scan until the feature is switched");
        }

        private static void VerifyApply(Heightmap hmap, List<TerrainModifier> all, List<TerrainModifier> near)
            => Verify(all, near, m => m.enabled && hmap.TerrainVSModifier(m), "ApplyModifiers", hmap);

        private static void VerifyPoke(TerrainModifier modifier, List<Heightmap> all, List<Heightmap> near)
            => Verify(all, near, h => h.TerrainVSModifier(modifier), "PokeHeightmaps", modifier);

        // The items of the short list that pass the test have to be exactly the items of the game's list
        // that pass it, in the same order.
        private static void Verify<T>(List<T> all, List<T> near, Func<T, bool> pick, string where, UnityEngine.Component asker) where T : UnityEngine.Component
        {
            try
            {
                int j = 0, ok = 0;
                bool same = true;
                // The short list may hold items the test rejects, and they are skipped on both
                // sides. After the walk, no further item in the game's list may pass.
                for (int i = 0; i < near.Count && same; i++)
                {
                    if (!pick(near[i])) continue;
                    while (j < all.Count && !pick(all[j])) j++;
                    same = j < all.Count && ReferenceEquals(all[j], near[i]);
                    j++;
                    ok++;
                }
                if (same) { while (j < all.Count && !pick(all[j])) j++; same = j >= all.Count; }

                s_verified++;
                // Only the first 20 differences are logged; the counter keeps counting past them.
                if (!same && s_mismatches++ < 20)
                    EnginePlugin.Log.LogError("TerrainModifierIndex verify: " + where + " for " + asker.name + " at " + asker.transform.position
                        + " differs (short list " + near.Count + " of " + all.Count + ", " + ok + " picks matched before the difference)");
            }
            catch (Exception ex) { EnginePlugin.Log.LogWarning("TerrainModifierIndex verify: " + ex.Message); }
        }

        // The counters of both indexes and of the checks, as one line.
        public static string Stats()
        {
            return "TerrainModifierIndex " + (s_feature.On ? "on" : "off") + ": modifiers [" + s_modifiers.Describe() + "]; heightmaps [" + s_heightmaps.Describe() + "]; "
                + "verify " + s_verified + " checked, " + s_mismatches + " differ; "
                + "redirects apply=" + s_applyRedirected + " poke=" + s_pokeRedirected + "; "
                + "foreign test=" + s_testPatched + " apply=" + s_applyTranspiledAfter + " poke=" + s_pokeTranspiledAfter;
        }

        public static void ResetStats()
        {
            s_modifiers.ResetStats();
            s_heightmaps.ResetStats();
            s_verified = s_mismatches = 0;
        }

        // A grid of cells over the world for one of the game's lists. Each item is filed in every cell its
        // reach (plus the filing margin) covers, or in an "everywhere" list when that is too wide. A query
        // hands back, in the list's order, every item filed in the cells it covers; the caller still runs
        // the game's test on each of them.
        private sealed class SpatialIndex<T> where T : UnityEngine.Component
        {
            private sealed class Entry
            {
                internal T Item;
                internal Transform Tr;
                internal float X, Z, Reach;

                // The span of cells it is filed in, or that it is filed in the everywhere list instead.
                internal int MinX, MinZ, MaxX, MaxZ;
                internal bool Everywhere;

                // Whether it has moved since it was filed, its place in _all, its index in the game's list,
                // the sync stamp it was last seen with and the collect stamp it was last found with.
                internal bool Mover;
                internal int Slot;
                internal int Rank;
                internal int Seen;
                internal int Mark;
            }

            private sealed class ByReference : IEqualityComparer<T>
            {
                public bool Equals(T a, T b) => ReferenceEquals(a, b);
                public int GetHashCode(T o) => RuntimeHelpers.GetHashCode(o);
            }

            private sealed class ByRank : IComparer<Entry>
            {
                public int Compare(Entry a, Entry b) => a.Rank.CompareTo(b.Rank);
            }

            private static readonly ByRank s_byRank = new ByRank();

            private readonly Func<T, float> _reach;
            private readonly float _fileGrow, _askGrow;

            /// <summary>
            /// ReferenceEquals and RuntimeHelpers.GetHashCode go round UnityEngine.Object's own
            /// equality, so a destroyed item can still be found and removed.
            /// </summary>
            private readonly Dictionary<T, Entry> _byItem = new Dictionary<T, Entry>(new ByReference());
            private readonly List<Entry> _all = new List<Entry>();
            private readonly Dictionary<long, List<Entry>> _cells = new Dictionary<long, List<Entry>>();
            private readonly Stack<List<Entry>> _spareCells = new Stack<List<Entry>>();
            private readonly List<Entry> _everywhere = new List<Entry>();
            private readonly List<Entry> _movers = new List<Entry>();
            private readonly List<Entry> _found = new List<Entry>();

            /// <summary>
            /// The index starts dirty, and with _listCount at -1 the first query always syncs.
            /// </summary>
            private bool _dirty = true;
            private int _listCount = -1;
            private T _listLast;
            private int _seen;
            private int _sweptFrame = -1;
            private int _mark;

            private long _lookups, _offered, _listed, _fallbacks, _syncs, _moves, _forgotten;

            // Given up after MaxFailures failures, until the feature is switched.
            internal bool Latched => Failures >= MaxFailures;
            internal int Failures;

            internal SpatialIndex(Func<T, float> reach, float fileGrow, float askGrow)
            {
                _reach = reach;
                _fileGrow = fileGrow;
                _askGrow = askGrow;
            }

            internal void MarkDirty() => _dirty = true;

            internal void Rearm() => _sweptFrame = -1;

            internal void Reset()
            {
                _byItem.Clear();
                _all.Clear();
                _everywhere.Clear();
                _movers.Clear();
                _found.Clear();
                foreach (List<Entry> subset in _cells.Values)
                {
                    subset.Clear();
                    // Cell lists are emptied and kept for reuse rather than dropped.
                    _spareCells.Push(subset);
                }
                _cells.Clear();
                _dirty = true;
                _listCount = -1;
                _listLast = null;
                _sweptFrame = -1;
            }

            internal void Forget(T item)
            {
                _dirty = true;
                // The cast tests for a real null reference. Unity's == would also call a destroyed
                // item null, and its entry would then never be removed.
                if ((object)item == null) return;
                // Clearing this makes the next query's last-item check fail, so the index syncs
                // again.
                if (ReferenceEquals(item, _listLast)) _listLast = null;
                Entry e;
                if (_byItem.TryGetValue(item, out e)) { Remove(e); _forgotten++; }
            }

            internal void ResetStats() => _lookups = _offered = _listed = _fallbacks = _syncs = _moves = _forgotten = 0;

            internal string Describe()
            {
                // The averages are taken over answered lookups. The divisor is at least 1, so no
                // lookups does not divide by zero.
                double g = Math.Max(1, _lookups - _fallbacks);
                return _all.Count + " filed in " + _cells.Count + " cells, " + _lookups + " lookups, " + (_offered / g).ToString("0.0") + " offered of " + (_listed / g).ToString("0") + " listed, "
                    + _fallbacks + " fallbacks, " + _syncs + " syncs, " + _moves + " moves (" + _movers.Count + " movers, " + _everywhere.Count + " everywhere), " + _forgotten + " dropped at destroy, "
                    + Failures + " failures" + (Latched ? " (gave up)" : "");
            }

            // Fills result with the items near the point in the list's order and returns true, or returns
            // false when the caller has to use the whole list.
            internal bool Query(List<T> list, float cx, float cz, float reach, List<T> result)
            {
                result.Clear();
                _lookups++;

                int minX, minZ, maxX, maxZ;
                // Cells are worked out before any sync, so a point out of range falls back without
                // touching the index.
                if (!Cells(cx, cz, reach, _askGrow, out minX, out minZ, out maxX, out maxZ))
                { _fallbacks++; return false; }

                // The index is brought in line with the list when it was marked dirty, or when the count or
                // the last item differs from the ones seen at the last sync.
                if ((_dirty || list.Count != _listCount || (list.Count > 0 && !ReferenceEquals(list[list.Count - 1], _listLast))) && !Sync(list))
                { _fallbacks++; return false; }

                // All items are checked for moves once per frame, the ones that moved before on every query.
                int frame = Time.frameCount;
                // An entry that first moves after this frame's full sweep is only filed again at
                // the next frame's sweep or after Rearm.
                if (frame != _sweptFrame) { _sweptFrame = frame; Sweep(_all); }
                else if (_movers.Count > 0) Sweep(_movers);

                Collect(minX, minZ, maxX, maxZ);

                // Ranks are only as good as the last sync. A change that kept the count and the
                // last item shows up here as a found entry whose rank no longer points at it. That
                // forces one more sync and collect, and a second miss falls back.
                if (!InListOrder(list))
                {
                    bool synced = Sync(list);
                    if (synced)
                    {
                        Collect(minX, minZ, maxX, maxZ);
                        synced = InListOrder(list);
                    }
                    if (!synced)
                    { _found.Clear(); _fallbacks++; return false; }
                }

                SortByRank();
                for (int i = 0; i < _found.Count; i++) result.Add(_found[i].Item);
                _found.Clear();

                _offered += result.Count;
                _listed += list.Count;
                return true;
            }

            private bool Sync(List<T> list)
            {
                _syncs++;
                // Each sync gets a fresh stamp, so Seen marks left by earlier syncs cannot look
                // like duplicates.
                int stamp = ++_seen;

                for (int i = 0; i < list.Count; i++)
                {
                    T item = list[i];
                    // A destroyed item or one listed twice leaves the index unsynced, and the game's list
                    // is used.
                    if (item == null) return Unsynced();

                    Entry e;
                    if (_byItem.TryGetValue(item, out e))
                    {
                        if (e.Seen == stamp) return Unsynced();
                    }
                    else e = Add(item);

                    e.Seen = stamp;
                    e.Rank = i;
                }

                // Duplicates end the sync, so the list's items are distinct. Equal counts
                // therefore mean every entry was seen and nothing has to go. The walk runs
                // backwards because Remove moves the last entry into the freed slot, and that
                // entry has already been checked.
                if (_all.Count != list.Count)
                    for (int i = _all.Count - 1; i >= 0; i--)
                        if (_all[i].Seen != stamp) Remove(_all[i]);

                _dirty = false;
                _listCount = list.Count;
                _listLast = list.Count > 0 ? list[list.Count - 1] : null;
                return true;
            }

            private bool Unsynced() { _dirty = true; return false; }

            // Filed where the item stands now, with its reach now.
            private Entry Add(T item)
            {
                Entry e = new Entry
                {
                    Item = item,
                    Tr = item.transform,
                    Slot = _all.Count
                };
                Vector3 p = e.Tr.position;
                e.X = p.x;
                e.Z = p.z;
                e.Reach = _reach(item);

                _all.Add(e);
                _byItem.Add(item, e);
                File(e);
                return e;
            }

            private void Remove(Entry e)
            {
                Unfile(e);
                int last = _all.Count - 1;
                Entry swapped = _all[last];
                _all[e.Slot] = swapped;
                swapped.Slot = e.Slot;
                _all.RemoveAt(last);
                _byItem.Remove(e.Item);
                // Swapping the last entry into the freed slot keeps removal from _all constant in
                // cost. When e is the last entry, it is swapped with itself.
                if (e.Mover) _movers.Remove(e);
            }

            private void File(Entry e)
            {
                // Example: a reach of 1000 at x = 0 with a grow of 1 covers cells -16 to 16. That
                // span of 32 puts it in the everywhere list, so a reach of about 1000 m is the
                // threshold.
                if (!Cells(e.X, e.Z, e.Reach, _fileGrow, out e.MinX, out e.MinZ, out e.MaxX, out e.MaxZ) || e.MaxX - e.MinX >= MaxSpan || e.MaxZ - e.MinZ >= MaxSpan)
                {
                    e.Everywhere = true;
                    _everywhere.Add(e);
                    return;
                }
                e.Everywhere = false;
                for (int x = e.MinX; x <= e.MaxX; x++)
                    for (int z = e.MinZ; z <= e.MaxZ; z++)
                    {
                        long key = Key(x, z);
                        List<Entry> subset;
                        if (!_cells.TryGetValue(key, out subset))
                        {
                            subset = _spareCells.Count > 0 ? _spareCells.Pop() : new List<Entry>();
                            _cells.Add(key, subset);
                        }
                        subset.Add(e);
                    }
            }

            private void Unfile(Entry e)
            {
                if (e.Everywhere) { _everywhere.Remove(e); return; }
                for (int x = e.MinX; x <= e.MaxX; x++)
                    for (int z = e.MinZ; z <= e.MaxZ; z++)
                    {
                        long key = Key(x, z);
                        List<Entry> subset;
                        if (!_cells.TryGetValue(key, out subset)) continue;
                        int i = subset.IndexOf(e);
                        if (i < 0) continue;
                        int last = subset.Count - 1;
                        subset[i] = subset[last];
                        subset.RemoveAt(last);
                        // A count of 0 after the removal means the cell is empty. It leaves the
                        // dictionary and its list is kept for reuse.
                        if (last == 0) { _cells.Remove(key); _spareCells.Push(subset); }
                    }
            }

            // An item whose position or reach changed is filed again and from then on kept among the
            // movers.
            private void Sweep(List<Entry> entries)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    Entry e = entries[i];
                    // Destroyed transforms are skipped. Their entries stay where they were filed
                    // until Forget or a sync removes them.
                    if (e.Tr == null) continue;
                    Vector3 p = e.Tr.position;
                    float reach = _reach(e.Item);
                    if (Same(p.x, e.X) && Same(p.z, e.Z) && Same(reach, e.Reach)) continue;
                    Unfile(e);
                    e.X = p.x;
                    e.Z = p.z;
                    e.Reach = reach;
                    File(e);
                    _moves++;
                    if (!e.Mover) { e.Mover = true; _movers.Add(e); }
                }
            }

            // Fills _found with the everywhere entries and the entries filed in the given cells, each once.
            // When the span has more cells than are in use, the entries' spans are tested instead.
            private void Collect(int minX, int minZ, int maxX, int maxZ)
            {
                _found.Clear();
                int mark = ++_mark;
                for (int i = 0; i < _everywhere.Count; i++)
                {
                    _everywhere[i].Mark = mark;
                    _found.Add(_everywhere[i]);
                }

                // When the square covers more cells than are in use, testing every entry's span is
                // cheaper than looking up each cell. Each entry is visited once there, so no mark
                // is needed, and everywhere entries are skipped because they were added above. The
                // product is taken as a long because a side can run to tens of thousands of cells.
                if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > _cells.Count)
                {
                    for (int i = 0; i < _all.Count; i++)
                    {
                        Entry e = _all[i];
                        if (!e.Everywhere && e.MinX <= maxX && e.MaxX >= minX && e.MinZ <= maxZ && e.MaxZ >= minZ) _found.Add(e);
                    }
                    return;
                }

                for (int x = minX; x <= maxX; x++)
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        List<Entry> subset;
                        if (!_cells.TryGetValue(Key(x, z), out subset)) continue;
                        for (int i = 0; i < subset.Count; i++)
                        {
                            Entry e = subset[i];
                            if (e.Mark != mark)
                            {
                                e.Mark = mark;
                                _found.Add(e);
                            }
                        }
                    }
            }

            // Whether every entry found still stands at its rank in the list.
            private bool InListOrder(List<T> list)
            {
                for (int i = 0; i < _found.Count; i++)
                {
                    Entry e = _found[i];
                    if (e.Rank >= list.Count || !ReferenceEquals(list[e.Rank], e.Item)) return false;
                }
                return true;
            }

            // Below about two dozen a straight insertion out of the sort machinery is the cheaper way.
            private void SortByRank()
            {
                int n = _found.Count;
                // Ranks are distinct list indexes, so List.Sort not being stable cannot change the
                // result.
                if (n > 24) { _found.Sort(s_byRank); return; }
                for (int i = 1; i < n; i++)
                {
                    Entry e = _found[i];
                    int j = i - 1;
                    while (j >= 0 && _found[j].Rank > e.Rank) { _found[j + 1] = _found[j]; j--; }
                    _found[j + 1] = e;
                }
            }

            // The cells a square of the given reach plus grow covers around the point; false when the
            // point or the reach is out of range.
            private static bool Cells(float x, float z, float reach, float grow, out int minX, out int minZ, out int maxX, out int maxZ)
            {
                minX = minZ = maxX = maxZ = 0;
                // Coordinates past this, or NaN, are left to the game's list.
                if (!(Math.Abs(x) <= Limit) || !(Math.Abs(z) <= Limit) || !(Math.Abs(reach) <= Limit)) return false;
                // Max(0, ...) keeps a negative grow on a tiny reach from giving an inverted span.
                // A reach of 0 with a grow of -0.25 covers only the point's own cell.
                double half = Math.Max(0, (double)reach + grow);
                minX = Cell(x - half);
                maxX = Cell(x + half);
                minZ = Cell(z - half);
                maxZ = Cell(z + half);
                return true;
            }

            /// <summary>
            /// The offset of 32 centres cell 0 on the origin. Values from -32 up to but not
            /// including 32 fall in cell 0, 32 starts cell 1 and 96 starts cell 2.
            /// </summary>
            private static int Cell(double v) => (int)Math.Floor((v + 32.0) / CellSize);

            /// <summary>
            /// The shift uses MaxSpan, which is 32, to put x in the high half of the key and z, as
            /// its unsigned bits, in the low half. Changing MaxSpan changes the key layout along
            /// with the span limit. Example: x = 1, z = -1 gives 0x1_FFFFFFFF.
            /// </summary>
            private static long Key(int x, int z) => ((long)x << MaxSpan) | (uint)z;

            // NaN counts as equal to NaN, so an item with a NaN value is not filed again on every pass.
            private static bool Same(float a, float b) => a == b || (float.IsNaN(a) && float.IsNaN(b));
        }
    }
}

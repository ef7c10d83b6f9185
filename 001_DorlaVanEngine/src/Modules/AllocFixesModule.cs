/*
 * Rewrites selected game methods' IL at patch time so that allocating calls go to static
 * replacements in this class, which serve results from caches or reusable buffers. Install patches
 * each method through Transpile. Each transpiler copies the IL to a list, finds its pattern with
 * Find, rewrites the matched instructions in place with Set and logs the count through Report.
 * Multi-instruction patterns require their later instructions to carry no labels, so no branch
 * lands inside a rewritten sequence. The replacements share static caches and per-site pools, and
 * the Verify* counters collect the results of AllocVerify comparisons.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaVan.Engine;

// Allocation fixes: each hook is a transpiler that swaps one or a few allocating calls in the game for a
// reusable-buffer or cached equivalent. The hooks are installed once and each replacement re-reads its
// Alloc* switch on every call. A transpiler leaves any shape it does not recognise as it is, and
// AllocVerify runs the game's own call next to each replacement, uses its answer and logs any difference.

/// <summary>Allocation fixes: reusable buffers, cached keys and cached names.</summary>
[EngineModule]
internal static class AllocFixesModule
{
    /// <summary>
    /// Each replacement reads its switch's On on every call, so flipping a switch takes effect on
    /// the next call without re-patching; Install applies the transpilers whatever the switches
    /// say.
    /// </summary>
    private static readonly Feature s_zdoKeys = Features.Register("AllocZdoKeys", true,
        "Cooking stations and mine rocks reuse their ZDO key strings (\"slot\" + i, \"Health\" + i) " +
        "instead of building new ones every frame or check.");
    private static readonly Feature s_overlap = Features.Register("AllocOverlap", true,
        "Physics.OverlapSphere in MonsterAI.FindClosestConsumableItem and ItemDrop.AutoStackItems " +
        "reuses arrays.");
    private static readonly Feature s_projectiles = Features.Register("AllocProjectile", true,
        "Projectiles' hit rays (RaycastAll every physics step) reuse arrays.");
    /// <summary>
    /// Only acts when AllocProjectile is also on; ProjectileSphereCastAll checks both switches.
    /// </summary>
    private static readonly Feature s_projectileSpheres = Features.Register("AllocProjectileSphere", false,
        "Lab, off until AllocVerify confirms it: with AllocProjectile, projectiles with a ray radius " +
        "(SphereCastAll) also reuse arrays. Unity's non-allocating sphere cast may normalize the " +
        "direction once more, so hits could differ by float rounding.");
    private static readonly Feature s_spawn = Features.Register("AllocSpawnSystem", true,
        "Spawn systems hash each spawner's timer key once instead of building the string every second.");
    private static readonly Feature s_heightmap = Features.Register("AllocHeightmap", true,
        "A new zone's terrain collision mesh takes its indices from the game's list instead of a " +
        "96 KB array copy.");
    private static readonly Feature s_turret = Features.Register("AllocTurret", true,
        "Ballistas compare ammo against cached prefab names instead of reading (allocating) every " +
        "ammo type's name every physics step.");
    private static readonly Feature s_verify = Features.Register("AllocVerify", false,
        "Lab: also runs the game's own call next to each Alloc* replacement, uses its answer and logs " +
        "any difference. Slower.");

    /// <summary>
    /// Running totals kept by the verify paths: VerifyChecks counts each comparison, and the other
    /// three count the outcomes sorted by Mismatch, Drift and Noise; they keep counting after the
    /// log caps are reached.
    /// </summary>
    internal static long VerifyChecks;
    internal static long VerifyMismatches;
    internal static long VerifyDrift;
    internal static long VerifyNoise;

    /// <summary>
    /// The exact overloads the game's IL calls; transpilers match call instructions against these,
    /// so a call to any other overload of the same method does not match and is left alone.
    /// </summary>
    private static readonly MethodInfo s_intToString =
        AccessTools.Method(typeof(int), nameof(int.ToString), Type.EmptyTypes);
    private static readonly MethodInfo s_concat2 = AccessTools.Method(typeof(string), nameof(string.Concat),
        [typeof(string), typeof(string)]);
    private static readonly MethodInfo s_concat3 = AccessTools.Method(typeof(string), nameof(string.Concat),
        [typeof(string), typeof(string), typeof(string)]);
    private static readonly MethodInfo s_format1 = AccessTools.Method(typeof(string), nameof(string.Format),
        [typeof(string), typeof(object)]);
    private static readonly MethodInfo s_stableHash =
        AccessTools.Method(typeof(StringExtensionMethods), nameof(StringExtensionMethods.GetStableHashCode),
            [typeof(string)]);
    private static readonly MethodInfo s_getName = AccessTools.PropertyGetter(typeof(Object), nameof(Object.name));
    private static readonly MethodInfo s_listToArray = AccessTools.Method(typeof(List<int>), nameof(List<int>.ToArray));
    private static readonly MethodInfo s_setIndices = AccessTools.Method(typeof(Mesh), nameof(Mesh.SetIndices),
        [typeof(int[]), typeof(MeshTopology), typeof(int)]);
    private static readonly MethodInfo s_overlap3 = AccessTools.Method(typeof(Physics), nameof(Physics.OverlapSphere),
        [typeof(Vector3), typeof(float), typeof(int)]);
    private static readonly MethodInfo s_raycastAll = AccessTools.Method(typeof(Physics), nameof(Physics.RaycastAll),
        [typeof(Vector3), typeof(Vector3), typeof(float), typeof(int)]);
    private static readonly MethodInfo s_sphereCastAll = AccessTools.Method(typeof(Physics),
        nameof(Physics.SphereCastAll), [typeof(Vector3), typeof(float), typeof(Vector3), typeof(float), typeof(int)]);
    /// <summary>
    /// Field loads that sit right before the rewritten calls and anchor the SpawnTimerKeys and
    /// TurretAmmoNames patterns.
    /// </summary>
    private static readonly FieldInfo s_spawnPrefab =
        AccessTools.Field(typeof(SpawnSystem.SpawnData), nameof(SpawnSystem.SpawnData.m_prefab));
    private static readonly FieldInfo s_ammoField =
        AccessTools.Field(typeof(Turret.AmmoType), nameof(Turret.AmmoType.m_ammo));

    /// <summary>
    /// The last count logged per site text, which lets Report skip a repeat when a transpiler runs
    /// again on the same method with the same result.
    /// </summary>
    private static readonly Dictionary<string, int> s_reported = [];
    // The transpilers below test an instruction's labels through this reflected field.
    private static readonly FieldInfo s_labels = AccessTools.Field(typeof(CodeInstruction), "labels");

    // Cooking stations build their keys ("slot" + index, "slotstatus" + index) and mine rocks theirs
    // ("Health" + index) on every call; IndexedKeys caches them per prefix.
    private sealed class IndexedKeys(string prefix)
    {
        /// <summary>
        /// Indices 0 to 255 are cached; any other index, negative ones included, gets a new string
        /// on each call.
        /// </summary>
        private const int Max = 256;

        internal readonly string Prefix = prefix;
        /// <summary>
        /// Grows on demand from 8 slots; slot i holds Prefix + i once it has been asked for.
        /// </summary>
        private string[] _keys = new string[8];

        // ToString for the index, cached after the first use; past the cap the string is simply
        // re-built each time, which is what the game does anyway.
        internal string Get(int index)
        {
            // The unsigned cast sends negative indices here too: -1 becomes 4294967295, which is
            // past Max, so the result is built just as the game would build it.
            if ((uint)index >= Max)
            {
                return Prefix + index;
            }

            if (index >= _keys.Length)
            {
                // Doubles, but to at least index + 1 and never past Max: with 8 slots, Get(20)
                // resizes to Math.Max(21, 16) = 21 slots, and a later Get(30) resizes to
                // Math.Max(31, 42) = 42.
                Array.Resize(ref _keys, Math.Min(Max, Math.Max(index + 1, _keys.Length * 2)));
            }

            // Filled on first use; later calls for the same index return the same string instance.
            return _keys[index] ?? (_keys[index] = Prefix + index);
        }
    }

    /// <summary>
    /// Copy-on-write list of caches, one per prefix: KeysFor reads a snapshot and adds a set by
    /// publishing a grown copy, never by changing an array in place.
    /// </summary>
    private static IndexedKeys[] s_keySets = [];

    private static IndexedKeys KeysFor(string prefix)
    {
        IndexedKeys[] sets = s_keySets; // published whole; matching is by reference and then by value.
        for (int i = 0; i < sets.Length; i++)
        {
            // Prefixes come from ldstr literals, which the runtime interns, so the reference test
            // usually matches; the value test below covers an equal string that is a different
            // instance.
            if (ReferenceEquals(sets[i].Prefix, prefix))
            {
                return sets[i];
            }
        }

        for (int i = 0; i < sets.Length; i++)
        {
            if (sets[i].Prefix == prefix)
            {
                return sets[i];
            }
        }

        // A prefix not seen before gets its own set, published as a copy of the array that is one
        // slot longer.
        IndexedKeys added = new(prefix);
        IndexedKeys[] grown = new IndexedKeys[sets.Length + 1];
        Array.Copy(sets, grown, sets.Length);
        grown[sets.Length] = added;
        s_keySets = grown;
        return added;
    }

    private static string ZdoKey(string prefix, int index)
    {
        // Switched off: builds the key exactly as the rewritten game code did, the prefix followed
        // by the index's ToString.
        if (!s_zdoKeys.On)
        {
            return prefix + index;
        }

        string key = KeysFor(prefix).Get(index);
        // Under AllocVerify the game's own concatenation is built as well; on any difference that
        // string is returned, so the game sees its own key.
        if (s_verify.On)
        {
            VerifyChecks++;
            string theirs = prefix + index;
            if (theirs != key)
            {
                Mismatch("ZDO key", $"'{key}' vs '{theirs}'");
                return theirs;
            }
        }

        return key;
    }

    /// <summary>
    /// GetSlot, SetSlot, IsEmpty and GetFreeSlot all use this transpiler, with the same two
    /// prefixes.
    /// </summary>
    private static IEnumerable<CodeInstruction> CookingStationKeys(IEnumerable<CodeInstruction> code,
        MethodBase original) => CachedKeys(code, original, ["slot", "slotstatus"]);

    private static IEnumerable<CodeInstruction> MineRockKeys(IEnumerable<CodeInstruction> code,
        MethodBase original) => CachedKeys(code, original, ["Health"]);

    // "prefix" + index.ToString() becomes ZdoKey("prefix", index): the index's address load stays and is
    // read through.
    private static IEnumerable<CodeInstruction> CachedKeys(IEnumerable<CodeInstruction> code,
        MethodBase original, string[] prefixes)
    {
        // The replacement is looked up by name and must keep the signature (string, int) returning
        // string, so that it can stand in for string.Concat on the rewritten stack.
        MethodInfo zdoKey = Ours(nameof(ZdoKey));
        var list = new List<CodeInstruction>(code);
        int replaced = 0;
        int at = 0;
        // Pattern: a prefix literal from the list, the address of the index, int.ToString and
        // string.Concat(string, string); the last three must carry no labels.
        while ((at = Find(list, at,
                   ci => ci.opcode == OpCodes.Ldstr && ci.operand is string s && Array.IndexOf(prefixes, s) >= 0,
                   ci => IsAddressLoad(ci) && Unlabeled(ci),
                   ci => ci.Calls(s_intToString) && Unlabeled(ci),
                   ci => ci.Calls(s_concat2) && Unlabeled(ci))) >= 0)
        {
            // Stack after the rewrite: ldstr pushes the prefix, the address load stays, ToString
            // becomes ldind.i4, which reads the int through that address, and Concat becomes a
            // call to ZdoKey(prefix, index), which leaves one string just as before.
            Set(list[at + 2], OpCodes.Ldind_I4, null);
            Set(list[at + 3], OpCodes.Call, zdoKey);
            replaced++;
            // The search resumes after the four matched instructions, so a rewritten sequence is
            // never matched again.
            at += 4;
        }

        // No expected count is given: zero matches warn, and any other count is logged as info.
        Report(original, "cached ZDO keys", replaced);
        return list;
    }

    // Physics.OverlapSphere in MonsterAI.FindClosestConsumableItem and ItemDrop.AutoStackItems reuse a
    // buffer filled by Physics.OverlapSphereNonAlloc.
    private sealed class ColliderPool(string site)
    {
        // Results smaller than Kept are handed out as an exact-size array that is reused for the same
        // count; larger ones are allocated.
        private const int Kept = 128;
        /// <summary>
        /// The scratch buffer can grow up to this size; once it has, a full buffer keeps falling
        /// back to the game's allocating call.
        /// </summary>
        private const int MaxBuffer = 2048;

        private readonly string _site = site;
        /// <summary>
        /// The exact-size array given out by the last call, or null when that call returned an
        /// empty array, a freshly allocated one or the game's own.
        /// </summary>
        private UnityEngine.Collider[] _handedOut;
        private UnityEngine.Collider[] _buffer = new UnityEngine.Collider[Kept];
        /// <summary>
        /// Indexed by result count: _exact[5] is the one 5-slot array reused for every 5-collider
        /// result, so a caller must be done with a result before the next call on the same pool.
        /// </summary>
        private readonly UnityEngine.Collider[][] _exact = new UnityEngine.Collider[Kept][];

        internal UnityEngine.Collider[] OverlapSphere(Vector3 position, float radius, int layerMask,
            QueryTriggerInteraction triggers)
        {
            if (!s_overlap.On)
            {
                return Physics.OverlapSphere(position, radius, layerMask, triggers);
            }

            if (_handedOut != null)
            {
                // The previous result is cleared so it keeps no colliders alive.
                Array.Clear(_handedOut, 0, _handedOut.Length);
                _handedOut = null;
            }

            // Fills _buffer from index 0 and returns how many slots it wrote, at most the buffer's
            // length.
            int found = Physics.OverlapSphereNonAlloc(position, radius, _buffer, layerMask, triggers);
            if (found >= _buffer.Length)
            {
                // A full buffer may have missed colliders: this call takes the game's own answer and the
                // buffer grows for the next one.
                UnityEngine.Collider[] fresh = Physics.OverlapSphere(position, radius, layerMask, triggers);
                // Example: with 128 slots and 300 colliders in range, Grow(300) doubles 128 to 256
                // and then to 512, and the next call gets a 512-slot buffer.
                Grow(fresh.Length);
                return fresh;
            }

            // Zero hits give the shared empty array, 1 to 127 hits give the cached exact array for
            // that count, and 128 or more, which is reachable only after Grow, give a new array
            // that the pool does not track.
            UnityEngine.Collider[] handed = found == 0
                ? Array.Empty<UnityEngine.Collider>()
                : found < Kept
                    ? _handedOut = _exact[found] ?? (_exact[found] = new UnityEngine.Collider[found])
                    : new UnityEngine.Collider[found];
            Array.Copy(_buffer, handed, found);
            // Only the used slots can hold colliders, so clearing them leaves the buffer holding
            // none between calls.
            Array.Clear(_buffer, 0, found);
            // Under AllocVerify both queries run, and Verify picks the answer the caller gets.
            return s_verify.On ? Verify(handed, Physics.OverlapSphere(position, radius, layerMask, triggers))
                : handed;
        }

        private void Grow(int count)
        {
            int size = _buffer.Length;
            // Doubles while the size does not exceed count, capped at MaxBuffer: Grow(5000) from
            // 128 stops at 2048.
            while (size <= count && size < MaxBuffer)
            {
                size <<= 1;
            }

            if (size <= _buffer.Length)
            {
                // Already at the largest size: only cleared, so it keeps no colliders alive.
                Array.Clear(_buffer, 0, _buffer.Length);
                return;
            }

            _buffer = new UnityEngine.Collider[Math.Min(size, MaxBuffer)];
        }

        private UnityEngine.Collider[] Verify(UnityEngine.Collider[] ours, UnityEngine.Collider[] game)
        {
            VerifyChecks++;
            // The same colliders in the same order keep our answer; otherwise the game's is used and
            // the difference logged.
            bool same = ours.Length == game.Length;
            // The test is strict: the same colliders by reference, in the same positions.
            for (int i = 0; same && i < ours.Length; i++)
            {
                same = ReferenceEquals(ours[i], game[i]);
            }

            if (same)
            {
                return ours;
            }

            // Used only for the log message: it compares the two arrays as sets by reference,
            // which tells a reordering apart from different colliders; the game's array is
            // returned either way.
            bool permutation = ours.Length == game.Length &&
                               new HashSet<Object>(ours, ByReference.Instance).SetEquals(game);
            Mismatch(_site, permutation
                ? $"the same {ours.Length} colliders in another order"
                : $"{ours.Length} vs {game.Length} colliders, not the same ones");
            return game;
        }
    }

    /// <summary>
    /// One pool per patched method, since a pool's arrays are reused between calls and SwapCall
    /// only rewrites a method with exactly one OverlapSphere call.
    /// </summary>
    private static readonly ColliderPool s_consumablePool = new("MonsterAI.FindClosestConsumableItem");
    private static readonly ColliderPool s_autoStackPool = new("ItemDrop.AutoStackItems");

    private static void Report(MethodBase original, string what, int n, int expected = 0)
    {
        // Site text such as "ItemDrop.AutoStackItems: OverlapSphere -> OverlapAutoStack"; a null
        // original shows as "?".
        string site =
            $"{(original != null ? $"{original.DeclaringType?.Name}.{original.Name}" : "?")}: {what}";
        if (s_reported.TryGetValue(site, out int last) && last == n)
        {
            return; // already logged with this count.
        }

        s_reported[site] = n;
        // Zero always warns, whatever the expected count; a nonzero count is checked against
        // expected only when one is given.
        if (n == 0)
        {
            EnginePlugin.Log.LogWarning($"AllocFixes: {site}: not found (changed by another mod?), " +
                                        "left as it is.");
        }
        else if (expected > 0 && n != expected)
        {
            EnginePlugin.Log.LogWarning($"AllocFixes: {site}: {n} calls where the game has {expected} " +
                                        "(added by another mod or an update?); each pooled array may " +
                                        "serve one call site, so left as it is.");
        }
        else
        {
            EnginePlugin.Log.LogInfo($"AllocFixes: {site} x{n}");
        }
    }

    /// <summary>
    /// Each Transpile call patches one game method on its own, so a method that cannot be found or
    /// patched does not stop the others.
    /// </summary>
    private static void Install(Harmony harmony)
    {
        // Cooking stations and mine rocks rebuild their ZDO keys on every call.
        Transpile(harmony, typeof(CookingStation), nameof(CookingStation.GetSlot), nameof(CookingStationKeys));
        Transpile(harmony, typeof(CookingStation), nameof(CookingStation.SetSlot), nameof(CookingStationKeys));
        Transpile(harmony, typeof(CookingStation), nameof(CookingStation.IsEmpty), nameof(CookingStationKeys));
        Transpile(harmony, typeof(CookingStation), nameof(CookingStation.GetFreeSlot), nameof(CookingStationKeys));
        Transpile(harmony, typeof(MineRock), nameof(MineRock.UpdateVisability), nameof(MineRockKeys));

        // Monster AI's item search and item auto-stacking.
        Transpile(harmony, typeof(MonsterAI), nameof(MonsterAI.FindClosestConsumableItem), nameof(ConsumableOverlap));
        Transpile(harmony, typeof(ItemDrop), nameof(ItemDrop.AutoStackItems), nameof(AutoStackOverlap));

        // Projectiles raycast for collisions every physics step.
        Transpile(harmony, typeof(Projectile), nameof(Projectile.FixedUpdate), nameof(ProjectileRays));

        // Spawn systems rebuild an identical hash for every spawner every second
        // (salt + prefab.name + index).
        Transpile(harmony, typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawnList), nameof(SpawnTimerKeys));
        Transpile(harmony, typeof(SpawnSystem), nameof(SpawnSystem.UpdateSpawning), nameof(SpawnSalts));

        // The method is named by a string, with no compile-time check; if it is missing, Transpile
        // logs it and skips it.
        Transpile(harmony, typeof(Heightmap), "RebuildCollisionMesh", nameof(CollisionIndices));

        // Ballistas read (and through Unity allocate) every ammo type's prefab name every physics step.
        Transpile(harmony, typeof(Turret), nameof(Turret.UpdateVisualBolt), nameof(TurretAmmoNames));
        // The delegates are bound during static initialisation; a null one makes the matching
        // projectile replacement keep calling the game's cast, and this warning reports it.
        if (s_raycastInto == null || s_sphereCastInto == null)
        {
            EnginePlugin.Log.LogWarning("AllocProjectile: Unity's PhysicsScene internals not found; " +
                                        "projectile rays stay as in the game.");
        }

        // While AllocSpawnSystem is off the cache is neither read nor written, so turning it back
        // on starts from an empty cache rather than from entries made before.
        s_spawn.Switched += on =>
        {
            if (on)
            {
                s_spawnHashes.Clear();
            }
        };
        // Same as above for AllocTurret: the name cache is emptied when the switch comes back on.
        s_turret.Switched += on =>
        {
            if (on)
            {
                s_prefabNames.Clear();
            }
        };
    }

    /// <summary>
    /// Failures are logged and swallowed, so one bad patch leaves the module's other patches in
    /// place.
    /// </summary>
    private static void Transpile(Harmony harmony, Type type, string method, string transpiler)
    {
        string site = $"{type.Name}.{method}";
        try
        {
            MethodInfo original = AccessTools.DeclaredMethod(type, method);
            if (original == null)
            {
                EnginePlugin.Log.LogWarning($"AllocFixes: {site} not found, left as it is.");
                return;
            }

            // Priority.Last orders this transpiler after others on the same method, so it sees and
            // matches the IL as those left it.
            harmony.Patch(original,
                transpiler: new HarmonyMethod(Ours(transpiler)) { priority = Priority.Last });
        }
        catch (Exception e)
        {
            EnginePlugin.Log.LogError($"AllocFixes: {site} not patched: {e}");
        }
    }

    /// <summary>
    /// Finds a transpiler or replacement declared in this class by its name.
    /// </summary>
    private static MethodInfo Ours(string name) =>
        AccessTools.DeclaredMethod(typeof(AllocFixesModule), name);

    // A load of a local or an argument by value.
    internal static bool IsValueLoad(CodeInstruction ci) => ci.opcode == OpCodes.Ldloc_0 ||
                                                           ci.opcode == OpCodes.Ldloc_1 ||
                                                           ci.opcode == OpCodes.Ldloc_2 ||
                                                           ci.opcode == OpCodes.Ldloc_3 ||
                                                           ci.opcode == OpCodes.Ldloc_S ||
                                                           ci.opcode == OpCodes.Ldloc ||
                                                           ci.opcode == OpCodes.Ldarg_0 ||
                                                           ci.opcode == OpCodes.Ldarg_1 ||
                                                           ci.opcode == OpCodes.Ldarg_2 ||
                                                           ci.opcode == OpCodes.Ldarg_3 ||
                                                           ci.opcode == OpCodes.Ldarg_S ||
                                                           ci.opcode == OpCodes.Ldarg;

    /// <summary>
    /// The compiler calls int.ToString on a local or an argument through its address, so one of
    /// these opcodes stands before the ToString call in the key patterns.
    /// </summary>
    private static bool IsAddressLoad(CodeInstruction ci) => ci.opcode == OpCodes.Ldarga_S ||
                                                             ci.opcode == OpCodes.Ldarga ||
                                                             ci.opcode == OpCodes.Ldloca_S ||
                                                             ci.opcode == OpCodes.Ldloca;

    /// <summary>
    /// An instruction with labels is a branch target, and requiring none keeps jumps from entering
    /// a matched sequence partway; if the field cannot be reflected, every instruction counts as
    /// unlabeled.
    /// </summary>
    internal static bool Unlabeled(CodeInstruction ci) =>
        (s_labels?.GetValue(ci) as System.Collections.ICollection)?.Count is null or 0;

    // The first index at or after start where the instructions match the pattern one for one, or -1.
    internal static int Find(List<CodeInstruction> code, int start,
        params Func<CodeInstruction, bool>[] pattern)
    {
        // Tries each start position whose window fits in the list; a negative start is treated as
        // 0.
        for (int i = Math.Max(0, start); i + pattern.Length <= code.Count; i++)
        {
            int j = 0;
            // Advances j while each predicate accepts the instruction at i + j; stopping short
            // means this window fails.
            for (; j < pattern.Length && pattern[j](code[i + j]); j++)
            {
            }

            if (j == pattern.Length)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Changes only the opcode and the operand, so the instruction keeps its labels and exception
    /// blocks, and branches that point at it still land on it.
    /// </summary>
    internal static void Set(CodeInstruction ci, OpCode opcode, object operand)
    {
        ci.opcode = opcode;
        ci.operand = operand;
    }

    /// <summary>
    /// Logs only the first 50 mismatches since load, while the counter keeps the full total.
    /// </summary>
    private static void Mismatch(string site, string detail)
    {
        VerifyMismatches++;
        if (VerifyMismatches <= 50)
        {
            EnginePlugin.Log.LogWarning($"AllocVerify: {site} differs from the game's own call: {detail}");
        }
    }

    private static void Drift(string site, string detail)
    {
        VerifyDrift++;
        if (VerifyDrift <= 50)
        {
            EnginePlugin.Log.LogWarning(
                $"AllocVerify: {site} hits the same colliders in the same order, but values differ: {detail}");
        }
    }

    /// <summary>
    /// Logged at info level with a lower cap than Mismatch and Drift, for differences that
    /// HitPool.Verify rates as rounding-level.
    /// </summary>
    private static void Noise(string site, string detail)
    {
        VerifyNoise++;
        if (VerifyNoise <= 20)
        {
            EnginePlugin.Log.LogInfo($"AllocVerify: {site} differs only where the game cannot notice: {detail}");
        }
    }

    /// <summary>
    /// Redirects a call from one method to another; the target must be a static method with the
    /// same parameters and return type, so the stack needs no other change.
    /// </summary>
    private static IEnumerable<CodeInstruction> SwapCall(IEnumerable<CodeInstruction> code,
        MethodBase original, MethodInfo from, MethodInfo to)
    {
        var list = new List<CodeInstruction>(code);

        // The call is replaced only where the game's method makes it exactly once, since each pooled
        // array serves one call site; with any other count the method is left as it is.
        int hits = 0;
        // A null from matches nothing, so hits stays 0 and Report warns.
        if (from != null)
        {
            foreach (CodeInstruction ci in list)
            {
                if (ci.Calls(from))
                {
                    hits++;
                }
            }
        }

        if (hits == 1)
        {
            foreach (CodeInstruction ci in list)
            {
                if (ci.Calls(from))
                {
                    // Call rather than Callvirt, since the replacement is static.
                    ci.opcode = OpCodes.Call;
                    ci.operand = to;
                }
            }
        }

        // The expected count is 1: zero warns as not found, two or more warn and are left alone,
        // and one is logged as info.
        Report(original, $"{from?.Name} -> {to.Name}", hits, 1);
        return list;
    }

    private static IEnumerable<CodeInstruction> ConsumableOverlap(IEnumerable<CodeInstruction> code,
        MethodBase original) => SwapCall(code, original, s_overlap3, Ours(nameof(OverlapConsumable)));

    private static IEnumerable<CodeInstruction> AutoStackOverlap(IEnumerable<CodeInstruction> code,
        MethodBase original) => SwapCall(code, original, s_overlap3, Ours(nameof(OverlapAutoStack)));

    /// <summary>
    /// QueryTriggerInteraction.UseGlobal is what the three-argument Physics.OverlapSphere uses, so
    /// the pool queries with the same trigger setting.
    /// </summary>
    private static UnityEngine.Collider[] OverlapConsumable(Vector3 position, float radius, int layerMask) =>
        s_consumablePool.OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

    private static UnityEngine.Collider[] OverlapAutoStack(Vector3 position, float radius, int layerMask) =>
        s_autoStackPool.OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

    /// <summary>
    /// Two passes over the same IL, each reported on its own: RaycastAll first, then SphereCastAll,
    /// each swapped only if the method calls it exactly once.
    /// </summary>
    private static IEnumerable<CodeInstruction> ProjectileRays(IEnumerable<CodeInstruction> code,
        MethodBase original) =>
        SwapCall(SwapCall(code, original, s_raycastAll, Ours(nameof(ProjectileRaycastAll))), original,
            s_sphereCastAll, Ours(nameof(ProjectileSphereCastAll)));

    // The projectile reads the returned hits right away and keeps neither the array nor the hits.
    private static RaycastHit[] ProjectileRaycastAll(Vector3 origin, Vector3 direction, float maxDistance,
        int layerMask)
    {
        // The game's call is used when the switch is off or the internal raycast could not be
        // bound.
        if (!s_projectiles.On || s_raycastInto == null)
        {
            return Physics.RaycastAll(origin, direction, maxDistance, layerMask);
        }

        // Unity's non-allocating cast is given a normalised direction.
        float magnitude = direction.magnitude;
        // A direction with no length cannot be normalised, so the result is empty without a cast.
        if (magnitude <= float.Epsilon)
        {
            return [];
        }

        // Divides by the magnitude computed above: a direction of (0, 0, 4) becomes (0, 0, 1).
        var ray = new Ray(origin, direction / magnitude);
        // Casts against the default physics scene into the pool's shared buffer.
        int hits = s_raycastInto(Physics.defaultPhysicsScene, ray, s_rayPool.Buffer, maxDistance, layerMask,
            QueryTriggerInteraction.UseGlobal);
        // If the game's call then returns 64 hits against 64 slots, Grow doubles the buffer to
        // 128.
        if (hits >= s_rayPool.Buffer.Length)
        {
            // A full buffer may have missed hits: this call takes the game's own answer and the buffer
            // grows for the next one.
            RaycastHit[] refetch = Physics.RaycastAll(origin, direction, maxDistance, layerMask);
            s_rayPool.Grow(refetch.Length);
            return refetch;
        }

        // Copied out to an exact-size array, so the caller sees just this cast's hits and no
        // leftover slots.
        RaycastHit[] ours = s_rayPool.Take(hits);
        // Under AllocVerify the game's own cast runs as well, and HitPool.Verify picks the answer.
        return s_verify.On
            ? s_rayPool.Verify(ours, Physics.RaycastAll(origin, direction, maxDistance, layerMask))
            : ours;
    }

    private static RaycastHit[] ProjectileSphereCastAll(Vector3 origin, float radius, Vector3 direction,
        float maxDistance, int layerMask)
    {
        // Needs both switches and the bound sphere cast; otherwise the game's own call is used.
        if (!s_projectiles.On || !s_projectileSpheres.On || s_sphereCastInto == null)
        {
            return Physics.SphereCastAll(origin, radius, direction, maxDistance, layerMask);
        }

        float magnitude = direction.magnitude;
        if (magnitude <= float.Epsilon)
        {
            return [];
        }

        // Same flow as ProjectileRaycastAll, with the sphere cast and its own pool and buffer.
        int hits = s_sphereCastInto(Physics.defaultPhysicsScene, origin, radius, direction / magnitude,
            s_spherePool.Buffer, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        if (hits >= s_spherePool.Buffer.Length)
        {
            RaycastHit[] refetch = Physics.SphereCastAll(origin, radius, direction, maxDistance, layerMask);
            s_spherePool.Grow(refetch.Length);
            return refetch;
        }

        RaycastHit[] ours = s_spherePool.Take(hits);
        return s_verify.On
            ? s_spherePool.Verify(ours,
                Physics.SphereCastAll(origin, radius, direction, maxDistance, layerMask))
            : ours;
    }

    // A reusable buffer for the casts to fill, and exact-size copies of it handed out to the caller.
    private sealed class HitPool
    {
        // Each count below Kept keeps one exactly sized array of its own; a larger result is allocated.
        private const int Kept = 64;
        private const int MaxBuffer = 1024;
        /// <summary>
        /// The relative rounding band used by Off.
        /// </summary>
        private const float Tolerance = 1e-6f;

        private static readonly Comparison<RaycastHit> s_byDistance = (x, y) => x.distance.CompareTo(y.distance);

        private readonly string _site;
        /// <summary>
        /// Written directly by the native casts; its length is the capacity passed to them, and
        /// only Grow changes it.
        /// </summary>
        internal RaycastHit[] Buffer = new RaycastHit[Kept];
        private readonly RaycastHit[][] _exact = new RaycastHit[Kept][];

        internal HitPool(string site)
        {
            _site = site;
        }

        /// <summary>
        /// The buffer is left as it is after copying; the next cast overwrites the slots it
        /// reports.
        /// </summary>
        internal RaycastHit[] Take(int hits)
        {
            if (hits == 0)
            {
                return [];
            }

            // Counts 1 to 63 reuse the array for that count, so a caller must be done with a
            // result before the next cast through the same pool returns the same count.
            RaycastHit[] taken = hits < Kept ? _exact[hits] ?? (_exact[hits] = new RaycastHit[hits])
                : new RaycastHit[hits];
            Array.Copy(Buffer, taken, hits);
            return taken;
        }

        /// <summary>
        /// Only grows: Grow(200) on 64 slots doubles to 128 and then to 256, while a count that
        /// already fits leaves the buffer as it is.
        /// </summary>
        internal void Grow(int count)
        {
            int size = Buffer.Length;
            while (size <= count && size < MaxBuffer)
            {
                size <<= 1;
            }

            if (size > Buffer.Length)
            {
                Buffer = new RaycastHit[Math.Min(size, MaxBuffer)];
            }
        }

        /// <summary>
        /// Returns our array only when every hit matches field for field, in order; in every other
        /// case the game's answer is returned and the difference is sorted into mismatch, drift or
        /// noise for the log.
        /// </summary>
        internal RaycastHit[] Verify(RaycastHit[] ours, RaycastHit[] game)
        {
            VerifyChecks++;

            // Float fields are compared exactly here; the tolerance applies only after this test
            // fails.
            bool identical = ours.Length == game.Length;
            for (int i = 0; identical && i < ours.Length; i++)
            {
                RaycastHit our = ours[i];
                RaycastHit theirs = game[i];
                identical = our.colliderInstanceID == theirs.colliderInstanceID &&
                            our.distance.Equals(theirs.distance) &&
                            our.point.Equals(theirs.point) &&
                            our.normal.Equals(theirs.normal) &&
                            our.triangleIndex == theirs.triangleIndex;
            }

            if (identical)
            {
                return ours;
            }

            // Compares collider IDs as multisets; a different count or different colliders is a
            // plain mismatch.
            if (!SameColliders(ours, game))
            {
                Mismatch(_site, $"{ours.Length} vs {game.Length} hits, not the same colliders");
                return game;
            }

            // Both answers sorted by distance, then compared hit by hit.
            RaycastHit[] byDistanceA = (RaycastHit[])ours.Clone();
            RaycastHit[] byDistanceB = (RaycastHit[])game.Clone();
            Array.Sort(byDistanceA, s_byDistance);
            Array.Sort(byDistanceB, s_byDistance);
            // Becomes the largest difference over every hit's distance, point and normal, measured
            // in rounding bands.
            float scale = 0f;
            for (int i = 0; i < byDistanceA.Length; i++)
            {
                RaycastHit a = byDistanceA[i];
                RaycastHit b = byDistanceB[i];
                if (a.colliderInstanceID != b.colliderInstanceID)
                {
                    Mismatch(_site, $"the same {ours.Length} colliders, another order after the " +
                                    $"game's distance sort (hit {i})");
                    return game;
                }

                if ((a.distance == 0f) != (b.distance == 0f))
                {
                    // A distance of exactly zero means the cast started inside the collider.
                    Mismatch(_site, $"hit {i} starts inside the collider in one answer only " +
                                    $"(distance {a.distance} vs {b.distance})");
                    return game;
                }

                scale = Math.Max(scale, Off(a.distance, b.distance));
                scale = Math.Max(scale, Math.Max(
                    Off(a.point.x, b.point.x),
                    Math.Max(Off(a.point.y, b.point.y), Off(a.point.z, b.point.z))));
                scale = Math.Max(scale, Math.Max(
                    Off(a.normal.x, b.normal.x),
                    Math.Max(Off(a.normal.y, b.normal.y), Off(a.normal.z, b.normal.z))));
            }

            // Any value off by more than one band counts as drift, otherwise as noise; in both
            // cases the projectile gets the game's answer.
            if (scale > 1f)
            {
                Drift(_site, $"{ours.Length} hits, values off by up to {scale:0.#}x the rounding band");
            }
            else
            {
                Noise(_site, $"{ours.Length} hits: native order or rounding-level values only");
            }

            return game;
        }

        // The difference between two values in units of the rounding band at their own scale.
        private static float Off(float a, float b)
        {
            // The band scales with the larger magnitude but never drops below 1e-6: for 100 and
            // 100.0002 the band is 1e-4 and the difference 2e-4, giving 2, which counts as drift.
            float band = Tolerance * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
            return Math.Abs(a - b) / band;
        }

        /// <summary>
        /// Sorted copies of the collider IDs, so order is ignored but each ID must occur equally
        /// often in both.
        /// </summary>
        private static bool SameColliders(RaycastHit[] a, RaycastHit[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }

            var ids = new int[a.Length];
            var other = new int[b.Length];
            for (int i = 0; i < a.Length; i++)
            {
                ids[i] = a[i].colliderInstanceID;
                other[i] = b[i].colliderInstanceID;
            }

            Array.Sort(ids);
            Array.Sort(other);
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] != other[i])
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// One pool per cast kind, as each kind's call is swapped at a single site in
    /// Projectile.FixedUpdate.
    /// </summary>
    private static readonly HitPool s_rayPool = new("Projectile.FixedUpdate RaycastAll");
    private static readonly HitPool s_spherePool = new("Projectile.FixedUpdate SphereCastAll");

    // Bound by name through reflection, so a PhysicsScene method that a build lacks or renamed just leaves
    // these null and the projectiles keep the game's own casts.
    private delegate int RaycastIntoFn(PhysicsScene scene, Ray ray, RaycastHit[] hits, float maxDistance,
        int mask, QueryTriggerInteraction triggers);
    private delegate int SphereCastIntoFn(PhysicsScene scene, Vector3 origin, float radius, Vector3 direction,
        RaycastHit[] hits, float maxDistance, int mask, QueryTriggerInteraction triggers);

    private static readonly RaycastIntoFn s_raycastInto =
        Bind<RaycastIntoFn>(typeof(PhysicsScene), "Internal_RaycastNonAlloc");
    private static readonly SphereCastIntoFn s_sphereCastInto =
        Bind<SphereCastIntoFn>(typeof(PhysicsScene), "Internal_SphereCastNonAlloc");

    // Null when the method is missing or does not bind.
    private static T Bind<T>(Type type, string name) where T : Delegate
    {
        MethodInfo method;
        try
        {
            method = AccessTools.DeclaredMethod(type, name);
            // throwOnBindFailure: false gives null instead of an exception on a signature
            // mismatch; the catch covers other failures during the lookup.
            return method == null ? null : (T)Delegate.CreateDelegate(typeof(T), method, throwOnBindFailure: false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    // salt + prefab.name + index.ToString() followed by GetStableHashCode becomes SpawnTimerKey(salt,
    // prefab, index).
    private static IEnumerable<CodeInstruction> SpawnTimerKeys(IEnumerable<CodeInstruction> code,
        MethodBase original)
    {
        // SpawnTimerKey takes (string, GameObject, int) and returns int, which matches what the
        // rewritten stack holds at the hash call.
        MethodInfo timerKey = Ours(nameof(SpawnTimerKey));
        var list = new List<CodeInstruction>(code);
        int replaced = 0;
        int at = 0;
        while ((at = Find(list, at,
                   ci => ci.LoadsField(s_spawnPrefab),
                   ci => ci.Calls(s_getName) && Unlabeled(ci),
                   ci => IsAddressLoad(ci) && Unlabeled(ci),
                   ci => ci.Calls(s_intToString) && Unlabeled(ci),
                   ci => ci.Calls(s_concat3) && Unlabeled(ci),
                   ci => ci.Calls(s_stableHash) && Unlabeled(ci))) >= 0)
        {
            // Stack after the rewrite: the salt is already loaded, ldfld pushes the prefab,
            // get_name becomes nop so the prefab itself stays, the index address stays, ToString
            // becomes ldind.i4, Concat becomes nop, and the hash call becomes SpawnTimerKey(salt,
            // prefab, index).
            Set(list[at + 1], OpCodes.Nop, null);
            Set(list[at + 3], OpCodes.Ldind_I4, null);
            Set(list[at + 4], OpCodes.Nop, null);
            Set(list[at + 5], OpCodes.Call, timerKey);
            replaced++;
            at += 6;
        }

        Report(original, "spawn timer key hashes", replaced);
        return list;
    }

    // string.Format(format, (object)i) becomes SpawnSalt(format, i).
    private static IEnumerable<CodeInstruction> SpawnSalts(IEnumerable<CodeInstruction> code,
        MethodBase original)
    {
        MethodInfo spawnSalt = Ours(nameof(SpawnSalt));
        var list = new List<CodeInstruction>(code);
        int replaced = 0;
        int at = 0;
        // Pattern: a format literal, an int loaded by value, its box to object and
        // string.Format(string, object); the last three must carry no labels.
        while ((at = Find(list, at,
                   ci => ci.opcode == OpCodes.Ldstr,
                   ci => IsValueLoad(ci) && Unlabeled(ci),
                   ci => ci.opcode == OpCodes.Box && ci.operand is Type t && t == typeof(int) && Unlabeled(ci),
                   ci => ci.Calls(s_format1) && Unlabeled(ci))) >= 0)
        {
            // With the box gone the raw int stays on the stack, and SpawnSalt takes it as its
            // second parameter.
            Set(list[at + 2], OpCodes.Nop, null);
            Set(list[at + 3], OpCodes.Call, spawnSalt);
            replaced++;
            at += 4;
        }

        Report(original, "spawn salts", replaced);
        return list;
    }

    private static int SpawnTimerKey(string salt, GameObject prefab, int index)
    {
        // Destroyed Unity objects test false with !prefab, so they take the uncached path together
        // with null.
        if (!s_spawn.On || prefab is null || !prefab)
        {
            return (salt + prefab.name + index).GetStableHashCode();
        }

        // The key holds the prefab by reference and the salt by value, so finding a cached hash
        // needs no read of prefab.name.
        var key = new SpawnKey(salt, prefab, index);
        if (!s_spawnHashes.TryGetValue(key, out int hash))
        {
            hash = (salt + prefab.name + index).GetStableHashCode();
            // At 4096 entries the whole cache is dropped before adding, which bounds its size; the
            // entries are rebuilt as spawners ask again.
            if (s_spawnHashes.Count >= 4096)
            {
                s_spawnHashes.Clear();
            }

            s_spawnHashes.Add(key, hash);
        }
        else if (s_verify.On)
        {
            // Verification runs only on cache hits, since a miss has just computed the game's own
            // hash; a differing hash replaces the cached one.
            VerifyChecks++;
            int theirs = (salt + prefab.name + index).GetStableHashCode();
            if (theirs != hash)
            {
                Mismatch("SpawnSystem timer key", $"{prefab.name} #{index}");
                s_spawnHashes[key] = theirs;
                return theirs;
            }
        }

        return hash;
    }

    private static string SpawnSalt(string format, int i)
    {
        // Indices of 16 and up, negative ones through the unsigned cast, and a null format all go
        // to string.Format on every call.
        if (!s_spawn.On || format == null || (uint)i >= s_salts.Length)
        {
            return string.Format(format, i);
        }

        // Compared by reference first and then by value: a new format string with the same text
        // keeps the cached salts, and a different text clears them all.
        if (!ReferenceEquals(format, s_saltFormat))
        {
            if (format != s_saltFormat)
            {
                Array.Clear(s_salts, 0, s_salts.Length);
            }

            s_saltFormat = format;
        }

        // Example: the first SpawnSalt(f, 3) formats and stores slot 3, and later calls with f and
        // 3 return that same string.
        string salt = s_salts[i] ?? (s_salts[i] = string.Format(format, i));
        if (s_verify.On)
        {
            VerifyChecks++;
            string theirs = string.Format(format, i);
            if (theirs != salt)
            {
                Mismatch("SpawnSystem salt", $"'{salt}' vs '{theirs}'");
                return theirs;
            }
        }

        return salt;
    }

    // mesh.SetIndices(list.ToArray(), topology, submesh) becomes SetCollisionIndices(mesh, list, topology,
    // submesh).
    private static IEnumerable<CodeInstruction> CollisionIndices(IEnumerable<CodeInstruction> code,
        MethodBase original)
    {
        // SetCollisionIndices takes the mesh as its first parameter, so the receiver of the
        // instance call, already on the stack, becomes that argument.
        MethodInfo setIndices = Ours(nameof(SetCollisionIndices));
        var list = new List<CodeInstruction>(code);
        int replaced = 0;
        int at = 0;
        // Pattern: List<int>.ToArray, two constant loads for the topology and the submesh, and
        // Mesh.SetIndices(int[], MeshTopology, int).
        while ((at = Find(list, at,
                   ci => ci.Calls(s_listToArray),
                   ci => ci.LoadsConstant() && Unlabeled(ci),
                   ci => ci.LoadsConstant() && Unlabeled(ci),
                   ci => ci.Calls(s_setIndices) && Unlabeled(ci))) >= 0)
        {
            // With ToArray gone, the list itself stays on the stack where the array was.
            Set(list[at], OpCodes.Nop, null);
            Set(list[at + 3], OpCodes.Call, setIndices);
            replaced++;
            at += 4;
        }

        Report(original, "index uploads from the list", replaced);
        return list;
    }

    private static void SetCollisionIndices(Mesh mesh, List<int> indices, MeshTopology topology, int submesh)
    {
        if (!s_heightmap.On)
        {
            mesh.SetIndices(indices.ToArray(), topology, submesh);
            return;
        }

        // The List<int> overload of Mesh.SetIndices, called with bounds recalculation on and base
        // vertex 0, reads the list without an int[] copy.
        mesh.SetIndices(indices, topology, submesh, true, 0);
    }

    // ammoType.m_ammo.name becomes AmmoPrefabName(ammoType.m_ammo).
    private static IEnumerable<CodeInstruction> TurretAmmoNames(IEnumerable<CodeInstruction> code,
        MethodBase original)
    {
        MethodInfo ammoName = Ours(nameof(AmmoPrefabName));
        var list = new List<CodeInstruction>(code);
        int replaced = 0;
        int at = 0;
        while ((at = Find(list, at,
                   ci => ci.LoadsField(s_ammoField),
                   ci => ci.Calls(s_getName) && Unlabeled(ci))) >= 0)
        {
            // The prefab stays on the stack, and AmmoPrefabName(Object) replaces the name getter
            // and returns the same string type.
            Set(list[at + 1], OpCodes.Call, ammoName);
            replaced++;
            at += 2;
        }

        Report(original, "cached ammo names", replaced);
        return list;
    }

    private static string AmmoPrefabName(Object prefab)
    {
        // Null and destroyed objects take the game's own path.
        if (!s_turret.On || prefab is null || !prefab)
        {
            return prefab.name;
        }

        // Names are cached per object reference, so each prefab's name is read from Unity once.
        if (!s_prefabNames.TryGetValue(prefab, out string name))
        {
            name = prefab.name;
            // The same 4096 cap as the spawn cache: the whole map is dropped before adding.
            if (s_prefabNames.Count >= 4096)
            {
                s_prefabNames.Clear();
            }

            s_prefabNames.Add(prefab, name);
        }
        else if (s_verify.On)
        {
            // Only on cache hits: a changed name replaces the cached one and is returned.
            VerifyChecks++;
            string theirs = prefab.name;
            if (theirs != name)
            {
                Mismatch("Turret ammo name", $"'{name}' vs '{theirs}'");
                s_prefabNames[prefab] = theirs;
                return theirs;
            }
        }

        return name;
    }

    /// <summary>
    /// Identity comparison and identity hash, bypassing the equality that UnityEngine.Object
    /// defines for itself.
    /// </summary>
    private sealed class ByReference : IEqualityComparer<Object>
    {
        internal static readonly ByReference Instance = new();

        public bool Equals(Object x, Object y) => ReferenceEquals(x, y);

        public int GetHashCode(Object obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Key for s_spawnHashes: the prefab by reference, the index, and the salt by string value.
    /// </summary>
    private readonly struct SpawnKey(string salt, GameObject prefab, int index) : IEquatable<SpawnKey>
    {
        private readonly string _salt = salt;
        private readonly GameObject _prefab = prefab;
        private readonly int _index = index;

        public bool Equals(SpawnKey other) => ReferenceEquals(_prefab, other._prefab) &&
                                              _index == other._index &&
                                              string.Equals(_salt, other._salt);

        public override bool Equals(object obj) => obj is SpawnKey other && Equals(other);

        /// <summary>
        /// Mixes the prefab's identity hash, the index and the salt's string hash with the
        /// multiplier 397; a null salt contributes 0.
        /// </summary>
        public override int GetHashCode() =>
            (RuntimeHelpers.GetHashCode(_prefab) * 397 ^ _index) * 397 ^ (_salt?.GetHashCode() ?? 0);
    }

    // The hash of salt + prefab.name + index per spawner; cleared when it reaches 4096 entries and when
    // AllocSpawnSystem is switched on.
    private static readonly Dictionary<SpawnKey, int> s_spawnHashes = [];

    // The salts for the first indices, formatted once per format string.
    private static readonly string[] s_salts = new string[16];
    /// <summary>
    /// The format the strings cached in s_salts were built from; null until the first cached call.
    /// </summary>
    private static string s_saltFormat;

    /// <summary>
    /// Keyed by reference through ByReference; cleared at 4096 entries and when AllocTurret is
    /// switched on.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Object, string> s_prefabNames =
        new(ByReference.Instance);
}

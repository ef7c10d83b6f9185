/*
 * Install runs the transpiler RemoveCalls over OnDisable in each listed type and over
 * LightFlicker.ApplySettings. RemoveCalls turns each call to Remove on a List<IMonoUpdater> or
 * List<IUpdateAI> into a static call to Remove<T>. The list and the item are already on the stack
 * in the order Remove<T> takes them, so only the call's target changes. Remove<T> finds the item
 * by reference, reading the list's backing array through Store<T>.Items when that field exists and
 * through the indexer otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan.Engine
{
    // The OnDisable methods of the listed types (and LightFlicker.ApplySettings)
    // take their component out of the MonoUpdaters lists with List.Remove,
    // which compares every element before it with Unity's Object.Equals.
    // That call is swapped for a search by reference; anything that is not
    // a Unity object still takes the list's own Remove.
    [EngineModule]
    internal static class MonoUpdatersModule
    {
        private static readonly Feature s_feature = Features.Register("UpdaterFastRemove", true,
            "A component leaving the MonoUpdaters lists is found by reference instead of by Unity's Object.Equals on every element before it.");

        /// <summary>
        /// A type that declares no OnDisable of its own yields null at lookup and is logged and
        /// skipped.
        /// </summary>
        private static readonly Type[] s_types =
        {
            typeof(Aoe), typeof(BaseAI), typeof(Character), typeof(CharacterAnimEvent), typeof(CraftingStation),
            typeof(EffectArea), typeof(Fish), typeof(Floating), typeof(FootStep), typeof(Heightmap),
            typeof(InstanceRenderer), typeof(LightFlicker), typeof(LineAttach), typeof(MeleeWeaponTrail),
            typeof(RandomFlyingBird), typeof(Ship), typeof(ShipEffects), typeof(Smoke), typeof(SmokeSpawner),
            typeof(Tail), typeof(VisEquipment), typeof(WaterTrigger), typeof(ZSFX), typeof(ZSyncAnimation),
            typeof(ZSyncTransform),
        };

        /// <summary>
        /// An open generic method, closed over each list's element type where the call is replaced.
        /// </summary>
        private static readonly MethodInfo s_remove = AccessTools.DeclaredMethod(typeof(MonoUpdatersModule),
            nameof(Remove));

        private static void Install(HarmonyLib.Harmony harmony)
        {
            if (s_feature == null) return;

            var transpiler = new HarmonyMethod(typeof(MonoUpdatersModule), nameof(RemoveCalls)) { priority = Priority.Last };
            var targets = new List<MethodInfo>();
            foreach (Type t in s_types) targets.Add(AccessTools.DeclaredMethod(t, "OnDisable"));
            targets.Add(AccessTools.DeclaredMethod(typeof(LightFlicker), nameof(LightFlicker.ApplySettings)));
            foreach (MethodInfo m in targets)
            {
                if (m == null)
                {
                    EnginePlugin.Log.LogWarning("UpdaterFastRemove: a target method is missing (game update?), left as it is.");
                    continue;
                }
                // A failure on one target is logged and does not stop the remaining targets from
                // being patched.
                try { harmony.Patch(m, transpiler: transpiler); }
                catch (Exception e) { EnginePlugin.Log.LogError($"UpdaterFastRemove: {m.DeclaringType?.Name}.{m.Name} not patched: {e}"); }
            }
        }

        private static IEnumerable<CodeInstruction> RemoveCalls(IEnumerable<CodeInstruction> code, MethodBase original)
        {
            int swapped = 0;
            foreach (var i in code)
            {
                // Both call and callvirt forms match, and only the two element types are replaced;
                // other lists keep their own Remove.
                if ((i.opcode == OpCodes.Callvirt || i.opcode == OpCodes.Call) && i.operand is MethodInfo m
                    && m.Name == nameof(List<int>.Remove) && m.DeclaringType is { IsGenericType: true }
                    && m.DeclaringType.GetGenericTypeDefinition() == typeof(List<>)
                    && m.DeclaringType.GetGenericArguments()[0] is Type t
                    && (t == typeof(IMonoUpdater) || t == typeof(IUpdateAI)))
                {
                    // Both methods return bool, so the instructions after the call, such as a pop,
                    // stay valid.
                    i.opcode = OpCodes.Call;
                    i.operand = s_remove.MakeGenericMethod(t);
                    swapped++;
                }
                yield return i;
            }
            // Warns on zero as well as several matches; the instructions are yielded unchanged
            // either way.
            if (swapped != 1)
                EnginePlugin.Log.LogWarning($"UpdaterFastRemove: {original?.DeclaringType?.Name}.{original?.Name}: {swapped} list removals (expected 1; changed by another mod?).");
        }

        private static bool Remove<T>(List<T> list, T item) where T : class
        {
            // When the feature is off, or the item is not a Unity object, List.Remove keeps its
            // usual equality check.
            if (!s_feature.On || !(item is UnityEngine.Object)) return list.Remove(item);

            // Only the first count slots of the backing array hold elements, so the scan stops
            // there.
            int count = list.Count;
            AccessTools.FieldRef<List<T>, T[]> items = Store<T>.Items;
            if (items != null)
            {
                T[] a = items(list);
                // With T constrained to class, == compares references and bypasses Unity's
                // overloaded equality; an item at index 3 is found after four comparisons, then
                // RemoveAt(3) shifts the later elements down.
                for (int i = 0; i < count; i++)
                    if (a[i] == item) { list.RemoveAt(i); return true; }
                // Returns false when the item is absent, as List.Remove does.
                return false;
            }
            for (int i = 0; i < count; i++)
                if (list[i] == item) { list.RemoveAt(i); return true; }
            return false;
        }

        // The element store behind the indexer, when there is one: a field of
        // the generic List unless the runtime's List lacks it, in which case
        // the indexer is used instead.
        private static class Store<T>
        {
            private static AccessTools.FieldRef<List<T>, T[]> Find()
            {
                try
                {
                    FieldInfo f = typeof(List<T>).GetField("_items", BindingFlags.Instance | BindingFlags.NonPublic);
                    // The type check makes sure the field really is a T[] before access to it is
                    // built.
                    return f != null && f.FieldType == typeof(T[]) ? AccessTools.FieldRefAccess<List<T>, T[]>(f) : null;
                }
                catch { return null; }
            }

            /// <summary>
            /// Set once for each closed type T, so the reflection lookup runs once per element
            /// type.
            /// </summary>
            internal static readonly AccessTools.FieldRef<List<T>, T[]> Items = Find();
        }
    }
}

/*
 * Temporarily moves characters near the far side of a live portal link through that link's
 * transform. An AI update or a melee or area attack on the near side then finds them with ordinary
 * position and physics queries. Install patches every declared UpdateAI(float) and the two attack
 * methods with a prefix that calls Begin and a finalizer that calls End, so original positions
 * come back even when the patched method throws. Begin records each moved character and its link
 * in s_through. The CanSeeTarget, CanHearTarget and MoveTo prefixes read s_through to require
 * sight through the opening, to mute hearing when that option is off, and to steer movers to the
 * window. A depth counter lets only the outermost Begin/End pair act, and an optional per-link
 * listing caches nearby characters once per frame and fixed step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DorlaVan
{
    // Creatures beside a portal's far side are carried across for the
    // length of an AI update or an attack, so sight, hearing and melee
    // work through the window. Their real positions are restored at the
    // matching End.
    internal static class FarLife
    {
        /// <summary>
        /// Search radius for AI updates; attacks pass 12 instead.
        /// </summary>
        const float Reach = 60f;
        /// <summary>
        /// ListByLink gathers characters within Reach + ListMargin = 70 of the far center. That is
        /// a superset of what Begin keeps for either radius, since Begin filters each listed
        /// character again by its own reach.
        /// </summary>
        const float ListMargin = 10f;

        // Nested visits are possible; only the outermost pair acts.
        static int s_depth;

        // Positions and rotations are copied, so the restore is bit-exact.
        static readonly List<(Character c, Vector3 p, Quaternion r)> s_moved =
            new List<(Character, Vector3, Quaternion)>();
        /// <summary>
        /// Read the private m_character fields of BaseAI and Attack through delegates built once,
        /// not through a reflection lookup on each call.
        /// </summary>
        static readonly AccessTools.FieldRef<BaseAI, Character>
            s_aiCharacter = AccessTools.FieldRefAccess<BaseAI, Character>(
                "m_character");

        static readonly AccessTools.FieldRef<Attack, Humanoid>
            s_attacker =
                AccessTools.FieldRefAccess<Attack, Humanoid>(
                    "m_character");

        // Characters currently carried across, and the link that carried
        // them.
        static readonly Dictionary<Character, PortalLink> s_through =
            new Dictionary<Character, PortalLink>();

        // The live far-side characters per link, rebuilt once per frame and
        // fixed step.
        static readonly Dictionary<PortalLink, List<Character>> s_byLink =
            new Dictionary<PortalLink, List<Character>>();

        // Recycled per-link listings.
        static readonly List<List<Character>> s_listPool =
            new List<List<Character>>();

        /// <summary>
        /// Counts sight checks vetoed because the line missed the opening.
        /// </summary>
        internal static int LabMissedOpening;
        /// <summary>
        /// Frame count and fixed time of the last listing. The listing is rebuilt when either
        /// changes, so each fixed step within a frame gets its own.
        /// </summary>
        static int s_listFrame = -1;
        static float s_listFixed = -1f;

        internal static int LabListings;       // frames with a new listing built
        internal static long LabListed;        // listing entries built

        /// <summary>
        /// Resets the listing frame, so the next ListByLink call rebuilds even within the same
        /// frame and step.
        /// </summary>
        internal static void Moved()
        {
            s_listFrame = -1;
        }

        static void ListByLink(
            IReadOnlyList<PortalLink> live)
        {
            int frame = Time.frameCount;
            float fixedAt = Time.fixedTime;
            if (frame == s_listFrame && fixedAt == s_listFixed)
            {
                return;
            }
            s_listFrame = frame;
            s_listFixed = fixedAt;

            // Lists from the previous build go back to the pool empty before the new build takes
            // from it.
            foreach (KeyValuePair<PortalLink, List<Character>> kv in s_byLink)
            {
                kv.Value.Clear();
                s_listPool.Add(kv.Value);
            }
            s_byLink.Clear();

            List<Character> all = Character.GetAllCharacters();
            float reach = Reach + ListMargin;
            float reach2 = reach * reach;

            for (int i = 0; i < live.Count; i++)
            {
                PortalLink link = live[i];
                // Skips links without a partner, repeated entries of the same link, and links
                // Readiness.CanThrow rejects; Begin's fast path then ignores those links entirely.
                if (link == null || link.Partner == null
                    || s_byLink.ContainsKey(link)
                    || !Readiness.CanThrow(link))
                {
                    continue;
                }

                Vector3 from = link.Partner.Frame.Center;
                // Reuses the last pooled list if there is one, otherwise allocates a new one.
                List<Character> mine = s_listPool.Count > 0
                    ? s_listPool[s_listPool.Count - 1]
                    : new List<Character>();
                if (s_listPool.Count > 0)
                {
                    s_listPool.RemoveAt(s_listPool.Count - 1);
                }

                for (int c = 0; c < all.Count; c++)
                {
                    Character ch = all[c];
                    if (ch != null
                        && (ch.transform.position - from).sqrMagnitude <= reach2)
                    {
                        mine.Add(ch);
                    }
                }

                s_byLink[link] = mine;
                LabListed += mine.Count;
            }

            LabListings++;
        }

        internal static int LabMoved;
        internal static void Begin(
            Vector3 here,
            float reach,
            bool attack)
        {
            // Depth rises on every call, including the early returns below, so End must run once
            // for each Begin. Only the outermost call moves characters.
            if (s_depth++ > 0)
            {
                return;
            }

            PortalSystem sys = PortalSystem.Instance;
            // Attacks need the melee option; AI updates need creature sight or hearing.
            bool enabled = attack
                ? Plugin.MeleeThrough.Value
                : Plugin.CreatureSight.Value
                    || Plugin.CreatureHearing.Value;
            if (sys == null || !enabled)
            {
                return;
            }

            IReadOnlyList<PortalLink> live = sys.Active;
            if (live.Count == 0)
            {
                return;
            }

            // With Readiness3On, candidates come from the cached per-link listing. Otherwise the
            // full character list is fetched once, lazily, for the first qualifying link.
            bool fast = FarWorld.Readiness3On;
            if (fast)
            {
                ListByLink(live);
            }

            float reach2 = reach * reach;
            List<Character> all = null;

            for (int i = 0; i < live.Count; i++)
            {
                PortalLink link = live[i];
                if (link == null || link.Partner == null)
                {
                    continue;
                }

                // Only links whose near frame center is within reach of the caller, and whose far
                // side is not frozen, are used.
                if ((link.Frame.Center - here).sqrMagnitude > reach2
                    || FarFreeze.FrozenAt(link.Partner.Frame.Center))
                {
                    continue;
                }

                if (fast)
                {
                    if (!s_byLink.TryGetValue(link, out all))
                    {
                        continue; // no listing built for this exact link
                    }
                }
                else
                {
                    all = all ?? Character.GetAllCharacters();
                }

                Vector3 far = link.Partner.Frame.Center;
                // apply maps far-side points onto the near side. side records which side of the
                // near frame the caller stands on.
                Matrix4x4 apply = PortalMath.Pair(
                    link.Partner.Frame,
                    link.Frame);
                Quaternion turn = PortalMath.Rotation(apply);
                bool side = link.Frame.SignedDistance(here) > 0f;

                for (int c = 0; c < all.Count; c++)
                {
                    Character target = all[c];
                    // A character already carried by an earlier link in this pass is not moved
                    // twice, which also keeps s_moved to one entry per character.
                    if (target == null || s_through.ContainsKey(target))
                    {
                        continue;
                    }

                    Vector3 at = target.transform.position;
                    if ((at - far).sqrMagnitude > reach2)
                    {
                        continue;
                    }

                    // Nearer to the caller than to the far side: not a body
                    // beyond the window.
                    if ((at - here).sqrMagnitude < (at - far).sqrMagnitude)
                    {
                        continue;
                    }

                    Vector3 moved = apply.MultiplyPoint3x4(at);
                    // Carried only when the mapped position lands on the opposite side of the near
                    // frame from the caller; the comparison binds before the inequality, so the
                    // two sides are compared.
                    if (link.Frame.SignedDistance(moved) > 0f != side)
                    {
                        // The original position and rotation are saved before the write, so End
                        // can put them back.
                        s_moved.Add(
                            (target, at, target.transform.rotation));
                        s_through[target] = link;
                        target.transform.SetPositionAndRotation(
                            moved,
                            turn * target.transform.rotation);
                        LabMoved++;
                    }
                }
            }

            // The moves were plain transform writes: refresh the physics
            // scene once so queries see the moved bodies.
            if (s_moved.Count > 0)
            {
                Physics.SyncTransforms();
            }
        }

        internal static void End()
        {
            if (--s_depth > 0)
            {
                return;
            }

            // Clamped to zero, so an End without a matching Begin cannot leave the count negative
            // and upset later nesting.
            s_depth = 0;
            if (s_moved.Count == 0)
            {
                return;
            }

            // Restores in reverse order of moving and skips characters that Unity now reports as
            // null.
            for (int i = s_moved.Count - 1; i >= 0; i--)
            {
                if (s_moved[i].c != null)
                {
                    s_moved[i].c.transform.SetPositionAndRotation(
                        s_moved[i].p,
                        s_moved[i].r);
                }
            }
            s_moved.Clear();
            s_through.Clear();
            // Physics is synced again so later queries see the restored positions.
            Physics.SyncTransforms();
        }

        // A carried target is seen only along a line through the opening.
        internal static bool SeenThroughOpening(Vector3 eye, Character target)
        {
            // Targets that are not carried are left to the game's own check.
            if (!s_through.TryGetValue(target, out PortalLink link))
            {
                return true;
            }
            // A carried target cannot be seen at all while creature sight is off.
            if (!Plugin.CreatureSight.Value)
            {
                return false;
            }
            // Crouching targets are sighted at the body center, others at the eye.
            Vector3 head = target.IsCrouching()
                ? target.GetCenterPoint()
                : target.m_eye.position;
            // Seen only if the segment from the eye to that point crosses the near frame's
            // opening.
            if (link.Frame.Crosses(eye, head, out _, out _, 0f))
            {
                return true;
            }
            LabMissedOpening++;
            return false;
        }

        internal static bool MayCross(Character c)
        {
            // Wild creatures, neither tamed nor of the player faction, follow the wild crossing
            // option; tamed and player-faction characters follow the friendly.cross mechanic.
            if (!(c.IsTamed() || c.m_faction == Character.Faction.Players))
            {
                return Plugin.WildCrossing.Value;
            }
            return DorlaVan.Api.Mechanics.IsOn("friendly.cross");
        }

        // A creature moving toward a carried target walks to the window
        // instead, and through it only when it may cross.
        static bool MoveToBefore(BaseAI __instance, ref Vector3 point,
            bool run, ref bool __result)
        {
            // Nothing is carried, so MoveTo runs unchanged.
            if (s_through.Count == 0)
            {
                return true;
            }

            PortalLink link = null;
            // The first carried character within 4 units of the destination (16 is 4 squared)
            // marks the move as aimed through that character's link.
            foreach (KeyValuePair<Character, PortalLink> kv in s_through)
            {
                if (kv.Key != null
                    && (kv.Key.transform.position - point).sqrMagnitude < 16f)
                {
                    link = kv.Value;
                    break;
                }
            }
            if (link == null)
            {
                return true;
            }

            PortalFrame frame = link.Frame;
            Vector3 at = __instance.transform.position;
            float side = frame.SignedDistance(at) > 0f ? 1f : -1f;
            // Mover and destination are on the same side of the near frame, so no window lies in
            // between and nothing changes.
            if (frame.SignedDistance(point) * side > 0f)
            {
                return true;
            }

            // In frame-local space, a mover within 60% of the half width and within 2.5 units of
            // the plane counts as standing in the opening.
            Vector3 local = frame.WorldToLocal.MultiplyPoint3x4(at);
            Character self = s_aiCharacter(__instance);
            if (Mathf.Abs(local.x) < frame.HalfSize.x * 0.6f
                && Mathf.Abs(local.z) < 2.5f)
            {
                // A creature not allowed to cross stops there, and the original MoveTo is skipped
                // with result true.
                if (self == null || !MayCross(self))
                {
                    __instance.StopMoving();
                    __result = true;
                    return false;
                }
                // Otherwise it heads for a point 2 units past the center on the other side of the
                // plane, flattened to horizontal, and the original is skipped with result false.
                Vector3 through = frame.Center - frame.Forward * side * 2f - at;
                through.y = 0f;
                __instance.MoveTowards(through.normalized, run);
                __result = false;
                return false;
            }

            // Farther out, the destination becomes a point 1.5 units from the center, opposite the
            // step-through direction and at the mover's height, and the original MoveTo walks
            // there.
            Vector3 mouth = frame.Center + frame.Forward * side * 1.5f;
            mouth.y = at.y;
            point = mouth;
            return true;
        }

        // One UpdateAI hook per concrete AI type in the game assembly.
        internal static void Install(Harmony h)
        {
            // A Harmony finalizer runs even when the original throws, and returning __exception
            // passes it on unchanged.
            HarmonyMethod before =
                new HarmonyMethod(typeof(FarLife), nameof(UpdateAIBefore));
            HarmonyMethod after =
                new HarmonyMethod(typeof(FarLife), nameof(UpdateAIAfter));
            // Every type in the BaseAI assembly that derives from BaseAI and declares its own
            // non-abstract UpdateAI(float) is patched; with DeclaredOnly, types that only inherit
            // the method are skipped.
            foreach (Type type in typeof(BaseAI).Assembly.GetTypes())
            {
                if (!typeof(BaseAI).IsAssignableFrom(type))
                {
                    continue;
                }
                MethodInfo update = type.GetMethod(
                    "UpdateAI",
                    BindingFlags.DeclaredOnly | BindingFlags.Instance
                        | BindingFlags.NonPublic | BindingFlags.Public,
                    null,
                    new[] { typeof(float) },
                    null);
                if (update != null && !update.IsAbstract)
                {
                    h.Patch(update, prefix: before, finalizer: after);
                }
            }

            h.Patch(
                AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
                prefix: new HarmonyMethod(typeof(FarLife), nameof(AttackBefore)),
                finalizer: new HarmonyMethod(typeof(FarLife), nameof(AttackAfter)));
            h.Patch(
                AccessTools.Method(typeof(Attack), "DoAreaAttack"),
                prefix: new HarmonyMethod(typeof(FarLife), nameof(AttackBefore)),
                finalizer: new HarmonyMethod(typeof(FarLife), nameof(AttackAfter)));
            h.Patch(
                AccessTools.Method(typeof(BaseAI), "CanSeeTarget", new[]
                {
                    typeof(Transform), typeof(Vector3), typeof(float),
                    typeof(float), typeof(bool), typeof(bool),
                    typeof(Character)
                }),
                prefix: new HarmonyMethod(
                    typeof(FarLife), nameof(CanSeeTargetBefore)));
            h.Patch(
                AccessTools.Method(typeof(BaseAI), "CanHearTarget", new[]
                {
                    typeof(Transform), typeof(float), typeof(Character)
                }),
                prefix: new HarmonyMethod(
                    typeof(FarLife), nameof(CanHearTargetBefore)));
            h.Patch(
                AccessTools.Method(typeof(BaseAI), "MoveTo", new[]
                {
                    typeof(float), typeof(Vector3), typeof(float),
                    typeof(bool)
                }),
                prefix: new HarmonyMethod(
                    typeof(FarLife), nameof(MoveToBefore)));
        }

        static bool UpdateAIBefore(BaseAI __instance, out bool __state)
        {
            // When FarFreeze.Holds is true, this prefix returns false, so Harmony skips the
            // original UpdateAI; __state tells the finalizer whether Begin ran.
            __state = !FarFreeze.Holds(__instance);
            if (__state)
            {
                Begin(__instance.transform.position, Reach, false);
            }
            return __state;
        }

        static Exception UpdateAIAfter(Exception __exception, bool __state)
        {
            if (__state)
            {
                End();
            }
            return __exception;
        }

        static void AttackBefore(Attack __instance)
        {
            // Without an attacker, the caller point is 1e9 on every axis, so no link is within 12
            // and nothing moves. Depth still rises, and the finalizer's End balances it.
            Humanoid attacker = s_attacker(__instance);
            Begin(
                attacker != null
                    ? attacker.transform.position
                    : Vector3.one * 1e9f,
                12f,
                true);
        }

        static Exception AttackAfter(Exception __exception)
        {
            End();
            return __exception;
        }

        static bool CanHearTargetBefore(Character target, ref bool __result)
        {
            // Only carried targets are affected, and only while creature hearing is off; then the
            // original is skipped and the result is false.
            if (target == null || !s_through.ContainsKey(target)
                || Plugin.CreatureHearing.Value)
            {
                return true;
            }
            __result = false;
            return false;
        }

        static bool CanSeeTargetBefore(Vector3 eyePoint, Character target,
            ref bool __result)
        {
            if (target == null || SeenThroughOpening(eyePoint, target))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }
}

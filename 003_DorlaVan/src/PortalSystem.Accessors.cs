/*
 * Holds the PortalSystem component's cached handles into other game types: Harmony field
 * references to private fields of Character, Player, GameCamera, LightLod, ClutterSystem, BaseAI,
 * Vagon and ItemDrop, shader property IDs, shared scratch buffers and small nested record types.
 * All lookups run once, in static initializers, when the class is first used. After that, each
 * FieldRef is a plain delegate call returning the field by reference, so callers can both read it
 * and assign through it. The static members are shared by every PortalSystem instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace DorlaVan
{
    public sealed partial class PortalSystem : MonoBehaviour
    {
        /// <summary>
        /// Resolves PostProcessingBehaviour's private m_Taa field; calling s_taa(behaviour) yields
        /// that field by reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<PostProcessingBehaviour, TaaComponent> s_taa = AccessTools.FieldRefAccess<PostProcessingBehaviour, TaaComponent>("m_Taa");

        /// <summary>
        /// Static and mutable, so a change here applies to every instance at once; it starts at 1.
        /// </summary>
        internal static float LabJitterScale = 1f;

        private static readonly AccessTools.FieldRef<Character, Vector3> s_currentVel = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");

        private static readonly AccessTools.FieldRef<Character, Quaternion> s_lookYaw = AccessTools.FieldRefAccess<Character, Quaternion>("m_lookYaw");
        private static readonly AccessTools.FieldRef<Character, Vector3> s_lookDir = AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> s_moveDir = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");

        private static readonly AccessTools.FieldRef<Character, float> s_maxAirAltitude = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");

        private static readonly AccessTools.FieldRef<Character, Vector3> s_lastPos = AccessTools.FieldRefAccess<Character, Vector3>("m_lastPos");

        private static readonly AccessTools.FieldRef<Character, Vector3> s_lazyPos = AccessTools.FieldRefAccess<Character, Vector3>("m_lazyPos");

        // Where the ground underneath it is now.
        private static readonly AccessTools.FieldRef<Character, Vector3> s_lastGroundPoint = AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundPoint");

        // Which way a queued dodge goes.
        private static readonly AccessTools.FieldRef<Player, Vector3> s_queuedDodgeDir = AccessTools.FieldRefAccess<Player, Vector3>("m_queuedDodgeDir");

        /// <summary>
        /// The four GameCamera references return by ref, so an assignment such as
        /// s_camPlayerPos(cam) = p writes straight into the camera's private state.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> s_camPlayerPos = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerPos");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> s_camPlayerVel = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_playerVel");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> s_camBaseOffset = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_currentBaseOffset");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> s_camBaseVel = AccessTools.FieldRefAccess<GameCamera, Vector3>("m_offsetBaseVel");

        private static readonly AccessTools.FieldRef<Player, int> s_autoPickupMask = AccessTools.FieldRefAccess<Player, int>("m_autoPickupMask");

        /// <summary>
        /// Kept as a FieldInfo rather than a FieldRef, so it is read and written through GetValue
        /// and SetValue, which box the value.
        /// </summary>
        private static readonly FieldInfo s_autoPickupOn = AccessTools.Field(typeof(Player), "m_enableAutoPickup");

        /// <summary>
        /// PropertyToID gives the same int for a given name for the whole run, which spares a
        /// string lookup on each material or global shader call.
        /// </summary>
        private static readonly int s_rpInside = Shader.PropertyToID("_RP_Inside");
        private static readonly int s_rpWindowMask = Shader.PropertyToID("_RP_WindowMask");

        /// <summary>
        /// GetFields makes no promise about order, so code using this array should match fields by
        /// name or type, not by position.
        /// </summary>
        private static readonly FieldInfo[] s_occlusionFields = typeof(AmplifyOcclusionEffect).GetFields(BindingFlags.Instance | BindingFlags.Public);
        /// <summary>
        /// StaticFieldRefAccess on a DeclaredField binds the static field declared on LightLod
        /// itself. The delegate takes no instance and returns the game's own set, not a copy.
        /// </summary>
        private static readonly AccessTools.FieldRef<HashSet<LightLod>> s_lodLights = AccessTools.StaticFieldRefAccess<HashSet<LightLod>>(AccessTools.DeclaredField(typeof(LightLod), "m_lights"));
        private static readonly AccessTools.FieldRef<float> s_lodTimer = AccessTools.StaticFieldRefAccess<float>(AccessTools.DeclaredField(typeof(LightLod), "m_updateTimer"));
        private static readonly AccessTools.FieldRef<LightLod, int> s_lodPrio = AccessTools.FieldRefAccess<LightLod, int>("m_lightPrio");
        private static readonly AccessTools.FieldRef<LightLod, float> s_lodOuter = AccessTools.FieldRefAccess<LightLod, float>("m_cameraDistanceOuter");
        private static readonly AccessTools.FieldRef<LightLod, Light> s_lodLight = AccessTools.FieldRefAccess<LightLod, Light>("m_light");

        /// <summary>
        /// Static, so its contents outlive any single PortalSystem and are shared between instances
        /// unless cleared.
        /// </summary>
        internal static readonly HashSet<FollowPlayer> SeenFollowers = new HashSet<FollowPlayer>();
        private static readonly int s_netRefPos = Shader.PropertyToID("_NetRefPos");
        private static readonly int s_playerPosition = Shader.PropertyToID("_PlayerPosition");
        private static readonly int s_playerOldPosition = Shader.PropertyToID("_PlayerOldPosition");

        /// <summary>
        /// A bare object carries nothing but its identity, so it can only be told apart from other
        /// values by reference.
        /// </summary>
        private static readonly object s_mainSkyView = new object();

        private static readonly AccessTools.FieldRef<ClutterSystem, ClutterSystem.Quality> s_clutterQuality = AccessTools.FieldRefAccess<ClutterSystem, ClutterSystem.Quality>("m_quality");
        private static readonly Stopwatch s_grassWatch = new Stopwatch();
        /// <summary>
        /// The first parameter takes the ClutterSystem instance, making an open delegate over the
        /// instance method GeneratePatch. The remaining parameters, including ref bool, must match
        /// that method's signature for MethodDelegate to bind.
        /// </summary>
        private delegate void GeneratePatchFn(ClutterSystem clutter, Vector3 camPos, Vector2Int p, ref bool generated, bool rebuildAll);
        private static readonly GeneratePatchFn s_generatePatch =
            AccessTools.MethodDelegate<GeneratePatchFn>(AccessTools.Method(typeof(ClutterSystem), "GeneratePatch"));

        private static readonly int s_viewport = Shader.PropertyToID("_RP_Viewport");

        /// <summary>
        /// One shared zero-length array, so returning "no renderers" allocates nothing.
        /// </summary>
        private static readonly ParticleSystemRenderer[] s_noRenderers = new ParticleSystemRenderer[0];
        private static readonly List<ParticleSystemRenderer> s_renderersOf = new List<ParticleSystemRenderer>();

        private static readonly int s_probeRender = Shader.PropertyToID("_RP_ProbeRender");

        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> s_aiPath = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
        private static readonly AccessTools.FieldRef<BaseAI, float> s_aiFindPathTime = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> s_aiFindPathTarget = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_lastFindPathTarget");
        /// <summary>
        /// Shared empty default for Body.Parts, so a new Body never has a null Parts array.
        /// </summary>
        private static readonly Transform[] s_noParts = new Transform[0];

        /// <summary>
        /// Returns the game's own static Vagon list, so adding or removing through it changes the
        /// game's registry. The same holds for s_itemDrops.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Vagon>> s_carts = AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));
        /// <summary>
        /// One static buffer of six planes, overwritten by each use, so its contents hold only
        /// between one fill and the next read.
        /// </summary>
        private static readonly Plane[] s_crossPlanes = new Plane[6];
        private static readonly AccessTools.FieldRef<List<ItemDrop>> s_itemDrops = AccessTools.StaticFieldRefAccess<List<ItemDrop>>(AccessTools.Field(typeof(ItemDrop), "s_instances"));

        /// <summary>
        /// Starts at -1, outside the range of any list index.
        /// </summary>
        internal static int LabVirtualWindow = -1;

        internal sealed class ShaftChain
        {
            public Vector3 Sun;
            public Color Color;
            public Vector2 At;
            public float Area;
            public RenderTexture Mask;
            /// <summary>
            /// Readonly fixes only the list reference; windows can still be added or removed.
            /// </summary>
            public readonly List<PortalWindow> Windows = new List<PortalWindow>();
        }

        /// <summary>
        /// Stateless, so the single Instance can be reused for every sort without allocating.
        /// </summary>
        private sealed class ByPlace : IComparer<RankedLight>
        {
            internal static readonly ByPlace Instance = new ByPlace();

            /// <summary>
            /// Orders by Place ascending, then by Outer ascending within equal Place. For example,
            /// (1, 30) sorts before (1, 50), which sorts before (2, 10). float.CompareTo puts NaN
            /// before every number.
            /// </summary>
            public int Compare(RankedLight a, RankedLight b)
            {
                if (a.Place == b.Place)
                {
                    return a.Outer.CompareTo(b.Outer);
                }
                return a.Place.CompareTo(b.Place);
            }
        }

        private sealed class ViewWatch
        {
            public string Env;
            public bool Far;
            public bool Known;
            public bool Flash;
            public int Frame;
            /// <summary>
            /// Starts at -1, below any stage set from a zero-based count.
            /// </summary>
            public int Stage = -1;
        }

        private sealed class SizeList
        {
            internal readonly List<SizeEntry> Entries = new List<SizeEntry>();
            /// <summary>
            /// With negative infinity as the start, an age test such as now minus ListedAt gives
            /// positive infinity, which exceeds any finite limit.
            /// </summary>
            internal float ListedAt = float.NegativeInfinity;
        }

        private sealed class Body
        {
            public Transform Root;
            public Vector3 Center;
            public Vector3 Extents;
            public float ListedAt;
            public Transform[] Parts = s_noParts;
            /// <summary>
            /// Starts at -1 so an unset value differs from every real child count, which is zero or
            /// more.
            /// </summary>
            public int Children = -1;
        }

        private struct Crossing
        {
            /// <summary>
            /// Body is a class, so copies of a Crossing share one Body object, while Center is
            /// copied by value.
            /// </summary>
            public Body Body;
            public PortalLink Link;
            public Vector3 Center;
        }

        private struct FarSun
        {
            public Color Color;
            public Vector3 Toward;
            public int Frame;
        }

        private struct FrameNote
        {
            public int Frame;
            public int Rendered;
            public int Windows;
            public Vector3 Player;
            public Vector3 Camera;
            public Vector3 CameraRot;
            public Vector3 Eye;
            public bool Through;
        }

        /// <summary>
        /// As a struct, an element read from a List comes back as a copy, so a change to it must be
        /// written back to take effect.
        /// </summary>
        private struct RankedLight
        {
            public LightLod Lod;
            public int Place;
            public float Outer;
        }

        private struct SizeEntry
        {
            public ParticleSystemRenderer Renderer;
            public float Size;
            public float Radius;
            public Vector3 Center;
        }
    }
}

/*
 * Holds options for rendering PortalWindow views as one mutable object of public fields with
 * defaults. It has no methods and checks no values, so code that reads it sees whatever callers
 * last assigned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DorlaVan
{
    public sealed class PortalRenderSettings
    {
        public float Resolution = 1f;
        /// <summary>
        /// Recursion and MaxRendersPerFrame have no initializer, so both start at zero.
        /// </summary>
        public int Recursion;
        public int MaxRendersPerFrame;
        public Vector3 Viewer;
        public bool HasViewer;
        public float MaxDistance = 60f;
        /// <summary>
        /// MaxDistance and DistantFrom both default to 60, and FarClip to float.MaxValue. Nothing
        /// here keeps these fields consistent with each other.
        /// </summary>
        public float FarClip = float.MaxValue;
        public float ShadowDistance = -1f;
        public float LodBias = 1f;
        public bool LodMatchesGame = true;
        public int NestedPerFrame = 4;
        public float NestedMs = 3f;
        public float MinScreenFraction = 0.0005f;
        public float MinPixels = 3f;
        public float DistantFrom = 60f;
        public bool RefreshSmallLess = true;
        public float RefreshAlwaysShare = 0.05f;
        public UnityEngine.CameraClearFlags ClearFlags = CameraClearFlags.Skybox;
        public RenderingPath RenderingPath = RenderingPath.UsePlayerSettings;
        public bool VirtualDepth = true;
        public bool FogSeesNearWindow = true;
        public bool EffectsSeeWindowAsSky = true;
        public bool MotionVectors = true;
        public bool WindowSunShafts = true;
        public bool ViewDepthForEffects = true;
        public bool ViewDepthForFinalEffects = true;
        public PortalClip Clip;
        /// <summary>
        /// Takes a PortalWindow, a Vector3 and a Matrix4x4 and returns a float. It stays null
        /// unless a caller assigns it.
        /// </summary>
        public Func<PortalWindow, Vector3, Matrix4x4, float> MinNear;

        public bool MotionScreenAlways;
        public bool StrictJump;
        /// <summary>
        /// Yields renderers only when invoked, so the set can differ between calls. It stays null
        /// unless assigned.
        /// </summary>
        public Func<IEnumerable<Renderer>> KeepOwnMotion;
        public Vector2 Jitter;
        public bool FullFrame;
        public float Margin;
        public float EffectRadius;
        /// <summary>
        /// Maps each PortalWindow to an int and stays null unless assigned.
        /// </summary>
        public Func<PortalWindow, int> GroupOf;
    }
}

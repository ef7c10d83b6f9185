using UnityEngine;

namespace DorlaVan
{
    /// <summary>
    /// Property ids of the window pipeline's shaders: the window material's visibility id and
    /// resolve flag, the resolve pass's inputs and the visibility and depth-statistics kernels'.
    /// </summary>
    internal static class WindowShaderIds
    {
        // The window material and the composite.
        internal static readonly int VisId = Shader.PropertyToID("_RP_VisId");
        internal static readonly int Resolved = Shader.PropertyToID("_RP_Resolved");
        internal static readonly int FogPatchMode = Shader.PropertyToID("_RP_FogPatchMode");

        // The resolve pass: the cache it reads and the pose it resolves to.
        internal static readonly int CacheColor = Shader.PropertyToID("_RP_CacheColor");
        internal static readonly int CacheDepth = Shader.PropertyToID("_RP_CacheDepth");
        internal static readonly int CacheNormal = Shader.PropertyToID("_RP_CacheNormal");
        internal static readonly int HasCacheNormal = Shader.PropertyToID("_RP_HasCacheNormal");
        internal static readonly int CacheVP = Shader.PropertyToID("_RP_CacheVP");
        internal static readonly int CacheEye = Shader.PropertyToID("_RP_CacheEye");
        internal static readonly int CacheFwd = Shader.PropertyToID("_RP_CacheFwd");
        internal static readonly int CacheZ = Shader.PropertyToID("_RP_CacheZ");
        internal static readonly int PairMatrix = Shader.PropertyToID("_RP_PairMatrix");
        internal static readonly int MainCamToWorld = Shader.PropertyToID("_RP_MainCamToWorld");
        internal static readonly int MainProj = Shader.PropertyToID("_RP_MainProj");
        internal static readonly int ResolveRect = Shader.PropertyToID("_RP_ResolveRect");
        internal static readonly int ResolveEye = Shader.PropertyToID("_RP_ResolveEye");
        internal static readonly int ResolveFwd = Shader.PropertyToID("_RP_ResolveFwd");
        internal static readonly int ExitPlane = Shader.PropertyToID("_RP_ExitPlane");
        internal static readonly int ResolveParams = Shader.PropertyToID("_RP_ResolveParams");

        // The visibility kernels: per-id pixel counts from the id target.
        internal static readonly int Counts = Shader.PropertyToID("_RP_Counts");
        internal static readonly int IdTex = Shader.PropertyToID("_RP_IdTex");
        internal static readonly int IdSize = Shader.PropertyToID("_RP_IdSize");

        // The depth-statistics kernels: near, far and water share of a capture.
        internal static readonly int Stats = Shader.PropertyToID("_RP_Stats");
        internal static readonly int StatsDepth = Shader.PropertyToID("_RP_StatsDepth");
        internal static readonly int StatsSize = Shader.PropertyToID("_RP_StatsSize");
        internal static readonly int StatsParams = Shader.PropertyToID("_RP_StatsParams");
        internal static readonly int StatsCamToWorld = Shader.PropertyToID("_RP_StatsCamToWorld");
        internal static readonly int StatsProj = Shader.PropertyToID("_RP_StatsProj");
    }
}

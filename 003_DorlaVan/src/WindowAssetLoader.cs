/*
 * Builds a WindowAssets record from two sources: the window shader taken from the given material,
 * then the resolve and count shaders from the bundle. Each loader turns a throwing load, an absent
 * asset or a device that cannot run it into one warning and a null result. A failure therefore
 * switches off only its own mechanism.
 */
using System;
using UnityEngine;

namespace DorlaVan
{
    // Loads the window pipeline's shaders from the mod's bundle: `WindowResolve` for `Win.Resolve` and the
    // `WindowCount` compute shader for `Win.Occlusion` and the depth statistics of `Win.ErrorModel`. Anything missing
    // or unsupported is left null, which keeps the matching mechanism off.
    internal static class WindowAssetLoader
    {
        internal static WindowAssets Load(AssetBundle bundle, Material windowMaterial)
        {
            // The window shader is set even when there is no bundle.
            WindowAssets assets = new WindowAssets { Window = windowMaterial != null ? windowMaterial.shader : null };
            if (bundle == null)
            {
                Plugin.Log.LogWarning("Window pipeline: no dorlavan.bundle loaded; Win.Resolve and Win.Occlusion stay off (windows render as after S1).");
                return assets;
            }
            assets.Resolve = LoadResolve(bundle);
            // The two loads are independent, so one failing leaves the other usable.
            assets.Count = LoadCount(bundle);
            return assets;
        }

        private static Shader LoadResolve(AssetBundle bundle)
        {
            Shader shader;
            // A throwing load is caught and reported as a null shader instead of aborting Load.
            try
            {
                shader = bundle.LoadAsset<Shader>("WindowResolve");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Window pipeline: loading 'WindowResolve' failed (" + ex.Message
                    + "); Win.Resolve stays off (stale windows are laid flat as after S1).");
                return null;
            }
            if (shader == null)
            {
                Plugin.Log.LogWarning("Window pipeline: 'WindowResolve' is not in dorlavan.bundle (built before S3); Win.Resolve stays off (stale windows are laid flat as after S1).");
                return null;
            }
            // Checked after loading, because an asset can be present but unusable on the running
            // graphics device.
            if (!shader.isSupported)
            {
                Plugin.Log.LogWarning("Window pipeline: 'WindowResolve' is not supported on this device; Win.Resolve stays off.");
                return null;
            }
            return shader;
        }

        private static ComputeShader LoadCount(AssetBundle bundle)
        {
            ComputeShader shader;
            try
            {
                shader = bundle.LoadAsset<ComputeShader>("WindowCount");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Window pipeline: loading 'WindowCount' failed (" + ex.Message
                    + "); Win.Occlusion and the depth statistics stay off.");
                return null;
            }
            if (shader == null)
            {
                Plugin.Log.LogWarning("Window pipeline: 'WindowCount' is not in dorlavan.bundle (built before S3); Win.Occlusion and the depth statistics of Win.ErrorModel stay off.");
                return null;
            }
            // The device check comes after the load, so a missing asset is reported before a
            // missing capability.
            if (!SystemInfo.supportsComputeShaders || !SystemInfo.supportsAsyncGPUReadback)
            {
                Plugin.Log.LogWarning("Window pipeline: no compute shaders or no async GPU readback on this device; Win.Occlusion and the depth statistics stay off.");
                return null;
            }
            string missing = null;
            // Checks every required kernel and joins the missing names with commas into one
            // warning. Any missing kernel rejects the whole shader.
            foreach (string kernel in new[] { WindowPasses.KernelClear, WindowPasses.KernelCount, WindowPasses.KernelStatsClear, WindowPasses.KernelDepthStats })
            {
                if (!shader.HasKernel(kernel)) missing = missing == null ? kernel : missing + ", " + kernel;
            }
            if (missing != null)
            {
                Plugin.Log.LogWarning("Window pipeline: 'WindowCount' lacks kernel(s) " + missing
                    + "; Win.Occlusion and the depth statistics stay off.");
                return null;
            }
            return shader;
        }
    }
}

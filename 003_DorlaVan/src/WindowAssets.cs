using UnityEngine;

namespace DorlaVan
{
    // The window pipeline's shaders from the mod's bundle: the window shader (the composite's passes), the
    // `WindowResolve` shader and the `WindowCount` compute shader. A null one keeps its mechanism off.
    public sealed class WindowAssets
    {
        /// <summary>
        /// Null when the loader was given no material.
        /// </summary>
        public Shader Window;
        public Shader Resolve;
        public ComputeShader Count;
    }
}

// Stand-in for Unity's graphics enums that DorlaVan and the game use (UnityEngine and UnityEngine.Rendering).
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor, Depth, Nothing }

    [System.Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    // -1: the player's setting (DorlaVan casts -1 for "not forced")
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }

    /// <summary>
    /// From Default on, these values are lower than Unity's, which places RGB565, ARGB4444 and
    /// ARGB1555 before Default.
    /// </summary>
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Shadowmap, Default, ARGB2101010, DefaultHDR, ARGB64, ARGBFloat, RGFloat, RGHalf, RFloat, RHalf, R8, RG16, R16 }

    /// <summary>
    /// RFloat is 0 here, but 18 in Unity.
    /// </summary>
    public enum TextureFormat { RFloat }

    public enum FilterMode { Point, Bilinear, Trilinear }

    // 1: cross-fade (the proxies' templates compare FadeMode with 1)
    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public enum ShadowQuality { Disable, HardOnly, All }

    public enum ShadowProjection { CloseFit, StableFit }

    public enum ShadowResolution { Low, Medium, High, VeryHigh }

    // -1: the quality settings' (DorlaVan reads a negative value so)
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }

    public enum TransparencySortMode { Default, Perspective, Orthographic, CustomAxis }

    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16 }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemForceFieldShape { Sphere, Hemisphere, Cylinder, Box }

    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
}

namespace UnityEngine.Rendering
{
    // in the order a camera's render reaches them
    public enum CameraEvent
    {
        /// <summary>
        /// Unity's depth-normals and final-pass events are not here, so the values from
        /// BeforeGBuffer on differ from Unity's.
        /// </summary>
        BeforeDepthTexture, AfterDepthTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeForwardOpaque,
        AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha,
        AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything,
    }

    public enum BuiltinRenderTextureType { None, CameraTarget, Depth, DepthNormals, GBuffer0, GBuffer1, GBuffer2, GBuffer3, MotionVectors }

    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }

    public enum OpaqueSortMode { Default, FrontToBack, NoDistanceSort }

    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    /// <summary>
    /// Null is 0 here, and Unity numbers these members differently.
    /// </summary>
    public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, Vulkan, Metal, OpenGLCore }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormatUsage { Sample = 1, Render = 16 }
}

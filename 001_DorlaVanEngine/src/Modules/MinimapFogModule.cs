using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace DorlaVan.Engine;

/// <summary>
/// <c>Minimap.Explore</c> changes the fog pixels around the explored point and then uploads the whole fog texture with <c>Apply()</c>.
/// <p/>
/// With this change it uploads only the changed square: the rows around <c>WorldToPixel(p)</c> with half edge
/// <c>Ceil(radius / m_pixelSize)</c>, clipped at the texture edge, are copied into a small staging texture of the same format,
/// the staging texture is uploaded and then copied onto the fog with <c>Graphics.CopyTexture</c>.
/// <p/>
/// Fallback to the game's full upload whenever:
/// the fog is not the expected uncompressed, readable, unmipmapped full-size texture,
/// the device has no basic <c>CopyTexture</c> support, the square exceeds the staging texture,
/// or another mod hooks <c>Texture2D.Apply()</c> or <c>Texture2D.Apply(bool, bool)</c> (owners other than the engine and its labs,
/// except Jotunn's MinimapManager hook while its overlay and drawing lists are empty; a GetPatchInfo failure counts as foreign).
/// The check re-reads patch info at most every 2 s. <c>MinimapFogVerify</c> reads each partial upload back from the GPU
/// and counts mismatches against the CPU data.
/// </summary>
[EngineModule]
public static class MinimapFogModule
{
    /// <summary>Feature toggle MinimapFogPartial; off: original uploads, nothing else changes.</summary>
    private static readonly Feature s_feature = Features.Register("MinimapFogPartial", true,
        "Minimap exploring uploads only the fog pixels it uncovered " +
        "instead of the whole fog texture every 2 s.");

    /// <summary>Feature toggle MinimapFogVerify; off: no GPU readback.</summary>
    private static readonly Feature s_verify = Features.Register("MinimapFogVerify", false,
        "Lab: reads each partial fog upload back from the GPU and " +
        "compares it with the texture's CPU data.");

    /// <summary>Open-instance delegate over the game's <c>Minimap.WorldToPixel</c>.</summary>
    private delegate void WorldToPixelFn(Minimap self, Vector3 p, out int px, out int py);

    /// <summary>Resolves the game members (a miss means the game changed) and transpiles <c>Minimap.Explore(Vector3, float)</c>.</summary>
    private static void Install(Harmony harmony)
    {
        MethodInfo explore = AccessTools.DeclaredMethod(typeof(Minimap), nameof(Minimap.Explore),
                                 new[] { typeof(Vector3), typeof(float) });
        MethodInfo worldToPixel = AccessTools.DeclaredMethod(typeof(Minimap), "WorldToPixel",
                                     new[] { typeof(Vector3), typeof(int).MakeByRefType(), typeof(int).MakeByRefType() });
        s_apply = AccessTools.DeclaredMethod(typeof(Texture2D), nameof(Texture2D.Apply),
                     new[] { typeof(bool), typeof(bool) });
        s_applyDefault = AccessTools.DeclaredMethod(typeof(Texture2D), nameof(Texture2D.Apply), Type.EmptyTypes);
        // A missing Apply overload is tolerated here, because ForeignApplyHooks skips a null
        // method.
        if (explore == null || worldToPixel == null)
            throw new MissingMethodException("MinimapFog: Minimap.Explore(Vector3, float) or WorldToPixel not found (game update?)");
        s_worldToPixel = (WorldToPixelFn)Delegate.CreateDelegate(typeof(WorldToPixelFn), worldToPixel);
        // Priority.Last runs this transpiler after transpilers of higher priority.
        harmony.Patch(explore,
            transpiler: new HarmonyMethod(typeof(MinimapFogModule), nameof(ExploreApply)) { priority = Priority.Last });
        // Toggling the feature forces the next call to re-read the patch info instead of using the
        // cached decision.
        s_feature.Switched += _ => s_nextHookCheck = float.NegativeInfinity;
    }

    /// <summary>Replaces the single <c>Apply()</c> call in <c>Minimap.Explore</c> with <c>FogApply(fog, this, p, radius)</c>, which chooses the upload (instruction order and branches untouched). A method another mod transpiles is left as it is.</summary>
    private static IEnumerable<CodeInstruction> ExploreApply(IEnumerable<CodeInstruction> code, MethodBase original)
    {
        List<CodeInstruction> list = new(code);
        // Only the parameterless overload matches, and Apply(bool, bool) calls are ignored.
        MethodInfo apply = AccessTools.DeclaredMethod(typeof(Texture2D), nameof(Texture2D.Apply), Type.EmptyTypes);
        string result;
        if (TimerJitterModule.ForeignTranspiler(original, LabOwners))
            result = "another mod transpiles it, left as it is";
        else
        {
            List<int> found = new();
            for (int i = 0; i < list.Count; ++i)
                if ((list[i].opcode == OpCodes.Callvirt || list[i].opcode == OpCodes.Call) &&
                    Equals(list[i].operand, apply))
                    found.Add(i);
            // Zero or several matches mean the method no longer has the expected shape, and
            // patching a guessed call could change behavior.
            if (found.Count == 1)
            {
                int i = found[0];
                // The original call instruction is reused rather than replaced, so labels and
                // exception blocks attached to it stay in place. The fog is already on the stack,
                // and this adds `this`, `p` and `radius` to form the FogApply arguments.
                list[i].opcode = OpCodes.Ldarg_0; // this, after the fog already on the stack: FogApply(fog, this, p, radius)
                list[i].operand = null;
                list.InsertRange(i + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldarg_1),
                    new CodeInstruction(OpCodes.Ldarg_2),
                    new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(MinimapFogModule), nameof(FogApply)))
                });
                result = "partial fog uploads";
            }
            else result = $"{found.Count} Texture2D.Apply() calls (expected 1), left as it is";
        }
        // The transpiler runs again whenever Explore is re-patched, so the result is logged only
        // when it changes.
        if (!s_reported.TryGetValue("Explore", out string previous) || previous != result)
        {
            s_reported["Explore"] = result;
            EnginePlugin.Log?.LogInfo($"MinimapFog: Minimap.Explore: {result}");
        }
        return list;
    }

    /// <summary>Uploads the explored square through the staging texture, or falls back to the full <c>Apply()</c>.</summary>
    private static void FogApply(Texture2D fog, Minimap minimap, Vector3 p, float radius)
    {
        // This path is reached when the feature is off or TryPartial fell back, and every full
        // upload is counted.
        if (!s_feature.On || !TryPartial(fog, minimap, p, radius)) { ++Full; fog.Apply(); }
    }

    /// <summary>Copies the changed square (half edge <c>Ceil(radius / pixel)</c> around <c>WorldToPixel(p)</c>, clipped at the fog edge) into the staging texture (same format) and copies it onto the fog via <c>Graphics.CopyTexture</c>; restricted to size/format checked cases. True: the partial upload was done; false: <c>LastFallback</c> holds the reason and the caller uploads the whole fog.</summary>
    private static bool TryPartial(Texture2D fog, Minimap minimap, Vector3 p, float radius)
    {
        try
        {
            if (fog == null || minimap == null || s_worldToPixel == null) return Fallback("missing texture or minimap");
            if (ForeignApplyHooks()) return Fallback("another mod hooks Texture2D.Apply");
            int width = minimap.m_textureSize;
            // GetPixelData needs the CPU copy (readable). The copy writes mip 0 only, so further
            // mips would go stale.
            if (fog.width != width || fog.height != width || fog.mipmapCount != 1 || !fog.isReadable)
                return Fallback("unexpected fog texture");
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) == 0) return Fallback("no CopyTexture");
            GraphicsFormat format = fog.graphicsFormat;
            if (GraphicsFormatUtility.IsCompressedFormat(format)) return Fallback("compressed format");
            // For uncompressed formats the block size is the size of one pixel in bytes.
            int bpp = (int)GraphicsFormatUtility.GetBlockSize(format);
            // Rounding up keeps the whole radius inside the square. For example, radius 100 with
            // pixel size 64 gives 1.5625, which rounds to 2, a 5x5 square.
            int radiusPixel = (int)Mathf.Ceil(radius / minimap.m_pixelSize); // half edge of the square
            s_worldToPixel(minimap, p, out int px, out int py);
            int x0 = Math.Max(0, px - radiusPixel), x1 = Math.Min(width - 1, px + radiusPixel);
            int y0 = Math.Max(0, py - radiusPixel), y1 = Math.Min(width - 1, py + radiusPixel);
            // This happens when the point lies entirely outside the texture.
            if (x0 > x1 || y0 > y1) return Fallback("empty square");
            int w = x1 - x0 + 1, h = y1 - y0 + 1;
            // A square of at most 64 pixels per side fits: an unclipped square fits up to
            // radiusPixel 31 (63 pixels), while 32 gives 65 and falls back.
            if (w > Staging || h > Staging) return Fallback("square larger than the staging texture");
            // The old texture is destroyed explicitly, because a texture with HideAndDontSave is
            // not unloaded by Unity's unused-asset cleanup.
            if (s_staging == null || s_staging.graphicsFormat != format)
            {
                if (s_staging != null) UnityEngine.Object.Destroy(s_staging);
                s_staging = new Texture2D(Staging, Staging, format, TextureCreationFlags.None);
                s_staging.name = "DorlaVan fog staging";
                s_staging.hideFlags = HideFlags.HideAndDontSave;
                s_staging.wrapMode = TextureWrapMode.Clamp; // the copy ignores wrap; keep the texture unremarkable
            }
            var src = fog.GetPixelData<byte>(0);
            var dst = s_staging.GetPixelData<byte>(0);
            // Matching sizes keep every row offset used below inside both arrays.
            if (src.Length != width * width * bpp || dst.Length != Staging * Staging * bpp)
                return Fallback("unexpected pixel data size");
            int rowBytes = w * bpp;
            for (int y = 0; y < h; ++y)
                NativeArray<byte>.Copy(src, ((y0 + y) * width + x0) * bpp, dst, y * Staging * bpp, rowBytes);
            // The whole staging texture is uploaded, but only its top-left w x h pixels are copied
            // onto the fog, so stale pixels outside that area never reach it.
            s_staging.Apply(false); // keeps the memory readable and uploads the staging: the copy finds valid data
            Graphics.CopyTexture(s_staging, 0, 0, 0, 0, w, h, fog, 0, 0, x0, y0);
            ++Partial;
            // The staging Apply uploads all 64x64 pixels, so the saving is the fog size minus the
            // staging size. For example, a 2048x2048 fog at 4 bytes per pixel skips 16 MiB minus
            // 16 KiB per upload.
            BytesSkipped += (long)width * width * bpp - (long)Staging * Staging * bpp;
            // Verify snapshots the rectangle now, because the readback completes frames later.
            if (s_verify.On && SystemInfo.supportsAsyncGPUReadback) Verify(fog, src, width, bpp, x0, y0, w, h);
            return true;
        }
        catch (Exception e)
        { // the fog data is complete already; the caller runs the full Apply, retry next Explore
            // The warning is logged once, because a persistent failure would repeat on every
            // explore.
            if (!s_loggedError)
            {
                s_loggedError = true;
                EnginePlugin.Log?.LogWarning("MinimapFogPartial: partial upload failed, using the full Apply: " + e);
            }
            return Fallback("exception");
        }
    }

    /// <summary>Reason of the last fallback to the full upload.</summary>
    public static string LastFallback = "";

    /// <summary>Sets the reason and returns false (the caller falls back to the full upload).</summary>
    private static bool Fallback(string why)
    {
        LastFallback = why;
        return false;
    }

    /// <summary>True when another mod has a prefix, postfix, finalizer, transpiler or IL manipulator on <c>Texture2D.Apply()</c> or <c>Texture2D.Apply(bool, bool)</c> (the engine's and its labs' patches and idle Jotunn hooks do not count); re-read at most every 2 s so other mods may toggle at runtime.</summary>
    private static bool ForeignApplyHooks()
    {
        float now = Time.unscaledTime;
        // Between checks, the cached decision is returned without touching Harmony.
        if (now < s_nextHookCheck) return s_foreignHooks;
        s_nextHookCheck = now + HookCheckSeconds;
        bool foreign = false;
        try
        {
            foreach (MethodInfo apply in new[] { s_apply, s_applyDefault })
            {
                Patches patches = apply == null ? null : Harmony.GetPatchInfo(apply);
                if (patches == null) continue;
                foreach (ReadOnlyCollection<Patch> group in new[]
                         { patches.Prefixes, patches.Postfixes, patches.Finalizers, patches.Transpilers, patches.ILManipulators })
                {
                    if (group == null) continue;
                    // The engine owner must match exactly and labs match by prefix. A null owner
                    // counts as foreign unless it is an idle Jotunn hook.
                    foreach (Patch p in group)
                        if (p.owner != "valheim.dorlavan.engine" && (p.owner == null || !p.owner.StartsWith(LabOwners, StringComparison.Ordinal)) &&
                            !IdleJotunnHook(p.PatchMethod))
                            foreign = true;
                }
            }
        }
        catch { foreign = true; } // unreadable patch info: use the full upload
        // This logs only when the decision flips.
        if (foreign != s_foreignHooks)
            EnginePlugin.Log?.LogInfo(foreign ? "MinimapFogPartial: another mod hooks Texture2D.Apply, fog uses full uploads." : "MinimapFogPartial: active.");
        s_foreignHooks = foreign;
        return foreign;
    }

    /// <summary>True when the method is Jotunn MinimapManager's <c>Texture2D_Apply</c> and its instance is missing or its overlay and drawing lists are both empty (an unknown shape counts as foreign).</summary>
    private static bool IdleJotunnHook(MethodInfo hook)
    {
        Type type = hook?.DeclaringType;
        if (type == null || type.FullName != "Jotunn.Managers.MinimapManager" || hook.Name != "Texture2D_Apply") return false;
        object instance = type.GetField("_instance", AccessTools.all)?.GetValue(null);
        // With no manager instance, nothing draws into the fog.
        if (instance == null) return true;
        // Count returns -1 for a missing field or a non-collection, so an unknown shape is not
        // idle.
        return Count(type.GetField("Overlays", AccessTools.all)?.GetValue(instance)) == 0 &&
               Count(type.GetField("Drawings", AccessTools.all)?.GetValue(instance)) == 0;
    }

    /// <summary>Size of a collection (-1 for anything that is not a countable collection).</summary>
    private static int Count(object collection) => collection is ICollection c ? c.Count : -1;

    /// <summary>Owner id prefix of the engine's labs.</summary>
    private const string LabOwners = "valheim.dorlavan.lab";

    /// <summary>Reads the uploaded rectangle back asynchronously and compares it byte-wise with a snapshot of the CPU rectangle taken at upload time.</summary>
    private static void Verify(Texture2D fog, NativeArray<byte> src, int size, int bpp, int x0, int y0, int w, int h)
    {
        // The bytes are copied now, because the CPU data can change before the callback runs.
        byte[] expected = new byte[w * h * bpp];
        for (int y = 0; y < h; ++y)
            NativeArray<byte>.Copy(src, ((y0 + y) * size + x0) * bpp, expected, y * w * bpp, w * bpp);
        AsyncGPUReadback.Request(fog, 0, x0, w, y0, h, 0, 1, request =>
        {
            if (request.hasError) { ++VerifyErrors; return; }
            ++VerifyChecks;
            var data = request.GetData<byte>(0);
            bool same = data.Length == expected.Length;
            // A length difference also counts as a mismatch.
            for (int i = 0; same && i < expected.Length; ++i) if (data[i] != expected[i]) same = false;
            if (!same)
            {
                ++VerifyMismatches;
                // Only the first 10 mismatches are logged.
                if (VerifyMismatches <= 10) EnginePlugin.Log?.LogWarning(
                    $"MinimapFogVerify: fog square at {x0},{y0} {w}x{h} differs on the GPU (or the CPU data changed before the readback).");
            }
        });
    }

    /// <summary>Describes upload counters this session (uploads, fallback, verification).</summary>
    public static string Describe() =>
        $"partial {Partial}, full {Full} (last fallback: {LastFallback}), {BytesSkipped / 1048576} MB not uploaded; " +
        $"verify {VerifyChecks} checks, {VerifyMismatches} mismatches, {VerifyErrors} errors";

    /// <summary>Partial uploads this session.</summary>
    public static long Partial;
    /// <summary>Full fog uploads this session (feature off, any fallback).</summary>
    public static long Full;
    /// <summary>Bytes the partial uploads did not upload this session (fog size minus staging size per upload).</summary>
    public static long BytesSkipped;
    /// <summary>Partial uploads read back and compared (MinimapFogVerify).</summary>
    public static long VerifyChecks;
    /// <summary>Read-backs that differed from the CPU data.</summary>
    public static long VerifyMismatches;
    /// <summary>Read-backs that failed.</summary>
    public static long VerifyErrors;

    /// <summary>Staging side length in pixels; a larger square falls back to the full upload.</summary>
    private const int Staging = 64;

    /// <summary>Seconds between re-reads of the foreign-patch decision.</summary>
    private const float HookCheckSeconds = 2f;

    /// <summary>The game's <c>Minimap.WorldToPixel(Vector3, out int px, out int py)</c> (which pixel the world position is on).</summary>
    private static WorldToPixelFn s_worldToPixel;
    /// <summary>Same-format staging texture (created lazily, recreated on format change).</summary>
    private static Texture2D s_staging;
    /// <summary><c>Texture2D.Apply(bool updateMipmaps, bool makeNoLongerReadable)</c>, checked for foreign patches.</summary>
    private static MethodInfo s_apply;
    /// <summary><c>Texture2D.Apply()</c>, checked for foreign patches.</summary>
    private static MethodInfo s_applyDefault;

    /// <summary>Foreign-patch cache and its expiry (<c>Texture2D.Apply</c> state is read at most every <c>HookCheckSeconds</c>).</summary>
    private static bool s_foreignHooks;
    /// <summary>
    /// Negative infinity makes the first call read the patch info.
    /// </summary>
    private static float s_nextHookCheck = float.NegativeInfinity;
    /// <summary>A fallback error has been logged once (it would repeat for every explorer tick otherwise).</summary>
    private static bool s_loggedError;
    /// <summary>Last transpilation result per method (the report is logged once per change).</summary>
    private static readonly Dictionary<string, string> s_reported = new();
}

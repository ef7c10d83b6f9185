/*
 * Declares the composite part and the shared pass, kernel and buffer constants used by window
 * rendering. Pass indices 0 to 15 are consecutive ints, and indices 12 to 15 also have string
 * names. Because these are public const values, referencing code bakes them in at compile time, so
 * a change needs every user rebuilt.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

public interface IWindowComposite : IWindowPart, IDisposable
{
	bool ReadyIds { get; }

	bool ReadyRestoreFromWindow { get; }

	RenderTexture IdTexture { get; }

	int DrawsLastFrame { get; }
}

/// <summary>
/// Pass numbers here must stay aligned with the shader's pass order and names.
/// </summary>
public static class WindowPasses
{
	public const int Forward = 0;

	public const int Deferred = 1;

	public const int DepthPatch = 2;

	public const int LinearDepth = 3;

	public const int CopyDepth = 4;

	public const int Motion = 5;

	public const int MotionScreen = 6;

	public const int SkyDepth = 7;

	public const int Mask = 8;

	public const int Mix = 9;

	public const int Solid = 10;

	public const int Restore = 11;

	public const int AuxBase = 12;

	public const int AuxMrt = 13;

	public const int WindowIdPass = 14;

	public const int RestoreView = 15;

	public const string AuxBaseName = "AUXBASE";

	public const string AuxMrtName = "AUXMRT";

	public const string WindowIdName = "WINDOWID";

	public const string RestoreViewName = "RESTOREVIEW";

	public const int AuxTargets = 5;

	public const string ResolveShaderName = "Hidden/DorlaVan/WindowResolve";

	public const int ResolvePass = 0;

	public const string ResolvePassName = "RESOLVE";

	public const string KernelClear = "CSClear";

	public const string KernelCount = "CSCount";

	public const string KernelStatsClear = "CSStatsClear";

	public const string KernelDepthStats = "CSDepthStats";

	public const int CountEntries = 512;

	public const int StatsSlots = 32;

	public const int StatsStride = 4;

	/// <summary>
	/// 32768 is 1 &lt;&lt; 15, a single bit, so it can be OR-ed onto a value below 32768 without
	/// overlap: 5 | 32768 = 32773, and 32773 &amp; 32767 gives back 5.
	/// </summary>
	public const int IdDisoccludedBit = 32768;

	public const int ReadbackRing = 3;
}

/*
 * Declares the scheduler that classifies window states, scores their error and picks which to
 * render, plus enums and plain structs for margins, mechanisms, tier caps and budgets. Choose
 * fills a caller-supplied list rather than returning one, so that list must not be shared with
 * other readers while Choose runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DorlaVan;

public interface IWindowScheduler : IWindowPart, IDisposable
{
	void Classify(WindowState s, in WindowFrameContext ctx);

	float Error(WindowState s, in WindowFrameContext ctx);

	void Choose(IReadOnlyList<WindowState> states, in WindowFrameContext ctx, List<WindowState> chosen);

	/// <summary>
	/// ParamsFor turns a tier, state and frame context into a TierParams value.
	/// </summary>
	TierParams ParamsFor(WindowTier tier, WindowState s, in WindowFrameContext ctx);
}

public enum WindowMargin : byte
{
	Legacy,
	OfRect,
	None
}

/// <summary>
/// The fourteen values are numbered 0 to 13 in declaration order, so inserting one shifts every
/// later number.
/// </summary>
public enum WindowMechanism
{
	CameraSlots,
	OwnFog,
	AoTierA,
	AoTemporal,
	GrassTargeted,
	Tiers,
	Budget,
	ErrorModel,
	Resolve,
	Occlusion,
	CompositeMRT,
	ShadowTiers,
	RestoreFromWindow,
	ShadowTiersSmall
}

public struct TierCaps
{
	public float ThresholdPx;

	public int AgeCapFrames;

	public float AgeCapMs;

	public int DynamicCapFrames;

	public int LegacyEvery;
}

/// <summary>
/// Plain value type, so copies are independent.
/// </summary>
public struct WindowBudget
{
	public float CpuMs;

	public float GpuMs;

	public float ResolutionFactor;

	public int MaxRenders;

	public int OverBudget;

	public bool DemoteNear;
}

using System;

namespace DorlaVan;

/// <summary>
/// What the window pipeline did in one frame: what it planned and rendered, how each
/// window showed, and the budgets it had. Reset at the start of every rendered frame.
/// </summary>
public sealed class WindowFrameStats
{
	public int Frame;

	public int Windows;

	public int InFrustum;

	public int Shown;

	public int Renders;

	public readonly int[] RendersByTier = new int[Enum.GetValues(typeof(WindowTier)).Length];

	public int LegacyCameraRenders;

	public int Fresh;

	public int Resolved;

	public int Reprojected;

	public int Fallback;

	public int Hidden;

	public int Closed;

	public int LiveStale;

	public int TierChanges;

	public int Disoccluded;

	public int Reappeared;

	public WindowInvalid InvalidSeen;

	public int Mandatory;

	public int OverBudget;

	public int Guard;

	public int HardCap;

	public int DynamicCap;

	public int Replans;

	public int SlotsUsed;

	public int StickyHits;

	public int ReadbackLatency;

	public float PlanMs;

	public float WindowCpuMs;

	public float CpuBudgetMs;

	public float GpuBudgetMs;

	public float GpuWaitMs;

	public float ResolutionFactor = 1f;

	public void Reset(int frame)
	{
		Frame = frame;
		Windows = InFrustum = Shown = Renders = LegacyCameraRenders = 0;
		Array.Clear(RendersByTier, 0, RendersByTier.Length);
		Fresh = Resolved = Reprojected = Fallback = Hidden = Closed = LiveStale = 0;
		TierChanges = Disoccluded = Reappeared = 0;
		InvalidSeen = WindowInvalid.None;
		Mandatory = OverBudget = Guard = HardCap = DynamicCap = Replans = 0;
		SlotsUsed = StickyHits = ReadbackLatency = 0;
		PlanMs = WindowCpuMs = GpuWaitMs = 0f;
		CpuBudgetMs = GpuBudgetMs = float.PositiveInfinity;
		ResolutionFactor = 1f;
	}
}

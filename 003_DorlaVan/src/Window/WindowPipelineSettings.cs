using UnityEngine;

namespace DorlaVan;

/// <summary>
/// The window pipeline's settings, shared by all its parts: the tiers and their effects and
/// age caps, the budgets, the occlusion readbacks and the resolve pass. The budgets and tier
/// shares are taken from the Window section of the config each frame; the rest are the
/// pipeline's own constants.
/// </summary>
public sealed class WindowPipelineSettings
{
	// ---- tiers ----

	/// <summary>Share of the screen from which a window renders live (Window.TierA_Share).</summary>
	public float TierA_Share = 0.05f;

	/// <summary>Share between the near and the small cached tier (Window.TierB_Share).</summary>
	public float TierB_Share = 0.01f;

	/// <summary>Share below which a window would go to the panorama (Window.TierC_Share, not used yet).</summary>
	public float TierC_Share = 0.0015f;

	/// <summary>Nearer than this (m) a window renders live.</summary>
	public float LiveDistance = 8f;

	/// <summary>At most this many live windows, the nearest.</summary>
	public int LiveMax = 2;

	/// <summary>From this distance (m) a cached window is small.</summary>
	public float SmallFromDistance = 30f;

	/// <summary>Relative band around a threshold that a window must cross to change tier.</summary>
	public float Hysteresis = 0.15f;

	/// <summary>Seconds a window stays in a tier before it may leave it.</summary>
	public float DwellSeconds = 0.5f;

	/// <summary>A near cached window takes ambient occlusion from this share of the screen.</summary>
	public float AoNearMinShare = 0.02f;

	/// <summary>What a window of each tier renders with, by WindowTier.</summary>
	public TierParams[] Effects = DefaultEffects();

	/// <summary>When a cached window of each tier is due again, by WindowTier.</summary>
	public TierCaps[] Caps = DefaultCaps();

	// ---- budgets ----

	/// <summary>Main-thread ms per frame for windows (Window.CpuBudgetMs); 0: what the frame leaves.</summary>
	public float CpuBudgetMs;

	/// <summary>Bounds and margin of the automatic CPU budget.</summary>
	public float CpuMinMs = 1.5f;

	public float CpuMaxMs = 4.5f;

	public float CpuMarginMs = 1f;

	/// <summary>GPU ms per frame for windows (Window.GpuBudgetMs); 0: automatic.</summary>
	public float GpuBudgetMs;

	/// <summary>Estimated GPU ms a window render costs per million pixels.</summary>
	public float GpuMsPerMegapixel = 1.5f;

	/// <summary>A present wait longer than this (ms) counts toward GPU-bound.</summary>
	public float GpuBoundWaitMs = 2f;

	/// <summary>Share of the GPU budget given up per second while GPU-bound.</summary>
	public float GpuDecayPerSecond = 0.5f;

	/// <summary>The lowest resolution factor, and the step it is lowered by.</summary>
	public float DynResFloor = 0.6f;

	public float DynResStep = 0.9f;

	/// <summary>At most this many renders a frame (Window.MaxRendersPerFrame); 0: no limit.</summary>
	public int MaxRendersPerFrame = 4;

	/// <summary>Overdue renders a frame may take past the budget.</summary>
	public int MaxOverBudgetRenders = 1;

	/// <summary>Owed renders (first show, camera jump, urgent) taken a frame outside the budget.</summary>
	public int MandatoryCapPerFrame = 2;

	/// <summary>A shadow-heavy window this overdue renders even beside another heavy one.</summary>
	public float ShadowStackOverdue = 2f;

	// ---- hidden windows ----

	/// <summary>Seconds between the renders that check whether a hidden window shows again.</summary>
	public float GuardEverySeconds = 1f;

	/// <summary>Guards a frame may take past the budget.</summary>
	public int GuardOverBudget = 1;

	/// <summary>Readbacks in a row that saw none of a window before it counts as hidden.</summary>
	public int HiddenAfterZeroReadbacks = 2;

	/// <summary>A readback older than this many frames is not used.</summary>
	public int ReadbackMaxAge = 4;

	/// <summary>A hidden window renders at least every this many frames.</summary>
	public int HiddenMaxFrames = 30;

	/// <summary>A hidden window shows again when its rect grew by this share, the eye moved this far (m)
	/// or turned this much (degrees) since the readback.</summary>
	public float HiddenRectGrowth = 0.25f;

	public float HiddenEyeMove = 0.5f;

	public float HiddenTurnDegrees = 10f;

	/// <summary>Metres around a window's view within which moving things keep it from hiding.</summary>
	public float MovingMargin = 1f;

	/// <summary>Seconds a hidden window keeps its cache, and the bytes all caches may keep.</summary>
	public float HiddenKeepCacheSeconds = 10f;

	public float CacheBudgetMB = 256f;

	// ---- invalidation and replanning ----

	/// <summary>A cache is renewed once the opening grew by this share past it.</summary>
	public float RegrowForce = 0.25f;

	/// <summary>A cache is renewed once this share of the visible pixels was disoccluded.</summary>
	public float DisocclusionForce = 0.1f;

	/// <summary>The plan is redone when the camera moved this far (m) or turned this much (degrees) before the render.</summary>
	public float ReplanMeters = 0.25f;

	public float ReplanDegrees = 2f;

	/// <summary>Degrees outside the view within which a window is rendered ahead.</summary>
	public float PrewarmConeDegrees = 30f;

	// ---- the resolve pass and the slots ----

	public int ResolveSteps = 16;

	public int ResolveRefine = 4;

	public float ResolveThickness = 0.5f;

	/// <summary>Slot cameras at most.</summary>
	public int SlotCapacity = 8;

	/// <summary>The age caps of a tier; a tier without its own caps is due every frame.</summary>
	public TierCaps CapsOf(WindowTier tier)
	{
		int i = (int)tier;
		return i >= 0 && i < Caps.Length ? Caps[i] : Caps[(int)WindowTier.Live];
	}

	private static TierParams[] DefaultEffects()
	{
		var effects = new TierParams[6];
		for (int i = 0; i < effects.Length; i++)
		{
			effects[i] = TierParams.Legacy;
			effects[i].Tier = (WindowTier)i;
		}
		// Near cached: three quarters of the resolution, simpler shadows, half-resolution AO.
		ref TierParams near = ref effects[(int)WindowTier.NearCached];
		near.ResolutionScale = 0.75f;
		near.Margin = WindowMargin.OfRect;
		near.MarginOfRect = 0.1f;
		near.ShadowDistanceCap = 60f;
		near.ShadowCascadesCap = 2;
		near.PointLightShadows = false;
		near.AoHalfRes = true;
		near.LodBiasScale = 0.75f;
		// Small cached: half the resolution, short single-cascade shadows, no AO or weather.
		ref TierParams small = ref effects[(int)WindowTier.SmallCached];
		small.ResolutionScale = 0.5f;
		small.Margin = WindowMargin.OfRect;
		small.MarginOfRect = 0.1f;
		small.ShadowDistanceCap = 30f;
		small.ShadowCascadesCap = 1;
		small.PointLightShadows = false;
		small.Ao = false;
		small.LodBiasScale = 0.5f;
		small.WeatherParticles = false;
		return effects;
	}

	private static TierCaps[] DefaultCaps()
	{
		var caps = new TierCaps[6];
		for (int i = 0; i < caps.Length; i++) caps[i] = new TierCaps { LegacyEvery = 1, AgeCapFrames = 1, DynamicCapFrames = 1 };
		caps[(int)WindowTier.NearCached] = new TierCaps
		{
			ThresholdPx = 1f, AgeCapFrames = 30, AgeCapMs = 500f, DynamicCapFrames = 4, LegacyEvery = 2
		};
		caps[(int)WindowTier.SmallCached] = new TierCaps
		{
			ThresholdPx = 2f, AgeCapFrames = 60, AgeCapMs = 1000f, DynamicCapFrames = 8, LegacyEvery = 3
		};
		return caps;
	}
}

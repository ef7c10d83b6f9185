/*
 * Holds a flat set of process-wide switches, each an internal static bool that starts false
 * because nothing here assigns it. Any code in the assembly can read or write them at any time, so
 * together they act as shared global state. No call order, locking or grouping is imposed: each
 * field is independent, so setting one never changes another. A reader sees whatever value was
 * last written, including from code that ran earlier in the same frame. Tests of these flags are
 * therefore only as stable as the writes made elsewhere.
 */
using UnityEngine;

namespace DorlaVan;

internal static class FarFlags
{
	internal static bool MistWarmSpread;

	internal static bool MistTickShown;

	internal static bool DrainCalm;

	internal static bool ParticleWindowGate;

	internal static bool DeferInteriors;

	internal static bool LoadPacer;

	internal static bool PacerBoostAll;

	internal static bool GrassGrowBudget;

	internal static bool GrassViewNear;

	internal static bool KeepAliveSlice;

	internal static bool KeepAliveVerify;

	internal static bool NoDupAreas;

	internal static bool CoreFirst;

	internal static bool LinkScaling;

	internal static bool FreezeLists;

	internal static bool FreezeVerify;

	internal static bool SleepBudget;

	internal static bool HeightmapDrainSkip;

	internal static bool FarRegenBudget;

	internal static bool GrassGate;

	internal static bool ParticleCatchupCull;

	internal static bool KeepAliveFast;

	internal static bool AiStaggerFar;

	internal static bool ZoneSpawnSplit;

	internal static bool ArrivalPacer;

	internal static bool InViewStep;

	internal static bool V2;

	internal static bool Journal;

	internal static bool Registry;

	internal static bool Readiness3;

	internal static bool VirtualEnd;

	internal static bool SectorSleep;

	internal static bool ClaimLikeGame;

	internal static bool SideReady;

	internal static bool CrossAtOnce;

	internal static bool TrackUntilListed;

	internal static bool DupEdge;

	internal static bool MpParity;

	internal static bool LiveRecheck;

	internal static bool VisibleNear;

	internal static bool FullAreaZones;

	internal static bool GrassAhead;

	internal static bool GrassGateAhead;

	internal static bool GrassTargetedEase;

	internal static bool KeepAliveEveryTick;

	internal static bool ArriveOnCross;

	internal static bool ParticlesByView;

	internal static bool LocalWeatherSim;

	internal static bool Viewer;

	internal static bool Spawning;

	internal static bool MistParity;

	internal static bool WeatherParity;

	internal static bool ProbeLive;

	internal static bool SlowVisibleNear;

	internal static bool Proxies;
}

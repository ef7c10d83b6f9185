/*
 * Enums describing window state: WindowInvalid gathers reasons as bit flags, while WindowShow,
 * WindowChoice and WindowTier each name a single mode.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

[Flags]
public enum WindowInvalid
{
	None = 0,
	NoCache = 1,
	FirstShow = 2,
	EnvSwitch = 4,
	Lightning = 8,
	SpanChange = 0x10,
	TierContent = 0x20,
	CameraJump = 0x40,
	PairMoved = 0x80,
	Resized = 0x100,
	Disoccluded = 0x200,
	Reappeared = 0x400,
	/// <summary>
	/// Lab sits at bit 15, leaving bits 11 to 14 unassigned above Reappeared (0x400).
	/// </summary>
	Lab = 0x8000
}

public enum WindowShow : byte
{
	Off,
	Fallback,
	Fresh,
	Resolved,
	Reprojected
}

public enum WindowChoice : byte
{
	None,
	Live,
	Crossing,
	FirstShow,
	Invalid,
	HardCap,
	DynamicCap,
	Error,
	Guard,
	Reappeared,
	Legacy,
	Lab
}

public enum WindowTier
{
	Live,
	NearCached,
	SmallCached,
	Panorama,
	Closed,
	Hidden
}

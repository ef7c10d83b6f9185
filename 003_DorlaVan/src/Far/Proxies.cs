/*
 * Plain data types for proxy records: a flag set, reason and state enums, per-part and per-variant
 * value structs, and a span reference that addresses a run of ProxyInst entries inside a
 * NativeArray page by start index and count. None of these types holds logic; they only carry
 * values.
 */
using System;
using Unity.Collections;
using UnityEngine;

namespace DorlaVan;

[Flags]
internal enum ProxyFlags : uint
{
	None = 0u,
	Created = 1u,
	InActive = 2u,
	Hidden = 4u,
	Distant = 8u,
	/// <summary>
	/// NotDrawn is 7, the union of Created, InActive and Hidden; Distant (8) lies outside it.
	/// </summary>
	NotDrawn = 7u
}

internal struct ProxyPartData
{
	/// <summary>
	/// 255 sets all eight low bits, so as a LodMask it covers bits 0 through 7.
	/// </summary>
	internal const int LodAll = 255;

	internal Matrix4x4 Local;

	internal Vector3 Center;

	internal Vector3 Extents;

	internal int Batch;

	internal int LodMask;

	internal int Template;
}

internal enum ProxyReal : byte
{
	None,
	NoPrefab,
	NotPersistent,
	Portal,
	Interior,
	ActiveArea,
	Component,
	Life,
	Fx,
	Animated,
	Physics,
	Renderer,
	Material,
	Lod,
	Structure,
	RandomInit,
	Behaviour,
	MpbOverlap,
	Variants,
	Data,
	/// <summary>
	/// Count is 20, the number of members declared before it.
	/// </summary>
	Count
}

internal struct ProxySpanRef
{
	internal NativeArray<ProxyInst> Page;

	internal int Start;

	internal int Count;

	internal uint Sector;

	internal SectorRole Role;

	internal bool DistantOnly;

	internal Bounds Bounds;
}

internal enum ProxyState : byte
{
	Real,
	Proxy,
	Waiting
}

internal struct ProxyVariantData
{
	internal int Template;

	internal int PartStart;

	internal int PartCount;

	internal int LodSet;

	internal Vector3 Center;

	internal Vector3 Extents;
}

internal struct ProxyVariantPart
{
	internal int Part;

	internal int Batch;

	internal int Mpb;

	internal int LodMask;

	internal int Run;
}

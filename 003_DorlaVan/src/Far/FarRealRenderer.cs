/*
 * Pairs a Unity Renderer with an int submesh mask and a flag.
 */
using UnityEngine;

namespace DorlaVan;

internal struct FarRealRenderer
{
	internal Renderer Renderer;

	internal int SubmeshMask;

	internal bool HeroOnly;
}

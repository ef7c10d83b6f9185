/*
 * Bundles one grass span's zone, placement, prototype, seed and density as a value type.
 */
using UnityEngine;

namespace DorlaVan;

internal struct FarGrassSpan
{
	internal Vector2s Zone;

	internal Vector3 Center;

	internal float Radius;

	internal int Prototype;

	internal int Seed;

	internal float Density;

	internal Bounds Bounds;
}

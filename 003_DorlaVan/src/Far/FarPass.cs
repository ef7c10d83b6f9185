/*
 * Names two passes, Deferred (0) and ShadowCaster (1), stored in a byte.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

internal enum FarPass : byte
{
	Deferred,
	ShadowCaster
}

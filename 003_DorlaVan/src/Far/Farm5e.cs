using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace DorlaVan;

internal enum FarPass : byte
{
	Deferred,
	ShadowCaster
}

/*
 * Carries one virtual view's camera data and the screen-content contract that records work for it.
 * VirtualView is a struct, but its two Plane arrays are references, so copies share those arrays.
 * Begin and Fog return extra results through out parameters.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

public struct VirtualView
{
	public PortalWindow Window;

	public PortalFrame Exit;

	public Vector3 Eye;

	public Quaternion Rotation;

	public Vector3 Forward;

	public Matrix4x4 Pair;

	public Matrix4x4 View;

	public Matrix4x4 Proj;

	public Matrix4x4 Oblique;

	public Rect Rect;

	public int Width;

	public int Height;

	public float Near;

	public float Far;

	public float FieldOfView;

	public int CullingMask;

	/// <summary>
	/// Copying a VirtualView copies these references, not the planes, so editing the array through
	/// one copy is seen by all.
	/// </summary>
	public Plane[] ViewPlanes;

	public Plane[] FullPlanes;

	public Vector4 ExitPlane;

	public float ShadowDistance;

	public bool HasState;
}

public interface IWindowScreenContent
{
	Light Sun { get; }

	int ShadowMapSize { get; }

	/// <summary>
	/// Returns false with a reason in why when the view cannot begin.
	/// </summary>
	bool Begin(in VirtualView v, out string why);

	int RecordBody(CommandBuffer cb, in VirtualView v);

	int RecordCasters(CommandBuffer cb, in VirtualView v, in VirtualCascade c);

	ReflectionProbe Probe(in VirtualView v);

	Material Fog(in VirtualView v, Vector3[] corners, out int pass);

	void End();
}

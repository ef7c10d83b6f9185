using UnityEngine;

namespace DorlaVan;

/// <summary>
/// One frame's facts about the game camera that the window pipeline plans and renders
/// against: its pose, its unjittered view-projection, the screen and the frame's budget.
/// </summary>
public struct WindowFrameContext
{
	public Camera Main;

	public int Frame;

	public float Now;

	public Vector3 Eye;

	public Quaternion Rotation;

	public Vector3 Forward;

	public Matrix4x4 VP;

	public int ScreenW;

	public int ScreenH;

	/// <summary>Pixels per unit of tangent: the focal length in pixels.</summary>
	public float FocalPx;

	public Vector2 Jitter;

	/// <summary>The camera moved more than two metres since the last plan.</summary>
	public bool Jumped;

	public WindowBudget Budget;

	public static WindowFrameContext From(Camera main, Vector2 jitter)
	{
		Transform t = main.transform;
		int h = Mathf.Max(1, main.pixelHeight);
		return new WindowFrameContext
		{
			Main = main,
			Frame = Time.frameCount,
			Now = Time.unscaledTime,
			Eye = t.position,
			Rotation = t.rotation,
			Forward = t.forward,
			VP = Matrix4x4.Perspective(main.fieldOfView, main.aspect, main.nearClipPlane, main.farClipPlane) * main.worldToCameraMatrix,
			ScreenW = Mathf.Max(1, main.pixelWidth),
			ScreenH = h,
			FocalPx = 0.5f * h / Mathf.Tan(main.fieldOfView * 0.5f * Mathf.Deg2Rad),
			Jitter = jitter
		};
	}
}

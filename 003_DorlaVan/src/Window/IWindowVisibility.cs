/*
 * Tracks window states for visibility, gathers results per frame, and records depth-stat and
 * schedule work into command buffers supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

public interface IWindowVisibility : IWindowPart, IDisposable
{
	int LatencyFrames { get; }

	void Register(WindowState s);

	void Unregister(WindowState s);

	void Collect(int frame, IReadOnlyList<WindowState> states);

	/// <summary>
	/// Returns an int after appending depth-stat work for one state to the capture buffer.
	/// </summary>
	int AppendDepthStats(CommandBuffer capture, WindowState s, RenderTargetIdentifier linearDepth, int width, int height, Camera cam);

	void Schedule(CommandBuffer afterEverything, RenderTargetIdentifier idTexture, int width, int height, bool counts);

	void Reset();
}

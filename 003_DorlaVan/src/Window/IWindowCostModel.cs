/*
 * Estimates per-window CPU and GPU cost by tier and pixel count, derives a CPU budget from the
 * target frame time, and records measured render and frame times.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DorlaVan;

public interface IWindowCostModel : IWindowPart, IDisposable
{
	float CpuBudgetMs(float targetFrameMs);

	float CpuEstimateMs(WindowState s, WindowTier tier);

	float GpuEstimateMs(WindowState s, WindowTier tier, int pixels);

	void RecordRender(WindowState s, WindowTier tier, double cpuMs, int pixels);

	void RecordFrame(double frameMs, double windowCpuMs);
}

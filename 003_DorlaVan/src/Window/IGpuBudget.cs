/*
 * Exposes GPU timing figures as a pipeline part; Install and Uninstall bracket its use, and Sample
 * takes a frame number.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

public interface IGpuBudget : IWindowPart, IDisposable
{
	float BudgetMs { get; }

	float ResolutionFactor { get; }

	bool FrameTimingAvailable { get; }

	bool GpuBound { get; }

	float WaitMsEma { get; }

	void Install();

	void Uninstall();

	void Sample(int frame);
}

/*
 * Declares the contract for the portal-window pipeline: a manager that exposes its parts (camera
 * pool, scheduler, cost model, GPU budget, visibility, resolver, composite) and drives per-frame
 * work through Plan and RenderChosen, both given the main camera. Window state is reached through
 * States, Chosen and StateOf, and Invalidate or InvalidateAll mark one or all windows with a
 * reason. The manager and every part implement IDisposable, so whoever owns them must dispose
 * them.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

public enum PortalClip
{
	NearPlane,
	Oblique
}

/// <summary>
/// Events can only be fired by the type that declares them, so RaiseBeforeSlotRender and
/// RaiseAfterSlotRender let other code trigger the slot-render events through the interface.
/// </summary>
public interface IWindowManager : IDisposable
{
	PortalRenderer Renderer { get; }

	WindowPipelineSettings Settings { get; }

	/// <summary>
	/// Windows and World have setters, so the window list and world source can be replaced on a
	/// live manager.
	/// </summary>
	IList<PortalWindow> Windows { get; set; }

	IWindowWorld World { get; set; }

	IWindowCameraPool Pool { get; }

	IWindowScheduler Scheduler { get; }

	IWindowCostModel Cost { get; }

	IGpuBudget Gpu { get; }

	IWindowVisibility Visibility { get; }

	IWindowResolve Resolver { get; }

	IWindowComposite Composite { get; }

	bool Ready { get; }

	bool WantsPlan { get; }

	void Plan(Camera main);

	void RenderChosen(Camera main);

	IReadOnlyList<WindowState> Chosen { get; }

	IReadOnlyList<WindowState> States { get; }

	WindowState StateOf(PortalWindow w);

	void Invalidate(PortalWindow w, WindowInvalid why);

	void InvalidateAll(WindowInvalid why);

	void SettingsChanged();

	void Reset();

	event Action<WindowState, Camera> BeforeSlotRender;

	event Action<WindowState, Camera> AfterSlotRender;

	event Action<Camera> OnSlotCameraCreated;

	event Action<Camera> OnSlotCameraDestroyed;

	void RaiseBeforeSlotRender(WindowState s, Camera cam);

	void RaiseAfterSlotRender(WindowState s, Camera cam);

	WindowFrameStats Stats { get; }

	void LabForceTier(PortalWindow w, WindowTier? tier);

	void LabCadence(PortalWindow w, int every);

	event Action<WindowState, WindowTier, WindowTier> TierChanged;

	event Action<WindowState, WindowShow, WindowShow> ShowChanged;

	event Action<WindowFrameStats> FrameDone;
}

/// <summary>
/// Every pipeline part reports Ready and is disposable.
/// </summary>
public interface IWindowPart : IDisposable
{
	bool Ready { get; }
}

public interface IWindowCameraPool : IWindowPart, IDisposable
{
	int Capacity { get; }

	int Count { get; }

	int AcquiredThisFrame { get; }

	int StickyHits { get; }

	/// <summary>
	/// CameraAt and SlotOf map between a slot index and its camera in both directions.
	/// </summary>
	Camera CameraAt(int slot);

	int SlotOf(Camera cam);

	bool IsSlotCamera(Camera cam);

	/// <summary>
	/// Acquire takes a window state, the main camera and render settings, and Release takes only
	/// the state.
	/// </summary>
	Camera Acquire(WindowState s, Camera main, PortalRenderSettings settings);

	void Release(WindowState s);

	void SettingsChanged();

	event Action<Camera> Created;

	event Action<Camera> Destroyed;
}

/// <summary>
/// Supplies the world facts the pipeline queries per window.
/// </summary>
public interface IWindowWorld
{
	int GroupOf(PortalWindow w);

	bool CanShow(PortalWindow w);

	bool Crossing(PortalWindow w);

	int LifeInView(WindowState s);

	bool WeatherActive(PortalWindow w);

	float WaterLevel { get; }

	float TargetFrameMs { get; }
}

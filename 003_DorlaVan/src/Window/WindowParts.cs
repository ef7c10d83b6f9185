namespace DorlaVan;

/// <summary>
/// The parts a window manager is made of; a part left null is a mechanism that stays off.
/// </summary>
public sealed class WindowParts
{
	public IWindowCameraPool Pool;

	public IWindowScheduler Scheduler;

	public IWindowCostModel Cost;

	public IGpuBudget Gpu;

	public IWindowVisibility Visibility;

	public IWindowResolve Resolver;

	public IWindowComposite Composite;
}

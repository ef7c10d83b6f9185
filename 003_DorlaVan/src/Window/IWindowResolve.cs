/*
 * Resolve takes its frame context by readonly reference and returns a bool per window state.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaVan;

public interface IWindowResolve : IWindowPart, System.IDisposable
{
	int ResolvesLastFrame { get; }

	void BeginFrame();

	bool Resolve(WindowState s, in WindowFrameContext ctx);
}

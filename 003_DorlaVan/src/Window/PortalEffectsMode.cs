/*
 * Selects portal effects as Window (0) or Vanilla (1); Window is the default.
 */
namespace DorlaVan;

public enum PortalEffectsMode
{
	Window,
	Vanilla
}

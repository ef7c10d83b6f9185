/*
 * Picks Continuation (0) or Performance (1); Continuation is default.
 */
namespace DorlaVan;

public enum WindowQuality
{
	Continuation,
	Performance
}

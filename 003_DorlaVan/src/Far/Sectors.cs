/*
 * Declares the callback contract for objects that follow sector row, build and role changes, plus
 * small byte enums for readiness and sector roles.
 */
using System;

namespace DorlaVan;

internal interface ISectorRowListener
{
	void RowAdded(SectorRec rec, int row);

	void RowRemoved(SectorRec rec, int row);

	void RowChanged(SectorRec rec, int row);

	void RowCreated(int row, bool created);

	void SectorBuilt(SectorRec rec);

	void SectorUnbuilt(SectorRec rec);

	void SectorDropped(SectorRec rec);

	void RolesChanged(SectorRec rec);

	void CreatedResynced();

	void RegistryDisposed();
}

internal enum ReadyLevel : byte
{
	Closed,
	Show,
	Throw,
	Walk
}

[Flags]
internal enum SectorRole : byte
{
	/// <summary>
	/// Each role is one bit, so a byte can hold any mix, e.g. 3 is Core plus Near.
	/// </summary>
	None = 0,
	Core = 1,
	Near = 2,
	Ring = 4
}

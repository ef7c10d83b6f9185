using System;

namespace DorlaVan.Engine {

/// <summary>One recorded change.</summary>
public enum ZdoEventKind : byte {
  /// <summary>
  /// None holds zero, the default value of an unset byte field.
  /// </summary>
  None = 0,
  /// <summary>The ZDO entered a sector.</summary>
  Added = 1,
  /// <summary>The ZDO left a sector.</summary>
  Removed = 2,
  /// <summary>SetSector moved the ZDO from one sector to another; the event carries both.</summary>
  Moved = 3,
  /// <summary>A data revision or a deserialised packet changed the ZDO.</summary>
  Changed = 4,
  /// <summary>The ZDO's owner or its owner revision changed.</summary>
  OwnerChanged = 5,
  /// <summary>The ZDO has left the table.</summary>
  Destroyed = 6,
  /// <summary>ZDOMan.AddIfPortal put an unlisted portal-prefab ZDO on its sector's portal list.</summary>
  PortalAdded = 7,
  /// <summary>A destroyed portal ZDO left its sector's portal list.</summary>
  PortalRemoved = 8,
  Reset = 9,
}

/// <summary>
/// Every member is a distinct single bit, so any combination fits in one byte and is built with
/// bitwise OR; declaration order does not follow bit order.
/// </summary>
[Flags] public enum ZdoEventFlags : byte {
  None = 0,
  /// <summary>The ZDO left its sector's portal list together with the event.</summary>
  PortalList = 32,
  /// <summary>The ZDO is a portal prefab.</summary>
  Portal = 4,
  /// <summary>The change came with a remote packet rather than from this session.</summary>
  Remote = 2,
  Revision = 1,
  /// <summary>The world closed, a new session began or a load finished.</summary>
  World = 8,
  Gap = 16,
}

}

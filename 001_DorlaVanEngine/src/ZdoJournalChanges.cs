/*
 * Byte-sized enums with fixed values for change kinds and for the outcomes of a drain.
 */
namespace DorlaVan.Engine {

public enum ZdoChangeKind : byte {
  None = 0,
  Created = 1,
  MovedIn = 2,
  MovedOut = 3,
  Removed = 4,
  Changed = 5,
  OwnerChanged = 6,
  Destroyed = 7,
  PortalAdded = 8,
  PortalRemoved = 9,
}

public enum ZdoDrainResult : byte {
  Changes = 0,
  NotArmed = 1,
  Recovered = 2,
  Reset = 3,
}

}

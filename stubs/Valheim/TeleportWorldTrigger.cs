// Stand-in for Valheim's TeleportWorldTrigger: marks the portal's trigger volume (its collider) in the portal's
// hierarchy. The stand-in physics has no contacts, so nothing walks into it.
using UnityEngine;

public partial class TeleportWorldTrigger : MonoBehaviour
{
}

// Stand-in for Valheim's DropOnDestroyed: drops its items when destroyed. DorlaVan only asks whether an object carries one; the stand-in does
// none of that work.
using UnityEngine;

public partial class DropOnDestroyed : MonoBehaviour
{
}

// Stand-in for Valheim's SpawnOnDamaged: spawns something when damaged. DorlaVan only asks whether an object carries one; the stand-in does
// none of that work.
using UnityEngine;

public partial class SpawnOnDamaged : MonoBehaviour
{
}

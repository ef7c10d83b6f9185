// Stand-in for Valheim's Bed: a bed. DorlaVan only asks whether an object carries one; the stand-in does
// none of that work.
using UnityEngine;

public partial class Bed : MonoBehaviour
{
}

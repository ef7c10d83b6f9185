// Stand-in for Valheim's Ladder: a ladder. DorlaVan only asks whether an object carries one; the stand-in does
// none of that work.
using UnityEngine;

public partial class Ladder : MonoBehaviour
{
}

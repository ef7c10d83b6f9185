// Stand-in for Valheim's HoverText: the text shown when the player looks at the object. DorlaVan only asks whether an object carries one; the stand-in does
// none of that work.
using UnityEngine;

public partial class HoverText : MonoBehaviour
{
}

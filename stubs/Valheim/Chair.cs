// Stand-in for Valheim's Chair: a seat. DorlaVan only asks whether an object carries one; the stand-in does
// none of that work.
using UnityEngine;

public partial class Chair : MonoBehaviour
{
}

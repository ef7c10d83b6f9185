// Stand-in for Valheim's ItemStyle: an item's look (its variant). DorlaVan only asks whether an object carries one; the stand-in does
// none of that work.
using UnityEngine;

public partial class ItemStyle : MonoBehaviour
{
}

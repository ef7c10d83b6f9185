// Stand-in for Valheim's Menu (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Menu : MonoBehaviour
{
}

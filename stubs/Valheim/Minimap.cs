// Stand-in for Valheim's Minimap (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
}

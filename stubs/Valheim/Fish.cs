// Stand-in for Valheim's Fish (a MonoBehaviour): the members that DorlaVan calls, reads or patches.
using UnityEngine;

public partial class Fish : MonoBehaviour
{
}
